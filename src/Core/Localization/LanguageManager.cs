/*
 * Keeps the app-wide current language in a lazily created singleton, starting from the OS UI
 * language and raising PropertyChanged only when a supported, different code is set. Each change
 * reloads the string resource dictionary into the application's merged dictionaries, replacing the
 * earlier copy rather than adding another. GetString combines a base key with "_" and the language
 * code, falling back to English and then to the key itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace WinMouse.Core.Localization
{
    public class LanguageManager : INotifyPropertyChanged
    {
        private static LanguageManager _instance;
        private string _currentLanguage;

        /// <summary>
        /// The constructor touches Application.Current, so first access must happen after the WPF
        /// application object exists.
        /// </summary>
        public static LanguageManager Instance => _instance ??= new LanguageManager();

        public event PropertyChangedEventHandler PropertyChanged;

        public List<LanguageInfo> SupportedLanguages { get; } = new List<LanguageInfo>
        {
            new LanguageInfo { Code = "zh", DisplayName = "中文" },
            new LanguageInfo { Code = "en", DisplayName = "English" },
            new LanguageInfo { Code = "ja", DisplayName = "日本語" },
            new LanguageInfo { Code = "ko", DisplayName = "한국어" },
            new LanguageInfo { Code = "de", DisplayName = "Deutsch" },
            new LanguageInfo { Code = "fr", DisplayName = "Français" },
            new LanguageInfo { Code = "es", DisplayName = "Español" },
            new LanguageInfo { Code = "ar", DisplayName = "العربية" }
        };

        private LanguageManager()
        {
            // 获取系统语言作为默认语言
            _currentLanguage = GetSystemLanguage();
            UpdateResources();
        }

        private string GetSystemLanguage()
        {
            var culture = CultureInfo.CurrentUICulture;
            // Only the two-letter code is compared, so "zh-TW" and "zh-CN" both map to "zh", while
            // a culture such as "pt-BR" falls back to "en".
            var languageCode = culture.TwoLetterISOLanguageName.ToLower();

            // 如果系统语言不在支持列表中，则使用英文
            return !SupportedLanguages.Any(lang => lang.Code == languageCode) ? "en" : languageCode;
        }

        public string CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                if (_currentLanguage != value && SupportedLanguages.Any(l => l.Code == value))
                {
                    _currentLanguage = value;
                    UpdateResources();
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
                }
            }
        }

        /// <summary>
        /// The same URI is loaded for every language, so a switch swaps in a fresh copy of one
        /// dictionary. The per-language choice happens through key suffixes at lookup time.
        /// </summary>
        private void UpdateResources()
        {
            var resourceDictionary = new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/WinMouse;component/Resources/StringResources.xaml", UriKind.Absolute)
            };
            
            var app = Application.Current;
            if (app.Resources.MergedDictionaries.Count == 0)
            {
                app.Resources.MergedDictionaries.Add(resourceDictionary);
            }
            else
            {
                // 查找并替换已有的StringResources.xaml
                // 如果没有找到，则添加新的
                bool found = false;
                for (int i = 0; i < app.Resources.MergedDictionaries.Count; i++)
                {
                    // Matches by substring of the Source URI and replaces only the first match.
                    // Dictionaries without a Source are skipped through the null-conditional.
                    if (app.Resources.MergedDictionaries[i].Source?.ToString().Contains("StringResources.xaml") is true)
                    {
                        app.Resources.MergedDictionaries[i] = resourceDictionary;
                        found = true;
                        break;
                    }
                }
                
                if (!found)
                {
                    app.Resources.MergedDictionaries.Add(resourceDictionary);
                }
            }
        }

        public string GetString(string key)
        {
            var resourceKey = key + "_" + CurrentLanguage;
            if (Application.Current.Resources.Contains(resourceKey))
            {
                // A non-string resource under the key yields null here instead of falling back to
                // English.
                return Application.Current.Resources[resourceKey] as string;
            }
            
            // 如果找不到当前语言的资源，则返回英文版本
            var englishKey = key + "_en";
            if (Application.Current.Resources.Contains(englishKey))
            {
                return Application.Current.Resources[englishKey] as string;
            }
            
            // 如果都找不到，则返回原始键
            return key;
        }

        public void NextLanguage()
        {
            var currentIndex = SupportedLanguages.FindIndex(l => l.Code == CurrentLanguage);
            // Wraps around, so from "ar" (index 7) it goes to index 0, "zh". If the current code
            // were not in the list, FindIndex gives -1 and the next index is 0.
            var nextIndex = (currentIndex + 1) % SupportedLanguages.Count;
            CurrentLanguage = SupportedLanguages[nextIndex].Code;
        }
    }

    public class LanguageInfo
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }
    }
} 
