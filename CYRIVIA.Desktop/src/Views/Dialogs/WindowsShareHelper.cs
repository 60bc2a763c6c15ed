using System.Diagnostics;

namespace CYRIVIA.Desktop.Views.Dialogs;

/// <summary>
/// Dosya paylaşımı: dosyayı Windows Gezgini'nde seçili açar; kullanıcı oradan "Paylaş" ile
/// hedef uygulamayı seçer. (Pencere tanıtıcısı ve başlıklar Gezgin'e aktarılamaz.)
/// </summary>
internal static class WindowsShareHelper
{
    public static void ShareFile(IntPtr ownerHandle, string path, string title, string description)
        => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
}
