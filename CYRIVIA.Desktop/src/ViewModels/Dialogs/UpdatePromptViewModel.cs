/*
 * View model for an update prompt dialog. It shows version, notes, date, size and severity from an
 * update check result, and offers two commands. The update command downloads the package through
 * the update service, reporting progress into bound properties. If a package path comes back, it
 * sets the result to Updated and hands the path to ApplyUpdate. The secondary command records Exit
 * for critical updates or Later otherwise, then closes the window. While IsDownloading is true,
 * both commands return early and CanInteract is false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common.Updates;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

public partial class UpdatePromptViewModel : ObservableObject
{
    private readonly UpdateService _updateService;
    private readonly System.Windows.Window _window;
    private readonly UpdateCheckResult _result;

    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private int _downloadProgress;
    [ObservableProperty] private string _statusMessage = "";

    public UpdatePromptResult Result { get; private set; }

    public string CurrentVersion => $"v{_result.CurrentVersion}";
    public string LatestVersion => $"v{_result.LatestVersion}";
    public string ReleaseNotes => _result.ReleaseNotes;
    public string ReleaseDate => _result.ReleaseDate;
    public string FileSizeText => FormatFileSize(_result.FileSize);
    public string SeverityText => _result.SeverityText;

    /// <summary>
    /// Critical severity changes the secondary button from postpone to exit and decides which
    /// result Secondary records.
    /// </summary>
    public bool IsCritical => _result.Severity == UpdateSeverity.Critical;
    public bool IsImportant => _result.Severity == UpdateSeverity.Important;
    public bool IsNormal => _result.Severity == UpdateSeverity.Normal;

    public string SecondaryButtonText => IsCritical ? "Çıkış" : "Daha Sonra";

    public string CriticalWarningText =>
        "Bu güncelleme kritiktir ve ertelenemez. Devam etmek için güncelleme yapılmalı veya uygulama kapatılmalıdır.";

    public bool CanInteract => !IsDownloading;

    public UpdatePromptViewModel(UpdateService updateService, UpdateCheckResult result, System.Windows.Window window)
    {
        _updateService = updateService;
        _result = result;
        _window = window;
    }

    /// <summary>
    /// CanInteract is computed from IsDownloading, so without this notification its bindings would
    /// keep the old value.
    /// </summary>
    partial void OnIsDownloadingChanged(bool value) => OnPropertyChanged(nameof(CanInteract));

    [RelayCommand]
    private async Task UpdateNowAsync()
    {
        if (IsDownloading) return;

        if (string.IsNullOrWhiteSpace(_result.DownloadUrl))
        {
            StatusMessage = "İndirme adresi bulunamadı.";
            return;
        }

        try
        {
            IsDownloading = true; DownloadProgress = 0; StatusMessage = "Güncelleme indiriliyor...";
            // Progress<int> posts each report to the context it was created on, so these property
            // updates arrive as the download advances.
            var progress = new Progress<int>(p => { DownloadProgress = p; StatusMessage = $"İndiriliyor... %{p}"; });

            var zipPath = await _updateService.DownloadUpdateAsync(_result.DownloadUrl, progress, _result.Checksum, CancellationToken.None);
            // A null path ends the attempt without an exception; clearing IsDownloading re-enables
            // both buttons so the user can retry.
            if (zipPath == null)
            {
                IsDownloading = false;
                StatusMessage = "İndirme başarısız oldu veya paket doğrulanamadı. Lütfen tekrar deneyin.";
                return;
            }

            StatusMessage = "Güncelleme uygulanıyor... Uygulama yeniden başlatılacak."; await System.Threading.Tasks.Task.Delay(400);
            // Result is set before ApplyUpdate runs, so it already reads Updated whatever happens
            // after that call.
            Result = UpdatePromptResult.Updated;
            _updateService.ApplyUpdate(zipPath);
        }
        catch (Exception ex)
        {
            // Any thrown error also unlocks the dialog and shows the exception message.
            IsDownloading = false;
            StatusMessage = "Güncelleme hatası: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Secondary()
    {
        if (IsDownloading) return;

        Result = IsCritical ? UpdatePromptResult.Exit : UpdatePromptResult.Later;
        _window.Close();
    }

    private static string FormatFileSize(long bytes)
    {
        // For example, 1536 bytes gives 1.5 KB, and 0 or a negative size shows the unknown text.
        if (bytes <= 0) return "Bilinmiyor";
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024):F1} MB";
    }
}
