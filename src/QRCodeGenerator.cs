/*
 * Builds the pairing QR code: it picks a private IPv4 address on an active Ethernet or Wi-Fi
 * adapter, joins it with a fixed port as plain ip:port text, and renders that text with QRCoder
 * into a frozen WPF BitmapImage. When no suitable address exists, GetLocalIPAddress throws and the
 * exception passes out of GeneratePairingQRCode.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using QRCoder;

namespace WinMouse.Core.QRCode;

public static class QRCodeGenerator
{
    /// <summary>
    /// Adapters are checked in the order the system reports them and the first match wins, so with
    /// several LAN adapters any of them may be returned.
    /// </summary>
    public static string GetLocalIPAddress()
    {
        foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (item.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            NetworkInterfaceType networkInterfaceType = item.NetworkInterfaceType;
            if (networkInterfaceType != NetworkInterfaceType.Ethernet && networkInterfaceType != NetworkInterfaceType.Wireless80211)
            {
                continue;
            }

            foreach (UnicastIPAddressInformation unicastAddress in item.GetIPProperties().UnicastAddresses)
            {
                if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicastAddress.Address))
                {
                    byte[] addressBytes = unicastAddress.Address.GetAddressBytes();
                    if ((addressBytes[0] == 192 && addressBytes[1] == 168) || addressBytes[0] == 10 || (addressBytes[0] == 172 && addressBytes[1] >= 16 && addressBytes[1] <= 31))
                    {
                        return unicastAddress.Address.ToString();
                    }
                }
            }
        }

        throw new Exception("未找到有效的局域网IP地址");
    }

    public static BitmapImage GeneratePairingQRCode()
    {
        PairingInfo pairingInfo = new PairingInfo
        {
            IpAddress = GetLocalIPAddress(),
            Port = 8080
        };
        string s = $"{pairingInfo.IpAddress}:{pairingInfo.Port}";
        return GenerateQRCode(s);
    }

    public static BitmapImage GenerateQRCode(string content)
    {
        QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator();
        // Level Q lets a scanner recover roughly a quarter of damaged codewords.
        QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(content, QRCoder.QRCodeGenerator.ECCLevel.Q);
        BitmapByteQRCode bitmapByteQRCode = new BitmapByteQRCode(qrCodeData);
        byte[] byteGraphic = bitmapByteQRCode.GetGraphic(30);
        BitmapImage bitmapImage = new BitmapImage();
        using (MemoryStream stream = new MemoryStream(byteGraphic))
        {
            bitmapImage.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the using block ends. Freeze then makes the image immutable so other threads can use
            // it.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
        }

        return bitmapImage;
    }
}

public class PairingInfo
{
    [JsonProperty("ip")]
    public string IpAddress { get; set; } = string.Empty;

    [JsonProperty("port")]
    public int Port { get; set; }
}
