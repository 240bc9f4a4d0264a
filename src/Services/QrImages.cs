/*
 * Renders text as a QR code PNG with error correction level Q and 12 pixels per module, then loads
 * it into a frozen WPF bitmap.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PelnoTro.Desktop.Services;

public static class QrImages
{
    public static BitmapImage Png(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        using var qrPng = new PngByteQRCode(data);
        var bytes = qrPng.GetGraphic(12);
        var bmp = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        bmp.BeginInit();
        // OnLoad decodes the image during EndInit, so the MemoryStream can be disposed when the
        // method returns.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        // Freezing makes the bitmap read-only and usable from other threads.
        bmp.Freeze();
        return bmp;
    }
}
