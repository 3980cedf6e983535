/*
 * Resolves a localized resource for WPF bindings, using the bound value as the current language
 * code and the converter parameter as the base key. The lookup tries "key_lang", then "key_en",
 * then returns the bare key.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WinMouse.Core.Localization
{
    public class LanguageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string currentLanguage && parameter is string key)
            {
                // Example: parameter "Title" with language "ja" looks up "Title_ja". A found
                // resource is returned as stored, not converted to a string.
                var resourceKey = key + "_" + currentLanguage;
                if (Application.Current.Resources.Contains(resourceKey))
                {
                    return Application.Current.Resources[resourceKey];
                }
                
                // 如果找不到当前语言的资源，则返回英文版本
                var englishKey = key + "_en";
                if (Application.Current.Resources.Contains(englishKey))
                {
                    return Application.Current.Resources[englishKey];
                }
                
                // 如果都找不到，则返回原始键
                return key;
            }
            // Reached when the value or the parameter is not a string, such as a null language or
            // no ConverterParameter.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
} 
