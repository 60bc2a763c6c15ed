/*
 * Shows a window for sharing one link. The constructor fills the text boxes and renders the link
 * once as a QR image. Each button then builds a wa.me, web.whatsapp.com or mailto URL, or copies
 * the message to the clipboard. These handlers read the editable phone, e-mail and message boxes
 * at click time, so user edits are used. Every outcome, including failures, is shown through
 * DurumSet in the status text instead of being thrown.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace CYRIVIA.Desktop.Views.Dialogs;

/// <summary>
/// Tedarikci teklif linkini QR kod, WhatsApp, e-posta veya pano ile paylasma penceresi.
/// </summary>
public partial class TeklifLinkPaylasDialog : Window
{
    /// <summary>
    /// Used only for the QR code, while the share buttons send MesajKutusu's text, so an edited
    /// message can differ from what the QR encodes.
    /// </summary>
    private readonly string _link;

    public TeklifLinkPaylasDialog(string baslik, string altBaslik, string link, string mesaj, string? telefon = null, string? eposta = null)
    {
        InitializeComponent();
        _link = link;
        BaslikMetni.Text = baslik;
        AltBaslik.Text = altBaslik;
        LinkKutusu.Text = link;
        MesajKutusu.Text = mesaj;
        TelefonKutusu.Text = telefon ?? "";
        EpostaKutusu.Text = eposta ?? "";
        // Runs after InitializeComponent and the text assignments, because it writes QrResmi and,
        // on failure, DurumMetni.
        QrUret();
    }

    /// <summary>
    /// Linki <c>ZXing.BarcodeWriterPixelData</c> ile QR koda cevirip resimde gosterir.
    /// </summary>
    private void QrUret()
    {
        try
        {
            var yazici = new BarcodeWriterPixelData
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions
                {
                    Width = 300,
                    Height = 300,
                    Margin = 1,
                    CharacterSet = "UTF-8",
                    ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.M
                }
            };

            // Returns raw pixel data sized by the options; a link ZXing cannot encode throws and
            // is reported by the catch.
            var piksel = yazici.Write(_link);

            var bitmap = new WriteableBitmap(piksel.Width, piksel.Height, 96, 96, PixelFormats.Bgra32, null);
            // The stride is Width * 4 because Bgra32 stores four bytes per pixel.
            bitmap.WritePixels(new Int32Rect(0, 0, piksel.Width, piksel.Height), piksel.Pixels, piksel.Width * 4, 0);
            // Freezing makes the bitmap read-only before it is set as the image source.
            bitmap.Freeze();
            QrResmi.Source = bitmap;
        }
        catch (Exception ex)
        {
            DurumSet($"QR üretilemedi: {ex.Message}", hata: true);
        }
    }

    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        // With a normalized number the URL opens a chat with that number, otherwise the user picks
        // a contact; escaping keeps spaces, ampersands and line breaks from breaking the query.
        var normTel = TelefonNormallestir(TelefonKutusu.Text);
        var msg = Uri.EscapeDataString(MesajKutusu.Text);
        var url = normTel is not null
            ? $"https://wa.me/{normTel}?text={msg}"
            : $"https://wa.me/?text={msg}";

        Ac(url, normTel is not null ? "WhatsApp açıldı — sohbet hazır." : "WhatsApp açıldı — kişiyi seçin.");
    }

    private void WhatsAppWeb_Click(object sender, RoutedEventArgs e)
    {
        var normTel = TelefonNormallestir(TelefonKutusu.Text);
        var msg = Uri.EscapeDataString(MesajKutusu.Text);
        var url = normTel is not null
            ? $"https://web.whatsapp.com/send?phone={normTel}&text={msg}"
            : $"https://web.whatsapp.com/send?text={msg}";

        // An empty success text leaves only the check mark in the status.
        Ac(url, "");
    }

    private void Eposta_Click(object sender, RoutedEventArgs e)
    {
        // An empty box yields a mailto with no recipient, which still opens the mail client.
        var alici = Uri.EscapeDataString(EpostaKutusu.Text.Trim());
        var konu = Uri.EscapeDataString("Fiyat teklifi talebi — Örnek Ticaret");
        var govde = Uri.EscapeDataString(MesajKutusu.Text);
        Ac($"mailto:{alici}?subject={konu}&body={govde}", "E-posta istemcisi açıldı.");
    }

    private void Kopyala_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(MesajKutusu.Text);
            DurumSet("✓ Mesaj (bağlantıyla birlikte) panoya kopyalandı.", hata: false);
        }
        catch (Exception ex)
        {
            DurumSet($"Kopyalanamadı: {ex.Message}", hata: true);
        }
    }

    private void Ac(string url, string basariMesaji)
    {
        try
        {
            // UseShellExecute makes the OS open the URL in its registered handler instead of
            // running it as a program.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            DurumSet($"✓ {basariMesaji}", hata: false);
        }
        catch (Exception ex)
        {
            DurumSet($"Açılamadı: {ex.Message} — 'Mesajı Kopyala' ile elle gönderebilirsiniz.", hata: true);
        }
    }

    /// <summary>
    /// "05xxxxxxxxx", "+90 5xx xxx xx xx" veya "5xxxxxxxxx" biçimindeki bir TR GSM
    /// numarasını "90" ile baslayan uluslararasi biçime cevirir. Bos girdide veya
    /// rakam yoksa null dondurur; diger durumlarda rakamlari oldugu gibi dondurur.
    /// </summary>
    private static string? TelefonNormallestir(string telefon)
    {
        if (string.IsNullOrWhiteSpace(telefon)) return null;

        // For example, "+90 500 111 22 33" becomes "905001112233" (12 digits starting with 90) and
        // is returned unchanged, while "0500 111 22 33" becomes "05001112233" (11 digits) and is
        // returned as "905001112233".
        var rakamlar = new string(telefon.Where(char.IsDigit).ToArray());
        if (rakamlar.Length == 0) return null;

        // Zaten ulke koduyla (90 + 10 hane)
        if (rakamlar.StartsWith("90") && rakamlar.Length == 12) return rakamlar;

        // 0 + 10 hane
        if (rakamlar.StartsWith("0") && rakamlar.Length == 11) return $"90{rakamlar[1..]}";

        // 5 ile baslayan 10 hane
        if (rakamlar.Length == 10 && rakamlar.StartsWith("5")) return $"90{rakamlar}";

        // Any other length, such as a foreign number, passes through as bare digits.
        return rakamlar;
    }

    private void DurumSet(string mesaj, bool hata)
    {
        DurumMetni.Text = mesaj;
        DurumMetni.Foreground = hata ? Brushes.IndianRed : new SolidColorBrush(Color.FromRgb(46, 125, 50));
    }
}
