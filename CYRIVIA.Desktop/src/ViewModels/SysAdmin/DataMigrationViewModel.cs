/*
 * Moves data from a VALRETOR SQL Server database into CYRIVIA through IValretorMigrationService,
 * one step per data area. TestConnectionAsync checks the connection settings, saves them to a JSON
 * file only when the test succeeds, and loads source statistics; the settings are read back from
 * that file when the page is created. RunSelectedAsync runs the ticked steps one after another in
 * the fixed list order, reporting progress, updating each step's status and logging its counts.
 * The Cancel command stops the run through the shared cancellation source. A separate verification
 * window can be opened from here.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>Göç adımı: ekranda seçilir, sırayla çalıştırılır.</summary>
public partial class MigrationStepItem : ObservableObject
{
    /// <summary>
    /// Label shown in the list and used in log lines.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// The step's work; it receives the current settings, options, progress sink and token when the
    /// run reaches it.
    /// </summary>
    public Func<ValretorConnectionSettings, MigrationOptions, IProgress<MigrationProgress>, CancellationToken, Task<MigrationResult>> Run { get; init; } = null!;
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Empty until run, then a running text, then a success or error summary.
    /// </summary>
    [ObservableProperty] private string _status = "";
}

/// <summary>VALRETOR (SQL Server) → CYRIVIA veri göçü: bağlantı, istatistik ve adım adım aktarım.</summary>
public partial class DataMigrationViewModel : PageViewModel
{
    /// <summary>Bağlantı ayarlarının saklandığı dosya; doğrulama penceresi de buradan okur.</summary>
    public static string ValretorSettingsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CYRIVIA", "valretor_settings.json");

    private readonly IValretorMigrationService _migration;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// One source per run; Cancel acts on the latest one.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private ValretorConnectionSettings _settings = new();
    [ObservableProperty] private MigrationOptions _options = new();
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _connectionStatus = "Bağlantı test edilmedi";
    [ObservableProperty] private MigrationStatistics? _statistics;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private int _progressPercent;
    [ObservableProperty] private string _progressText = "";
    public ObservableCollection<MigrationStepItem> Steps { get; }
    public ObservableCollection<string> LogLines { get; } = new();

    public override string RequiredPermissionCode => "SYS.MIGRATION.VIEW";

    public DataMigrationViewModel(IValretorMigrationService migration, IServiceProvider serviceProvider)
        : base("Veri Göçü (VALRETOR)", "VALRETOR'dan ana veri ve hareket aktarımı", "DatabaseImport")
    {
        _migration = migration;
        _serviceProvider = serviceProvider;
        var m = migration;
        // This order is the run order. RunSelectedAsync keeps it no matter in which order steps
        // are ticked, so a step always runs after every selected step listed before it.
        Steps = new()
        {
            Step("Gruplar", m.MigrateGroupsAsync), Step("Ürünler", m.MigrateProductsAsync), Step("Ambalaj verileri", m.MigratePackagingDataAsync),
            Step("Fiyat listeleri", m.MigrateProductPriceListsAsync), Step("Müşteriler", m.MigrateCustomersAsync),
            Step("Müşteri şubeleri", m.MigrateCustomerBranchesAsync), Step("Zincir sipariş eşlemeleri", m.SeedChainOrderMappingsAsync),
            Step("Satış temsilcileri", m.MigrateSalespeopleAsync), Step("Cari bölgeleri", m.MigrateCarBolgeAsync),
            Step("Müşteri iletişim kişileri", m.MigrateCustomerContactsAsync), Step("Adresler", m.MigrateAddressesAsync),
            Step("Depolar", m.MigrateWarehousesAsync), Step("Üretim grupları", m.MigrateProductionGroupsAsync),
            Step("Üretim hatları", m.MigrateProductionLinesAsync), Step("Üretim emirleri", m.MigrateProductionOrdersAsync),
            Step("Üretim verileri", m.MigrateProductionDataAsync), Step("Reçeteler", m.MigrateRecipesAsync),
            Step("Reçete detayları", m.MigrateRecipeDetailsAsync), Step("Depo stokları", m.MigrateWarehouseStocksAsync),
            Step("Stok açılışı (devir)", m.MigrateStockOpeningFromDevirAsync), Step("Müşteri iskontoları", m.MigrateCustomerDiscountsAsync),
            Step("Kampanyalar", m.MigrateKampanyaAsync), Step("Müşteriye tanımlı ürünler", m.MigrateCustomerDefinedProductsAsync),
            Step("Satış belgeleri", m.MigrateSalesDocumentsAsync), Step("Alış belgeleri", m.MigratePurchaseDocumentsAsync),
            Step("Hesap planı", m.MigrateChartOfAccountsAsync), Step("Hesap açılış bakiyeleri", m.MigrateAccountOpeningBalancesAsync),
            Step("Banka hesapları", m.MigrateBankAccountsAsync), Step("Kasalar", m.MigrateCashRegistersAsync),
            Step("Masraf merkezleri", m.MigrateCostCentersAsync)
        };
        try
        {
            // A missing file leaves the defaults, and a file that deserializes to null also yields
            // a new settings object.
            if (File.Exists(ValretorSettingsPath))
                Settings = System.Text.Json.JsonSerializer.Deserialize<ValretorConnectionSettings>(File.ReadAllText(ValretorSettingsPath)) ?? new();
        }
        catch { /* okunamayan ayar dosyası varsayılanlarla açılır */ }
    }

    /// <summary>
    /// Wraps the service method in a lambda so its nullable progress parameter fits the
    /// non-nullable Run delegate.
    /// </summary>
    private static MigrationStepItem Step(string name,
        Func<ValretorConnectionSettings, MigrationOptions, IProgress<MigrationProgress>?, CancellationToken, Task<MigrationResult>> run)
        => new() { Name = name, Run = (s, o, p, c) => run(s, o, p, c) };

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            var r = await _migration.TestConnectionAsync(Settings);
            // Both flags are needed; a successful call that reports no connection still counts as
            // not connected.
            IsConnected = r.IsSuccess && r.IsConnected;
            ConnectionStatus = r.Message;
            // Returning here skips saving, so a failed test never overwrites the stored settings;
            // finally still clears IsLoading.
            if (!IsConnected) return;
            // The folder is created first, because writing fails when it does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(ValretorSettingsPath)!);
            await File.WriteAllTextAsync(ValretorSettingsPath, System.Text.Json.JsonSerializer.Serialize(Settings));
            // Statistics come with the test result when present, otherwise through a second call.
            Statistics = r.Statistics ?? await _migration.GetStatisticsAsync(Settings);
        }
        catch (Exception ex)
        {
            IsConnected = false;
            SetError($"Bağlantı hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RunSelectedAsync()
    {
        var secili = Steps.Where(s => s.IsSelected).ToList();
        // Does nothing without a successful connection test, without a ticked step, or while a run
        // is already going.
        if (!IsConnected || secili.Count == 0 || IsRunning) return;
        _cts = new CancellationTokenSource();
        IsRunning = true;
        ClearError();
        // Created on the UI thread, so its callbacks update the percent and text there.
        var progress = new Progress<MigrationProgress>(p => { ProgressPercent = p.PercentComplete; ProgressText = $"{p.Module}: {p.CurrentOperation}"; });
        try
        {
            foreach (var step in secili)
            {
                step.Status = "Çalışıyor...";
                var r = await step.Run(Settings, Options, progress, _cts.Token);
                // For example "Tamam: 980/1000" on success, or the failed count on error.
                step.Status = r.IsSuccess ? $"Tamam: {r.SuccessCount}/{r.TotalRecords}" : $"Hata ({r.FailedCount})";
                // The duration is written as minutes and seconds; the backslash escapes the colon
                // inside the custom format.
                LogLines.Add($"{DateTime.Now:HH:mm:ss} {step.Name}: {r.SuccessCount} başarılı, {r.FailedCount} hatalı, {r.SkippedCount} atlandı ({r.Duration:mm\\:ss})");
                // At most the first 20 errors of a step are logged.
                foreach (var e in r.Errors.Take(20)) LogLines.Add("  ! " + e);
                // A failed step stops the run unless SkipErrors is set, in which case the next
                // step still runs.
                if (!r.IsSuccess && !Options.SkipErrors) break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the whole run, and the remaining steps do not start.
            LogLines.Add("İptal edildi.");
        }
        catch (Exception ex)
        {
            SetError($"Göç hatası: {ex.Message}");
        }
        finally
        {
            IsRunning = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void OpenVerification()
    {
        var vm = ActivatorUtilities.CreateInstance<MigrationVerificationViewModel>(_serviceProvider);
        // A non-modal window owned by the main window, so this page stays usable.
        // ActivatorUtilities fills the view model's constructor from the service provider.
        new Views.SysAdmin.MigrationVerificationWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow }.Show();
    }
}
