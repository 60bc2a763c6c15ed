/*
 * Drives a version-update page: it shows the running version, asks UpdateService whether a newer
 * build exists, then downloads, verifies and applies that build, and separately loads a version
 * history. CheckForUpdateAsync stores the download URL and checksum, and DownloadAndUpdateAsync
 * later reads them, so a download can only start after a check has found an update. Both commands
 * write to the same StatusMessage and StatusColor, and each stage overwrites them.
 * ShowChangelogEmpty is computed from two generated properties, so the change hooks for those
 * properties raise its notification by hand.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Application.Common.Updates;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

public partial class VersionUpdateViewModel : PageViewModel
{
    private readonly UpdateService _updateService;

    // Current version info
    [ObservableProperty]
    private string _currentVersion = UpdateService.GetCurrentVersion();

    [ObservableProperty]
    private string _buildDate = UpdateService.GetBuildDate();

    [ObservableProperty]
    private string _runtimeVersion = UpdateService.GetRuntimeVersion();

    [ObservableProperty]
    private string _applicationName = "CYRIVIA ERP";

    // Update check state
    [ObservableProperty]
    private bool _isChecking;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private bool _isMandatory;

    [ObservableProperty]
    private int _downloadProgress;

    // Result info
    [ObservableProperty]
    private string _latestVersion = "";

    [ObservableProperty]
    private string _releaseNotes = "";

    [ObservableProperty]
    private string _releaseDate = "";

    [ObservableProperty]
    private string _fileSizeText = "";

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string _statusColor = "#546E7A";

    [ObservableProperty]
    private bool _isUpToDate;

    [ObservableProperty]
    private string _severityText = "";

    /// <summary>
    /// Plain field with no binding; an empty value makes DownloadAndUpdateAsync return at once.
    /// </summary>
    private string _downloadUrl = "";

    [ObservableProperty]
    private bool _hasSeverity;

    [ObservableProperty]
    private string _severityColor = "#546E7A";

    // Internal: package checksum from the update check result
    private string _downloadChecksum = "";

    // ---- Changelog ----
    [ObservableProperty]
    private ObservableCollection<ChangelogRelease> _changelog = new();

    [ObservableProperty]
    private bool _isChangelogLoading;

    [ObservableProperty]
    private bool _hasChangelog;

    [ObservableProperty]
    private bool _changelogLoadCompleted;

    public override string RequiredPermissionCode => "SYS.SETTINGS.VIEW";

    /// <summary>
    /// Has no backing field, so it only refreshes when the two hooks below raise its change
    /// notification.
    /// </summary>
    public bool ShowChangelogEmpty => ChangelogLoadCompleted && !HasChangelog;

    public VersionUpdateViewModel(UpdateService updateService) : base(
        "Versiyon Güncelleme",
        "Yazılım güncelleme yönetimi",
        "Update")
    {
        _updateService = updateService;
        StatusMessage = "Güncelleme kontrolü yapılmadı.";
    }

    partial void OnHasChangelogChanged(bool value) => OnPropertyChanged(nameof(ShowChangelogEmpty));

    partial void OnChangelogLoadCompletedChanged(bool value) => OnPropertyChanged(nameof(ShowChangelogEmpty));

    /// <summary>
    /// Reads the version history: the local copy first, then the remote copy
    /// when it is at least as new as the local one.
    /// </summary>
    public async Task LoadChangelogAsync()
    {
        // Skips the load while one is running or once entries exist. If both sources came back
        // empty, a later call tries again.
        if (IsChangelogLoading || Changelog.Count > 0) return;

        try
        {
            IsChangelogLoading = true;
            var current = UpdateService.GetCurrentVersion();

            // The local history is applied first, so the page has entries before the network call
            // finishes.
            var local = _updateService.GetLocalChangelog();
            ApplyChangelog(local, current);

            var remote = await _updateService.GetRemoteChangelogAsync();
            // The remote list replaces the local one only when its first entry's version is not
            // lower. For example, a local head of 1.4.0 and a remote head of 1.5.0 applies the
            // remote list, while a remote head of 1.3.2 keeps the local one.
            if (remote != null
                && remote.Count > 0
                && FirstVersion(remote) >= FirstVersion(local))
            {
                ApplyChangelog(remote, current);
            }
        }
        catch
        {
            // Changelog load never interrupts the page.
        }
        finally
        {
            IsChangelogLoading = false;
            // Set even when loading failed, so the empty-state flag can show after the first
            // attempt.
            if (!ChangelogLoadCompleted) ChangelogLoadCompleted = true;
        }
    }

    private void ApplyChangelog(List<ChangelogRelease> releases, string currentVersion)
    {
        foreach (var release in releases)
        {
            // Flags the entry whose version text matches the running version, ignoring case.
            release.IsCurrent = string.Equals(
                release.Version, currentVersion, StringComparison.OrdinalIgnoreCase);
        }

        // Assigns a new collection instead of adding items, so bindings get one property change
        // for the whole list.
        Changelog = new ObservableCollection<ChangelogRelease>(releases);
        HasChangelog = Changelog.Count > 0;
    }

    /// <summary>
    /// Reads only the first entry. A missing or unparsable version counts as 0.0.0, so an
    /// unparsable remote head wins only when the local head is also 0.0.0.
    /// </summary>
    private static Version FirstVersion(List<ChangelogRelease> list) =>
        list.Count > 0 && Version.TryParse(list[0].Version, out var v) ? v : new Version(0, 0, 0);

    /// <summary>
    /// Check for update from server
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        try
        {
            // Clears the previous result and error before the call, so a failed check does not
            // leave stale availability flags.
            IsChecking = true;
            IsUpdateAvailable = false;
            IsUpToDate = false;
            StatusMessage = "Güncelleme sunucusu kontrol ediliyor...";
            StatusColor = "#546E7A";
            ClearError();

            var result = await _updateService.CheckForUpdateAsync();

            // A reported error ends the check with IsUpdateAvailable and IsUpToDate both still
            // false; the finally block still clears IsChecking.
            if (result.ErrorMessage is not null)
            {
                StatusMessage = result.ErrorMessage;
                StatusColor = "#E53935";
                SetError(result.ErrorMessage);
                return;
            }

            CurrentVersion = result.CurrentVersion;
            LatestVersion = result.LatestVersion;

            if (result.IsUpdateAvailable)
            {
                IsUpdateAvailable = true;
                IsMandatory = result.IsMandatory;
                ReleaseNotes = result.ReleaseNotes;
                ReleaseDate = result.ReleaseDate;
                FileSizeText = FormatFileSize(result.FileSize);
                _downloadUrl = result.DownloadUrl;
                _downloadChecksum = result.Checksum;
                SeverityText = result.SeverityText;
                HasSeverity = true;
                // Important and Critical get their own colors, and any other severity falls to the
                // default.
                SeverityColor = result.Severity switch
                {
                    UpdateSeverity.Important => "#FB8C00",
                    UpdateSeverity.Critical => "#E53935",
                    _ => "#1E88E5"
                };
                StatusMessage = result.IsMandatory
                    ? $"Zorunlu güncelleme mevcut: v{result.LatestVersion}"
                    : $"Yeni sürüm mevcut: v{result.LatestVersion}";
                // The status line takes the severity color.
                StatusColor = SeverityColor;
            }
            else
            {
                IsUpToDate = true;
                StatusMessage = $"Yazılım güncel (v{result.CurrentVersion})";
                StatusColor = "#43A047";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Kontrol hatası: {ex.Message}";
            StatusColor = "#E53935";
            SetError(ex.Message);
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>
    /// Download and install update
    /// </summary>
    [RelayCommand]
    private async Task DownloadAndUpdateAsync()
    {
        // No URL means no successful check has found an update yet.
        if (string.IsNullOrWhiteSpace(_downloadUrl)) return;

        // A mandatory update skips the dialog and is treated as if the user chose Yes.
        var confirm = IsMandatory
            ? System.Windows.MessageBoxResult.Yes
            : System.Windows.MessageBox.Show(
                $"v{LatestVersion} sürümüne güncellemek istiyor musunuz?\n\n{ReleaseNotes}\n\nUygulama kapatılıp yeniden başlatılacaktır.",
                "Güncelleme",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);

        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsDownloading = true;
            DownloadProgress = 0;
            StatusMessage = "Güncelleme indiriliyor...";
            StatusColor = "#1E88E5";

            // Progress<int> posts callbacks to the synchronization context captured here, so the
            // property updates run where the command started.
            var progress = new Progress<int>(p =>
            {
                DownloadProgress = p;
                StatusMessage = $"İndiriliyor... %{p}";
            });

            // A null path means the download or the checksum verification failed.
            var zipPath = await _updateService.DownloadUpdateAsync(_downloadUrl, progress, _downloadChecksum);

            if (zipPath == null)
            {
                StatusMessage = "İndirme başarısız oldu veya paket doğrulanamadı.";
                StatusColor = "#E53935";
                SetError("Güncelleme paketi indirilemedi ya da bütünlük (checksum) doğrulaması başarısız.");
                return;
            }

            StatusMessage = "Güncelleme uygulanıyor... Uygulama yeniden başlatılacak.";
            StatusColor = "#43A047";

            // Gives the UI half a second to show the applying message before ApplyUpdate runs.
            await Task.Delay(500);
            _updateService.ApplyUpdate(zipPath);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Güncelleme hatası: {ex.Message}";
            StatusColor = "#E53935";
            SetError(ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early return when the package is rejected.
            IsDownloading = false;
        }
    }

    private static string FormatFileSize(long bytes)
    {
        // Zero or negative sizes show the unknown-size text. For example, 1536 gives "1.5 KB", 500
        // gives "500 B", and 5,242,880 gives "5.0 MB".
        if (bytes <= 0) return "Bilinmiyor";
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}
