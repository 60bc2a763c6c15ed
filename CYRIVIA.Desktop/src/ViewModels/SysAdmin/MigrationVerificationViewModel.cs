/*
 * View model for checking VALRETOR-to-CYRIVIA migration results, either for one customer or for
 * all data. InitializeAsync loads the customer list into a cache, and the search text refilters
 * the bound Partners list from that cache. CompareAsync reads the VALRETOR connection settings
 * from the file used by DataMigrationViewModel, then calls the migration service. It fills
 * Categories and the summary counters from the returned report. The copy and CSV commands only
 * format Categories, and they do nothing until a comparison has succeeded and HasResults is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using System.IO;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin
{
    /// <summary>
    /// VALRETOR ↔ HAMUR göç doğrulama modülü — veri kalitesi ve bütünlük kontrolü.
    /// MigrationWorkspaceView'e yerleştirilen alt ViewModel.
    /// </summary>
    public partial class MigrationVerificationViewModel : ObservableObject
    {
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly IValretorMigrationService           _migrationService;

        public ObservableCollection<VerificationCategory> Categories { get; } = new();

        // ── Müşteri/Satıcı Seçimi ────────────────────────────────
        [ObservableProperty] private ObservableCollection<BusinessPartner> _partners = new();
        [ObservableProperty] private BusinessPartner? _selectedPartner;
        [ObservableProperty] private string _partnerSearchText = string.Empty;
        [ObservableProperty] private bool _isAllData = true;
        partial void OnPartnerSearchTextChanged(string value)
        {
            // If the text equals the selected partner's name, the list is left as it is rather
            // than narrowed to matches of that name.
            if (SelectedPartner != null && SelectedPartner.CompanyName == value) return;
            FilterPartners(value);
        }
        partial void OnIsAllDataChanged(bool value)
        {
            // Switching to all-data mode drops the selection; switching back does not restore it.
            if (value) SelectedPartner = null;
        }
        /// <summary>
        /// Full cached result of InitializeAsync; Partners is always rebuilt from this list and
        /// never queried from the database again.
        /// </summary>
        private List<BusinessPartner> _allPartners = new();

        // Deep-link: PartnerLookupViewModel'den pre-select için
        public string? PreSelectPartnerName { get; set; }
        public bool AutoRunCompare { get; set; }

        // ── UI State ──────────────────────────────────────────────
        [ObservableProperty] private bool   _isLoading;
        [ObservableProperty] private string _statusText = "Müşteri seçin ve Karşılaştır butonuna tıklayın.";
        [ObservableProperty] private string _partnerValretorCode = string.Empty;
        [ObservableProperty] private string _reportDate      = string.Empty;
        [ObservableProperty] private int    _matchCount;
        [ObservableProperty] private int    _mismatchCount;
        [ObservableProperty] private int    _infoCount;
        [ObservableProperty] private bool   _hasResults;

        // ── Constructor ───────────────────────────────────────────
        public MigrationVerificationViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IValretorMigrationService migrationService)
        {
            _contextFactory  = contextFactory;
            _migrationService = migrationService;
        }

        public async Task InitializeAsync()
        {
            try
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                // Only top-level customers are loaded: the customer partner type with no parent
                // customer, sorted by company name.
                var data = await ctx.BusinessPartners
                    .Where(bp => bp.PartnerType == Domain.Enums.BusinessPartnerType.Customer && bp.ParentCustomerId == null)
                    .OrderBy(bp => bp.CompanyName)
                    .ToListAsync();
                _allPartners = data;
                FilterPartners(string.Empty);

                // Deep-link pre-select: PartnerLookup'tan yönlendirilince
                if (!string.IsNullOrWhiteSpace(PreSelectPartnerName))
                {
                    // The match is a case-insensitive substring test, and the first hit in name
                    // order wins, so "acar" picks "Acar Tekstil" over "Bacar" only because it
                    // sorts first.
                    var match = _allPartners.FirstOrDefault(p =>
                        p.CompanyName?.Contains(PreSelectPartnerName, StringComparison.OrdinalIgnoreCase) == true);
                    if (match != null)
                    {
                        // Leaving all-data mode and setting the partner lets a later Compare run
                        // for this partner without passing the guard's error path.
                        IsAllData = false;
                        SelectedPartner = match;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the previous lists are kept and only the status text reports the
                // error.
                StatusText = $"Müşteri listesi yüklenemedi: {ex.Message}";
            }
        }

        /// <summary>
        /// Refills the same Partners instance in place, so bindings to it stay attached.
        /// </summary>
        private void FilterPartners(string search)
        {
            Partners.Clear();
            // The search text is normalized once, and each partner's name and code are then tested
            // against it; empty or whitespace text shows the whole cached list.
            string katli = CYRIVIA.Shared.Helpers.TurkishSearch.Normalize(search);
            var filtered = string.IsNullOrWhiteSpace(search)
                ? _allPartners
                : _allPartners.Where(p =>
                    CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(p.CompanyName, katli) ||
                    CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(p.PartnerCode, katli));

            foreach (var p in filtered)
                Partners.Add(p);
        }

        // ── KARŞILAŞTIR ───────────────────────────────────────────
        [RelayCommand]
        private async Task CompareAsync()
        {
            if (!IsAllData && SelectedPartner == null)
            {
                StatusText = "Lütfen bir müşteri/satıcı seçin veya 'Tüm Veri' seçeneğini işaretleyin.";
                return;
            }

            // Any missing file, read error or JSON failure leaves settings null and ends in the
            // same message below.
            ValretorConnectionSettings? settings = null;
            try
            {
                var path = DataMigrationViewModel.ValretorSettingsPath;
                if (File.Exists(path))
                    settings = System.Text.Json.JsonSerializer.Deserialize<ValretorConnectionSettings>(File.ReadAllText(path));
            }
            catch {}

            if (settings == null)
            {
                StatusText = "VALRETOR bağlantı ayarları bulunamadı. Veri Göçü sayfasından bağlantıyı test edin.";
                return;
            }

            // Results are cleared before the call, so after an exception the list stays empty and
            // HasResults stays false.
            IsLoading  = true;
            HasResults = false;
            StatusText = "Veriler karşılaştırılıyor...";
            Categories.Clear();

            try
            {
                // In all-data mode, all three filters are null.
                var partnerName = IsAllData ? null : SelectedPartner!.CompanyName;
                // A partner without a PartnerCode still sends its name and id, but no VALRETOR codes.
                string[]? valretorCodes = IsAllData ? null : SelectedPartner!.PartnerCode != null ? new[] { SelectedPartner!.PartnerCode } : null;
                int? cyriviaBpId    = IsAllData ? null : SelectedPartner!.Id;

                var report = await _migrationService.VerifyPartnerDataAsync(settings, partnerName, valretorCodes, cyriviaBpId);

                foreach (var cat in report.Categories)
                    Categories.Add(cat);

                // Summary
                MatchCount    = report.MatchCount;
                MismatchCount = report.MismatchCount;
                InfoCount     = report.InfoCount;
                PartnerValretorCode = report.ValretorCode;
                // Stored as text, so the copy and CSV commands reuse the exact formatted date.
                ReportDate    = report.GeneratedAt.ToString("dd.MM.yyyy HH:mm");
                HasResults    = true;

                // The status line uses the report's own mismatch flag; MismatchCount is only used
                // for the number in the message.
                StatusText = report.HasMismatch
                    ? $"Tamamlandı — {MismatchCount} uyuşmazlık bulundu!"
                    : "Tamamlandı — Tüm veriler eşleşiyor ✓";
            }
            catch (Exception ex)
            {
                StatusText = $"Hata: {ex.Message}";
            }
            finally
            {
                // Runs on success and failure alike, so the loading indicator is always cleared.
                IsLoading = false;
            }
        }

        // ── PANOYA KOPYALA ────────────────────────────────────────
        [RelayCommand]
        private void CopyToClipboard()
        {
            if (!HasResults) return;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"VALRETOR2013 ↔ HAMUR ERP Göç Doğrulama — {ReportDate}");
            // The partner line is written only when a partner is selected, so all-data reports
            // omit it.
            if (SelectedPartner is not null) sb.AppendLine($"Müşteri: {SelectedPartner.CompanyName}  VALRETOR: {PartnerValretorCode}  CYRIVIA: {SelectedPartner.PartnerCode}");
            sb.AppendLine(new string('─', 100));
            // The column widths here are meant to line up with the row format below. Each row
            // starts with the icon and a space ahead of a 30-wide name, which roughly fills the
            // 33-wide category header. Amounts use two decimals in the current culture.
            sb.AppendLine($"{"KATEGORİ",-33} {"K.Adet",8} {"K.Borç",14} {"K.Alacak",14} {"H.Adet",8} {"H.Borç",14} {"H.Alacak",14} {"ΔAdet",7} {"ΔBorç",12}");
            sb.AppendLine(new string('─', 104));
            foreach (var c in Categories)
            {
                var icon = c.StatusIcon;
                // A non-empty category note is appended in brackets after the last column.
                var note = !string.IsNullOrWhiteSpace(c.Note) ? "  [" + c.Note + "]" : "";
                sb.AppendLine($"{icon} {c.CategoryName,-30} {c.ValretorCount,8} {c.ValretorDebit,14:N2} {c.ValretorCredit,14:N2} {c.CyriviaCount,8} {c.CyriviaDebit,14:N2} {c.CyriviaCredit,14:N2} {c.DeltaCount,7} {c.DeltaDebit,12:N2}{note}");
            }
            // Clipboard errors are swallowed, and the status message is set either way.
            try { System.Windows.Clipboard.SetText(sb.ToString()); } catch {}
            StatusText = "Panoya kopyalandı.";
        }

        // ── CSV/EXCEL KAYDET ──────────────────────────────────────
        [RelayCommand]
        private async Task ExportCsvAsync()
        {
            if (!HasResults) return;
            try
            {
                // The file goes to the user's Desktop, named down to the minute. A second export
                // in the same minute writes to the same path and replaces the earlier file.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"GocDogrulama_{DateTime.Now:yyyyMMdd_HHmm}.csv");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Kategori,VALRETOR Adet,VALRETOR Borç,VALRETOR Alacak,CYRIVIA Adet,CYRIVIA Borç,CYRIVIA Alacak,Δ Adet,Δ Borç,Δ Alacak,Durum");
                foreach (var c in Categories)
                    sb.AppendLine(FormattableString.Invariant($"\"{c.CategoryName}\",{c.ValretorCount},{c.ValretorDebit:F2},{c.ValretorCredit:F2},{c.CyriviaCount},{c.CyriviaDebit:F2},{c.CyriviaCredit:F2},{c.DeltaCount},{c.DeltaDebit:F2},{c.DeltaCredit:F2},{c.Status}"));
                await File.WriteAllTextAsync(path, sb.ToString(), System.Text.Encoding.UTF8);
                StatusText = $"CSV kaydedildi: {path}";
            }
            catch (Exception ex) { StatusText = $"CSV kayıt hatası: {ex.Message}"; }
        }

    }
}
