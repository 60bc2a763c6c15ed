using System.Windows;
using CYRIVIA.Desktop.ViewModels.Dialogs;

namespace CYRIVIA.Desktop.Views.Dialogs;

/// <summary>
/// Finans/Evrak ekranlarındaki dialogların tek giriş noktası.
/// Hepsi ConfirmDialog/MessageDialog üzerinden açılır.
/// </summary>
public static class FinansOnay
{
    /// <summary>Evet/Hayır onayı. <c>yikici: true</c> ise dialog tehlikeli işlem olarak gösterilir.</summary>
    public static bool Sor(string mesaj, string baslik, string? ayrinti = null, bool yikici = false)
    {
        // ConfirmDialog takes the dangerous flag before the details, the reverse of this method's
        // order.
        var d = new ConfirmDialog(mesaj, baslik, yikici, ayrinti);
        SahipAta(d);
        // Closing without choosing gives null, which counts as No.
        return d.ShowDialog() == true;
    }

    /// <summary>Tek düğmeli Tamam kutusu. Tür Info / Success / Warning / Error olur.</summary>
    public static void Bilgi(string mesaj, string baslik,
        MessageType tur = MessageType.Info)
    {
        var d = new MessageDialog(mesaj, baslik, tur);
        SahipAta(d);
        // Blocks until dismissed; there is no result to return.
        d.ShowDialog();
    }

    /// <summary>Uyarı türünde mesaj kutusu.</summary>
    public static void Uyari(string mesaj, string baslik)
        => Bilgi(mesaj, baslik, MessageType.Warning);

    /// <summary>Hata türünde mesaj kutusu. Mesaj değiştirilmez.</summary>
    public static void Hata(string mesaj, string baslik = "Hata")
        => Bilgi(mesaj, baslik, MessageType.Error);

    /// <summary>Başarılı türünde mesaj kutusu.</summary>
    public static void Basarili(string mesaj, string baslik = "İşlem Tamam")
        => Bilgi(mesaj, baslik, MessageType.Success);

    private static void SahipAta(Window dialog)
    {
        var ana = System.Windows.Application.Current?.MainWindow;
        // A window cannot own itself, and setting Owner to a window that has never been shown
        // throws, so the owner is set only in those safe cases. Unlike AddressCompareDialog, the
        // active window is ignored.
        if (ana is not null && !ReferenceEquals(ana, dialog) && ana.IsLoaded)
            dialog.Owner = ana;
    }
}
