/*
 * Compares e-invoices from the remote service with the EFAT_SICIL register of an external SQL
 * Server database, matching by UUID only. The abstract base reads the connection settings saved by
 * the data migration page and pages the inbox or outbox list according to _gelen. It then looks
 * the UUIDs up in batches and keeps the result in _ham, from which Filtrele builds the visible
 * rows and counters. The outgoing subclass adds a customer list read from DB_CARI_SICIL; choosing
 * a customer sets HedefVkn, which the base passes to the outbox query. Settings are read again on
 * every command, so a newly saved connection takes effect without reopening the page.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.Data.SqlClient;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>VALRETOR2013 cari kaydı (DB_CARI_SICIL).</summary>
public class ValretorCustomerItem
{
    public string Code { get; init; } = "";
    public string Vkn { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Text for the customer picker: code 'C001' and name 'ABC Ltd' show as 'C001 — ABC Ltd'.
    /// </summary>
    public string DisplayText => $"{Code} — {Name}";
}

/// <summary>Gartevia faturası ve VALRETOR2013 EFAT_SICIL karşılığı.</summary>
public partial class Valretor2013CompareItem : ObservableObject
{
    public EInvoiceSummary Summary { get; init; } = null!;
    /// <summary>
    /// Set from the UUID lookup; when false, ValretorFisNo and ValretorDurum are null.
    /// </summary>
    public bool ExistsInValretor { get; init; }
    public string? ValretorFisNo { get; init; }
    public string? ValretorDurum { get; init; }
    [ObservableProperty] private bool _isSelected;
    public string StatusDisplay => ExistsInValretor ? "✓ VALRETOR'da var" : "✗ VALRETOR'da yok";
}

/// <summary>
/// Gartevia e-faturaları ile VALRETOR2013 e-fatura sicilini (EFAT_SICIL, UUID ile) karşılaştırır.
/// Bağlantı ayarları Veri Göçü sayfasının kaydettiği dosyadan okunur.
/// </summary>
public abstract partial class Valretor2013KarsilastirmaViewModel : PageViewModel
{
    protected readonly IEInvoiceService _eInvoiceService;
    /// <summary>
    /// True on the inbox page; it selects the inbox query in CompareAsync and the inbox PDF in
    /// OpenDetailAsync.
    /// </summary>
    private readonly bool _gelen;
    /// <summary>
    /// Every compared row; the OnlyMissing filter and the counters read from here.
    /// </summary>
    private List<Valretor2013CompareItem> _ham = new();

    [ObservableProperty] private ObservableCollection<Valretor2013CompareItem> _compareItems = new();
    [ObservableProperty] private Valretor2013CompareItem? _selectedItem;
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private bool _onlyMissing;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _existsCount;
    [ObservableProperty] private int _missingCount;
    [ObservableProperty] private string _statusMessage = "";

    public override string RequiredPermissionCode => "INT.EINVOICE.VIEW";

    protected Valretor2013KarsilastirmaViewModel(IEInvoiceService eInvoiceService, bool gelen, string title, string description)
        : base(title, description, "CompareHorizontal")
    {
        _eInvoiceService = eInvoiceService;
        _gelen = gelen;
    }

    partial void OnOnlyMissingChanged(bool value) => Filtrele();

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, and callers treat null
    /// as not configured and stop at once.
    /// </summary>
    protected static ValretorConnectionSettings? AyarlariOku()
    {
        try
        {
            return File.Exists(DataMigrationViewModel.ValretorSettingsPath)
                ? System.Text.Json.JsonSerializer.Deserialize<ValretorConnectionSettings>(File.ReadAllText(DataMigrationViewModel.ValretorSettingsPath))
                : null;
        }
        catch { return null; }
    }

    /// <summary>Karşı taraf VKN filtresi (giden ekranında seçili VALRETOR carisi).</summary>
    protected virtual string? HedefVkn => null;

    [RelayCommand]
    private async Task CompareAsync()
    {
        // Settings are checked before loading starts, so a missing file shows an error without any
        // remote fetch.
        var ayar = AyarlariOku();
        if (ayar == null) { SetError("VALRETOR bağlantı ayarları bulunamadı. Veri Göçü sayfasından bağlantıyı test edin."); return; }
        try
        {
            IsLoading = true;
            ClearError();
            StatusMessage = "Gartevia'tan faturalar çekiliyor...";
            var liste = new List<EInvoiceSummary>();
            // The last tick of EndDate's day, so the whole end day is included.
            var bitis = EndDate.Date.AddDays(1).AddTicks(-1);
            for (var sayfa = 0; liste.Count < 3000; sayfa++)
            {
                // Both branches copy the paged result into one shape, so the rest of the loop
                // treats inbox and outbox alike; toplam falls to 0 without data, a case the
                // failure check catches first.
                ServiceResult<List<EInvoiceSummary>> r;
                int toplam;
                if (_gelen)
                {
                    var p = await _eInvoiceService.GetInboxInvoicesPagedAsync(StartDate, bitis, sayfa, 100);
                    r = new() { IsSuccess = p.IsSuccess, Message = p.Message, Data = p.Data?.Items };
                    toplam = p.Data?.TotalCount ?? 0;
                }
                else
                {
                    // Only the outbox query takes the tax-number filter; null means no filter.
                    var p = await _eInvoiceService.GetOutboxInvoicesPagedAsync(StartDate, bitis, sayfa, 100, HedefVkn);
                    r = new() { IsSuccess = p.IsSuccess, Message = p.Message, Data = p.Data?.Items };
                    toplam = p.Data?.TotalCount ?? 0;
                }
                if (!r.IsSuccess || r.Data == null) { SetError($"Gartevia bağlantı hatası: {r.Message}"); return; }
                liste.AddRange(r.Data);
                // Stops on a short page, on reaching the reported total, or at the 3000-row cap
                // checked before each page.
                if (r.Data.Count < 100 || liste.Count >= toplam) break;
            }
            StatusMessage = "VALRETOR2013 ile karşılaştırılıyor...";
            // Only non-empty UUIDs are looked up, each once regardless of case, so invoices
            // without a UUID always count as missing.
            var uuidler = liste.Where(x => !string.IsNullOrEmpty(x.Uuid)).Select(x => x.Uuid!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Keys compare ignoring case, so a UUID stored in different case still matches the
            // remote one.
            var valretor = new Dictionary<string, (string Knum, string Durum)>(StringComparer.OrdinalIgnoreCase);
            await using (var conn = new SqlConnection(ayar.GetConnectionString()))
            {
                await conn.OpenAsync();
                // Batches of 500 UUIDs, each bound as its own parameter @u0 … @u499, keep every IN
                // list bounded; 1200 UUIDs run as 500, 500 and 200.
                foreach (var parca in uuidler.Chunk(500))
                {
                    var prm = parca.Select((_, i) => $"@u{i}").ToList();
                    // KNUM is right-trimmed, and a null UUID or status comes back as an empty
                    // string, so the reader never yields DBNull for these columns.
                    await using var cmd = new SqlCommand($"SELECT RTRIM(EFS_KNUM) AS KNUM, ISNULL(EFS_UUID,'') AS UUID, ISNULL(EFS_DURUM,'') AS DURUM FROM EFAT_SICIL WITH (NOLOCK) WHERE EFS_UUID IN ({string.Join(",", prm)})", conn);
                    for (var i = 0; i < parca.Length; i++) cmd.Parameters.AddWithValue($"@u{i}", parca[i]);
                    await using var rd = await cmd.ExecuteReaderAsync();
                    while (await rd.ReadAsync())
                        valretor.TryAdd(rd["UUID"].ToString()!.Trim(), (rd["KNUM"].ToString() ?? "", rd["DURUM"].ToString() ?? ""));
                }
            }
            // Remote invoices are not de-duplicated here: each fetched summary becomes a row,
            // ordered newest first.
            _ham = liste.Select(s =>
            {
                (string Knum, string Durum)? v = s.Uuid != null && valretor.TryGetValue(s.Uuid, out var kayit) ? kayit : null;
                return new Valretor2013CompareItem { Summary = s, ExistsInValretor = v != null, ValretorFisNo = v?.Knum, ValretorDurum = v?.Durum };
            }).OrderByDescending(x => x.Summary.InvoiceDate).ToList();
            Filtrele();
            // Counters come from Filtrele: 80 rows with 72 found report 72 present and 8 missing.
            StatusMessage = $"{TotalCount} fatura: {ExistsCount} VALRETOR'da var, {MissingCount} yok";
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Karşılaştırma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Filtrele()
    {
        // OnlyMissing narrows only the grid; the three counters always cover every compared row.
        CompareItems = new(OnlyMissing ? _ham.Where(x => !x.ExistsInValretor) : _ham);
        TotalCount = _ham.Count;
        ExistsCount = _ham.Count(x => x.ExistsInValretor);
        MissingCount = TotalCount - ExistsCount;
    }

    /// <summary>Faturanın Gartevia görüntüsünü (PDF) açar.</summary>
    [RelayCommand]
    private async Task OpenDetailAsync(Valretor2013CompareItem? item)
    {
        item ??= SelectedItem;
        if (string.IsNullOrEmpty(item?.Summary.Uuid)) return;
        // _gelen chooses the inbox or outbox PDF, so each page opens documents from its own box.
        var r = await _eInvoiceService.GetInvoicePdfAsync(item.Summary.Uuid, isInbox: _gelen);
        if (!r.IsSuccess || r.Data == null) { SetError($"PDF alınamadı: {r.Message}"); return; }
        // Temp file named by UUID; the next open of the same invoice overwrites it.
        var yol = Path.Combine(Path.GetTempPath(), $"EFatura_{item.Summary.Uuid}.pdf");
        await File.WriteAllBytesAsync(yol, r.Data);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = yol, UseShellExecute = true });
    }
}

/// <summary>VALRETOR2013 giden fatura karşılaştırma; VALRETOR carisine göre süzülebilir.</summary>
public partial class Valretor2013SyncViewModel : Valretor2013KarsilastirmaViewModel
{
    /// <summary>
    /// All customers sorted by name; the picker shows at most 100 of them at a time.
    /// </summary>
    private List<ValretorCustomerItem> _tumCariler = new();

    [ObservableProperty] private ObservableCollection<ValretorCustomerItem> _valretorCustomers = new();
    [ObservableProperty] private ValretorCustomerItem? _selectedValretorCustomer;

    public Valretor2013SyncViewModel(IEInvoiceService eInvoiceService)
        : base(eInvoiceService, false, "VALRETOR2013 Giden Karşılaştırma", "VALRETOR2013 giden fatura karşılaştırma / eşleştirme")
    {
    }

    /// <summary>
    /// A blank or whitespace tax number counts as no filter, so choosing such a customer fetches
    /// all outgoing invoices.
    /// </summary>
    protected override string? HedefVkn => string.IsNullOrWhiteSpace(SelectedValretorCustomer?.Vkn) ? null : SelectedValretorCustomer!.Vkn;

    [RelayCommand]
    private async Task LoadCustomersAsync()
    {
        var ayar = AyarlariOku();
        if (ayar == null) { SetError("VALRETOR bağlantı ayarları bulunamadı. Veri Göçü sayfasından bağlantıyı test edin."); return; }
        try
        {
            await using var conn = new SqlConnection(ayar.GetConnectionString());
            await conn.OpenAsync();
            // Reads the whole customer register with trimmed code, tax number and name; null tax
            // numbers and names come back as empty strings.
            await using var cmd = new SqlCommand("SELECT RTRIM(CS_NUM) AS Code, RTRIM(ISNULL(CS_VN,'')) AS VKN, RTRIM(ISNULL(CS_ADI,'')) AS Adi FROM DB_CARI_SICIL", conn);
            await using var rd = await cmd.ExecuteReaderAsync();
            var liste = new List<ValretorCustomerItem>();
            while (await rd.ReadAsync())
                liste.Add(new ValretorCustomerItem { Code = rd["Code"].ToString() ?? "", Vkn = rd["VKN"].ToString() ?? "", Name = rd["Adi"].ToString() ?? "" });
            _tumCariler = liste.OrderBy(c => c.Name).ToList();
            // Empty filter text shows the first 100 customers by name.
            FilterCustomers("");
        }
        catch (Exception ex)
        {
            SetError($"VALRETOR carileri alınamadı: {ex.Message}");
        }
    }

    /// <summary>Cari listesini ad, kod veya VKN'ye göre süzer (en çok 100 satır).</summary>
    public void FilterCustomers(string text)
    {
        // Name and code match ignoring case, the tax number by plain substring: '123' finds every
        // customer whose VKN contains 123.
        var q = string.IsNullOrWhiteSpace(text) ? _tumCariler
            : _tumCariler.Where(c => c.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || c.Code.Contains(text, StringComparison.OrdinalIgnoreCase) || c.Vkn.Contains(text));
        // Take(100) caps the picker size; narrowing the text is the only way to reach customers
        // beyond the first 100 matches.
        ValretorCustomers = new(q.Take(100));
    }
}
