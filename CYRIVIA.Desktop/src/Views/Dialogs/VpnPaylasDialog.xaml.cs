/*
 * Shows a VPN profile text for sharing. The constructor fills the title and text box and renders
 * the text as a QR image. The buttons save the text to a chosen file, hand a temp copy to the
 * Windows share sheet, or copy it to the clipboard. Each action reports its outcome through
 * DurumSet instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class VpnPaylasDialog : Window
    {
        // BOM'suz UTF-8
        private static readonly UTF8Encoding BomsuzUtf8 = new(false);

        private readonly string _ad;
        private readonly string _icerik;
        /// <summary>
        /// Path of the last temp file written by Paylas_Click. It stays null until sharing is used,
        /// so closing without sharing deletes nothing.
        /// </summary>
        private string? _paylasilanTemp;

        public VpnPaylasDialog(string ad, string icerik)
        {
            InitializeComponent();
            _ad = ad;
            _icerik = icerik;

            BaslikMetni.Text = $"VPN Profili — {ad}";
            IcerikKutusu.Text = icerik;
            QrUret();

            Closed += (_, _) =>
            {
                // Any error while deleting is swallowed, so closing the window cannot throw.
                try { if (_paylasilanTemp != null && File.Exists(_paylasilanTemp)) File.Delete(_paylasilanTemp); } catch { }
            };
        }

        private void QrUret()
        {
            try
            {
                // Uses a 300x300 image with a one-module margin, level M error correction and an
                // explicit UTF-8 character set, so non-ASCII profile text is encoded as UTF-8.
                var writer = new BarcodeWriterPixelData
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new QrCodeEncodingOptions
                    {
                        Width = 300,
                        Height = 300,
                        Margin = 1,
                        CharacterSet = "UTF-8",
                        ErrorCorrection = ErrorCorrectionLevel.M
                    }
                };
                var pixelData = writer.Write(_icerik);

                var bitmap = new WriteableBitmap(pixelData.Width, pixelData.Height, 96, 96, PixelFormats.Bgra32, null);
                // Stride is Width*4 because Bgra32 uses four bytes per pixel; for example, a
                // 300-pixel row takes 1200 bytes.
                bitmap.WritePixels(
                    new Int32Rect(0, 0, pixelData.Width, pixelData.Height),
                    pixelData.Pixels,
                    pixelData.Width * 4,
                    0);
                // Freezing makes the bitmap read-only, which WPF requires before it can be shared
                // across threads.
                bitmap.Freeze();

                QrResmi.Source = bitmap;
            }
            catch (Exception ex)
            {
                DurumSet($"QR üretilemedi: {ex.Message}", true);
            }
        }

        private void Kaydet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var hedef = ExportHelper.ShowSaveFileDialog($"{_ad}.conf", "WireGuard Profili|*.conf|Tüm Dosyalar|*.*");
                if (hedef == null) return;
                // Written without a byte order mark, so the file begins directly with the profile
                // text.
                File.WriteAllText(hedef, _icerik, BomsuzUtf8);
                DurumSet($"✓ Profil kaydedildi: {hedef}", false);
            }
            catch (Exception ex)
            {
                DurumSet($"Kaydedilemedi: {ex.Message}", true);
            }
        }

        private void Paylas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The temp file is named after the profile, so sharing the same profile again
                // overwrites the same path.
                var gecici = Path.Combine(Path.GetTempPath(), $"{_ad}.conf");
                File.WriteAllText(gecici, _icerik, BomsuzUtf8);
                _paylasilanTemp = gecici;

                WindowsShareHelper.ShareFile(new WindowInteropHelper(this).Handle,
                    gecici, $"VPN Profili — {_ad}", "WireGuard bağlantı profili");
                DurumSet("Paylaş menüsü açıldı — hedef uygulamayı seçin (WhatsApp, e-posta, vb.).", false);
            }
            catch (Exception ex)
            {
                DurumSet($"Paylaşım açılamadı: {ex.Message}", true);
            }
        }

        private void Kopyala_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_icerik);
                DurumSet("✓ Profil içeriği panoya kopyalandı.", false);
            }
            catch (Exception ex)
            {
                DurumSet($"Kopyalanamadı: {ex.Message}", true);
            }
        }

        private void DurumSet(string mesaj, bool hata)
        {
            DurumMetni.Text = mesaj;
            // Errors use IndianRed, and other messages use a fixed hex colour that is parsed on
            // each call.
            DurumMetni.Foreground = hata ? Brushes.IndianRed : (Brush)new BrushConverter().ConvertFrom("#2E7D32")!;
        }
    }
}
