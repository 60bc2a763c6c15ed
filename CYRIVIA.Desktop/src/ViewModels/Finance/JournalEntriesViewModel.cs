/*
 * Drives a list page of journal entries stored through EF Core. The base list page runs loading
 * and searching through the overrides here: a base query with lines included, text search, status,
 * type and date filters, and a default newest-first order. Selecting a row loads that entry's
 * lines into Details, and replacing Details raises the three line totals. Save, delete and post
 * each open their own short-lived context from the factory and reload the list afterwards. The
 * filter, selection and editing properties are state that the base class and this class share.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    /// <summary>
    /// Journal Entries ViewModel
    /// </summary>
    public partial class JournalEntriesViewModel : ModernListPageViewModel<JournalEntry>
    {
        /// <summary>
        /// Exposes the permission code to the base page; nothing in this class reads it.
        /// </summary>
        public override string? RequiredPermissionCode => "FIN.JOURNAL.VIEW";

        /// <summary>
        /// Set after a successful create, update, delete or post, and never cleared here.
        /// </summary>
        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Always replaced as a whole collection, never changed in place, so the Details change
        /// notification fires and the line totals are raised again.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<JournalEntryDetail> _details = new();

        /// <summary>
        /// Filled by LoadLookupsAsync with only active accounts that allow posting, ordered by
        /// code.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Account> _accounts = new();

        /// <summary>
        /// Filled by LoadLookupsAsync with only active cost centers, ordered by code.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<CostCenter> _costCenters = new();

        /// <summary>
        /// Entry type options for filter dropdown
        /// </summary>
        public StatusDisplayItem[] EntryTypes => StatusDisplayItem.GetEnumDisplayItems<JournalEntryType>();

        /// <summary>
        /// Status options for filter dropdown
        /// </summary>
        public StatusDisplayItem[] StatusOptions => StatusDisplayItem.GetEnumDisplayItems<JournalEntryStatus>();

        /// <summary>
        /// Holds an enum member name, which ApplyAdvancedFilters parses with Enum.Parse; a name
        /// that is not a member makes the parse throw.
        /// </summary>
        [ObservableProperty]
        private string? _selectedStatus;

        [ObservableProperty]
        private string? _selectedEntryType;

        /// <summary>
        /// No change handler is defined for DateFrom or DateTo here, so editing a date takes effect
        /// only on the next search.
        /// </summary>
        [ObservableProperty]
        private DateTime? _dateFrom;

        [ObservableProperty]
        private DateTime? _dateTo;

        /// <summary>
        /// Copied into Statistic1Count by LoadStatisticsAsync; DraftCount and PostedCount feed
        /// cards two and three the same way.
        /// </summary>
        [ObservableProperty]
        private int _totalEntries;

        [ObservableProperty]
        private int _draftCount;

        [ObservableProperty]
        private int _postedCount;

        /// <summary>
        /// Sum of TotalDebit over posted entries whose fiscal month and year equal today's;
        /// PeriodCreditTotal is the same sum over TotalCredit.
        /// </summary>
        [ObservableProperty]
        private decimal _periodDebitTotal;

        [ObservableProperty]
        private decimal _periodCreditTotal;

        /// <summary>
        /// Detay kalemlerinin borç toplamı (seçili fiş)
        /// </summary>
        public decimal DetailDebitTotal => Details?.Sum(d => d.DebitAmount) ?? 0;

        /// <summary>
        /// Detay kalemlerinin alacak toplamı (seçili fiş)
        /// </summary>
        public decimal DetailCreditTotal => Details?.Sum(d => d.CreditAmount) ?? 0;

        /// <summary>
        /// Denge = Borç - Alacak (sıfır olmalı)
        /// </summary>
        public decimal DetailBalance => DetailDebitTotal - DetailCreditTotal;

        /// <summary>
        /// The constructor passes the page title, subtitle and icon name to the base class.
        /// </summary>
        public JournalEntriesViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IServiceProvider serviceProvider)
            : base(contextFactory, serviceProvider, "Yevmiye Fişleri (Finance — Arşiv)",
                "Manuel/eski yevmiye kayıtları. RESMÎ GL kaynağı: Muhasebe → Muhasebeleştir motoru (LedgerTransaction). Faz 11.",
                "BookOpen")
        {
            // Only the first three cards get counts from LoadStatisticsAsync; the period sums live
            // in PeriodDebitTotal and PeriodCreditTotal.
            ConfigureStatistics(
                stat1Title: "Toplam Fiş", stat1Icon: "BookOpen", stat1Color: "#E6F0FA",
                stat2Title: "Taslak", stat2Icon: "FileDocumentEdit", stat2Color: "#FEF3C7",
                stat3Title: "Muhasebeleşti", stat3Icon: "CheckCircle", stat3Color: "#DCFCE7",
                stat4Title: "Dönem Toplam", stat4Icon: "Calculator", stat4Color: "#F3E8FF"
            );

            // Load lookups and data after construction
            _ = InitializeAsync();
        }

        /// <summary>
        /// The generated setter calls this only when the value actually changes, so setting the
        /// same status again starts no search.
        /// </summary>
        partial void OnSelectedStatusChanged(string? value)
        {
            // The search is not awaited; ClearFiltersAsync setting the status to null also starts
            // one here.
            _ = SearchAsync();
        }

        partial void OnSelectedEntryTypeChanged(string? value)
        {
            _ = SearchAsync();
        }

        /// <summary>
        /// Load lookups
        /// </summary>
        protected override async Task LoadLookupsAsync()
        {
            // On failure only the error is set, and the collections loaded earlier stay as they
            // were.
            try
            {
                // Each call opens a fresh context, which is disposed when the method ends.
                using var context = await _contextFactory.CreateDbContextAsync();

                var accounts = await context.Accounts
                    .AsNoTracking()
                    .Where(a => a.IsActive && a.AllowPosting)
                    .OrderBy(a => a.Code)
                    .ToListAsync();
                // A new collection instance is assigned so that bindings see a property change
                // instead of per-item events.
                Accounts = new ObservableCollection<Account>(accounts);

                var costCenters = await context.CostCenters
                    .AsNoTracking()
                    .Where(cc => cc.IsActive)
                    .OrderBy(cc => cc.Code)
                    .ToListAsync();
                CostCenters = new ObservableCollection<CostCenter>(costCenters);
            }
            catch (Exception ex)
            {
                SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Load statistics
        /// </summary>
        protected override async Task LoadStatisticsAsync()
        {
            // An exception partway through leaves the properties set before it updated and the
            // rest stale, since the catch swallows it.
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();

                // An unexecuted query that is reused for every count and sum below, each one a
                // separate database round trip.
                var allEntries = context.JournalEntries.AsNoTracking();

                // The awaits run one after another because a single DbContext does not allow
                // concurrent operations.
                var totalEntriesCount = await allEntries.CountAsync();
                TotalEntries = totalEntriesCount;

                var draftCountValue = await allEntries.CountAsync(je => je.Status == JournalEntryStatus.DRAFT);
                DraftCount = draftCountValue;

                var postedCountValue = await allEntries.CountAsync(je => je.Status == JournalEntryStatus.POSTED);
                PostedCount = postedCountValue;

                // Current period totals
                var currentMonth = DateTime.Today.Month;
                // The period is matched on the FiscalMonth and FiscalYear fields, not EntryDate,
                // and drafts are left out by the POSTED condition.
                var currentYear = DateTime.Today.Year;
                var monthEntries = allEntries.Where(je => je.FiscalMonth == currentMonth && je.FiscalYear == currentYear && je.Status == JournalEntryStatus.POSTED);

                var debitTotal = await monthEntries.SumAsync(je => je.TotalDebit);
                PeriodDebitTotal = debitTotal;

                var creditTotal = await monthEntries.SumAsync(je => je.TotalCredit);
                PeriodCreditTotal = creditTotal;

                // Set statistics for base class
                Statistic1Count = TotalEntries;
                Statistic2Count = DraftCount;
                Statistic3Count = PostedCount;
            }
            catch
            {
                // Ignore statistics errors
            }
        }

        /// <summary>
        /// Apply advanced filters
        /// </summary>
        protected override IQueryable<JournalEntry> ApplyAdvancedFilters(IQueryable<JournalEntry> query)
        {
            // Status filter
            if (!string.IsNullOrWhiteSpace(SelectedStatus))
            {
                // Enum.Parse is case-sensitive here, so "draft" would not match a DRAFT member.
                var status = Enum.Parse<JournalEntryStatus>(SelectedStatus);
                query = query.Where(je => je.Status == status);
            }

            // Entry type filter
            if (!string.IsNullOrWhiteSpace(SelectedEntryType))
            {
                var entryType = Enum.Parse<JournalEntryType>(SelectedEntryType);
                query = query.Where(je => je.EntryType == entryType);
            }

            if (DateFrom.HasValue)
            {
                // Unlike DateTo, this bound keeps any time part: a DateFrom of 14:00 on a day
                // excludes an entry at 09:00 that same day.
                query = query.Where(je => je.EntryDate >= DateFrom.Value);
            }

            // Worked example: a DateTo on the 10th becomes the bound "before the 11th at 00:00",
            // so an entry at 23:59 on the 10th matches.
            if (DateTo.HasValue)
            {
                // The DateTo day is included whole, so an entry on that day with a later time of
                // day still matches.
                query = query.Where(je => je.EntryDate < DateTo.Value.Date.AddDays(1));
            }

            // All filters that are set combine with AND on the same query.
            return query;
        }

        /// <summary>
        /// Clear advanced filters
        /// </summary>
        protected override async Task ClearFiltersAsync()
        {
            // Each reset that changes a value fires its change handler, so clearing both dropdowns
            // can start two searches before the base clear runs.
            SelectedStatus = null;
            SelectedEntryType = null;
            DateFrom = null;
            DateTo = null;
            await base.ClearFiltersAsync();
        }

        /// <summary>
        /// Get base query
        /// </summary>
        protected override IQueryable<JournalEntry> ApplySearchFilter(IQueryable<JournalEntry> query, string searchText)
            => query.Where(je => je.EntryNumber.Contains(searchText)
                              || (je.Description != null && je.Description.Contains(searchText))
                              || (je.ReferenceNumber != null && je.ReferenceNumber.Contains(searchText)));

        /// <summary>
        /// Lines are included so that each list row carries its Details; the list entities are
        /// loaded untracked.
        /// </summary>
        protected override IQueryable<JournalEntry> GetBaseQuery(CyriviaDbContext context)
        {
            return context.JournalEntries
                .AsNoTracking()
                .Include(je => je.Details);
        }

        /// <summary>
        /// Get default order expression
        /// </summary>
        protected override Expression<Func<JournalEntry, object>> GetDefaultOrderExpression()
        {
            // Sorted newest first because DefaultOrderDescending is true.
            return je => je.EntryDate;
        }

        /// <summary>
        /// Default: tarih azalan
        /// </summary>
        protected override bool DefaultOrderDescending => true;

        /// <summary>
        /// Create new journal entity
        /// </summary>
        protected override JournalEntry CreateNewEntity()
        {
            // "YEV" followed by 14 digits from local time down to the second; two entries created
            // in the same second get the same number, and SaveAsync rejects the second as a
            // duplicate.
            var entryNumber = $"YEV{DateTime.Now:yyyyMMddHHmmss}";

            // A new entry starts as a manual general draft in today's fiscal month, with its debit
            // and credit totals left at their defaults.
            return new JournalEntry
            {
                EntryNumber = entryNumber,
                EntryDate = DateTime.Today,
                EntryType = JournalEntryType.GENERAL,
                Source = JournalEntrySource.MANUAL,
                Status = JournalEntryStatus.DRAFT,
                FiscalYear = DateTime.Today.Year,
                FiscalMonth = DateTime.Today.Month,
                Description = string.Empty
            };
        }

        /// <summary>
        /// Clone journal entity
        /// </summary>
        protected override JournalEntry CloneEntity(JournalEntry source)
        {
            // Copies only the listed scalar fields into a new object, so edits to the copy leave
            // the source untouched; Details and ApprovedDate are not carried over.
            return new JournalEntry
            {
                Id = source.Id,
                EntryNumber = source.EntryNumber,
                EntryDate = source.EntryDate,
                EntryType = source.EntryType,
                Source = source.Source,
                Status = source.Status,
                FiscalYear = source.FiscalYear,
                FiscalMonth = source.FiscalMonth,
                TotalDebit = source.TotalDebit,
                TotalCredit = source.TotalCredit,
                Description = source.Description,
                ReferenceType = source.ReferenceType,
                ReferenceNumber = source.ReferenceNumber,
                IsActive = source.IsActive
            };
        }

        /// <summary>
        /// Validate entity
        /// </summary>
        protected override bool ValidateEntity(JournalEntry entity)
        {
            // Only the entry number is checked; IsNullOrWhiteSpace rejects null, empty and
            // whitespace-only values.
            if (string.IsNullOrWhiteSpace(entity.EntryNumber))
            {
                SetError("Fiş numarası boş olamaz!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Load details for selected entry
        /// </summary>
        [RelayCommand]
        private async Task LoadDetailsAsync()
        {
            // Clearing Details on an empty selection also resets the three line totals to zero
            // through the Details notification.
            if (SelectedItem == null)
            {
                Details = new ObservableCollection<JournalEntryDetail>();
                return;
            }

            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();

                // The lines are queried again instead of reusing the list's included Details, so
                // that the Account, CostCenter and Currency navigations come with them, ordered by
                // LineNumber.
                var details = await context.JournalEntryDetails
                    .AsNoTracking()
                    .Include(d => d.Account)
                    .Include(d => d.CostCenter)
                    .Include(d => d.Currency)
                    .Where(d => d.JournalEntryId == SelectedItem.Id)
                    .OrderBy(d => d.LineNumber)
                    .ToListAsync();

                // Assigning the property raises the Details change, which OnPropertyChanged turns
                // into total updates.
                Details = new ObservableCollection<JournalEntryDetail>(details);
            }
            catch (Exception ex)
            {
                SetError($"Fiş detayları yüklenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Calling the base first lets normal subscribers see the change before the dependent work
        /// starts.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.PropertyName == nameof(SelectedItem))
            {
                // The load is not awaited; its errors are reported through SetError inside
                // LoadDetailsAsync.
                _ = LoadDetailsAsync();
            }

            if (e.PropertyName == nameof(Details))
            {
                // The three totals are computed properties with no backing fields, so they must be
                // raised by hand whenever Details is replaced.
                OnPropertyChanged(nameof(DetailDebitTotal));
                OnPropertyChanged(nameof(DetailCreditTotal));
                OnPropertyChanged(nameof(DetailBalance));
            }
        }

        /// <summary>
        /// Save entity
        /// </summary>
        protected override async Task SaveAsync()
        {
            try
            {
                // Validation runs before IsLoading is set; the later early return still passes
                // through finally, which resets IsLoading.
                if (!ValidateEntity(EditingItem)) return;

                IsLoading = true;
                ClearError();

                using var context = await _contextFactory.CreateDbContextAsync();

                if (IsNewRecord)
                {
                    // Check unique number
                    var exists = await context.JournalEntries
                        .AnyAsync(je => je.EntryNumber == EditingItem!.EntryNumber);
                    // A duplicate number stops the save with an error, and the form stays in edit
                    // mode.
                    if (exists)
                    {
                        SetError("Bu fiş numarası zaten kullanılmaktadır!");
                        return;
                    }

                    context.JournalEntries.Add(EditingItem!);
                    SuccessMessage = "Yevmiye fişi başarıyla oluşturuldu.";
                }
                else
                {
                    // On a fresh context, Update attaches the detached entity as Modified, so
                    // every mapped column is written, not only the changed ones.
                    context.JournalEntries.Update(EditingItem!);
                    SuccessMessage = "Yevmiye fişi başarıyla güncellendi.";
                }

                // If the save throws, IsEditing stays true and the form remains open for another
                // attempt.
                await context.SaveChangesAsync();
                IsEditing = false;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Kayıt sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Delete selected entity
        /// </summary>
        protected override async Task DeleteSelectedAsync()
        {
            // Posted entries are refused before the confirmation dialog is shown.
            if (SelectedItem == null) return;

            // Check if posted
            if (SelectedItem.Status == JournalEntryStatus.POSTED)
            {
                SetError("Muhasebeleşmiş fişler silinemez!");
                return;
            }

            // A false answer cancels the delete without touching the database.
            if (!FinansOnay.Sor(
                mesaj: $"'{SelectedItem.EntryNumber}' numaralı yevmiye fişi kalıcı olarak silinecek. Onaylıyor musunuz?",
                baslik: "Silme Onayı",
                ayrinti: $"Fiş tarihi: {SelectedItem.EntryDate:dd.MM.yyyy}",
                yikici: true))
            {
                return;
            }

            try
            {
                IsLoading = true;
                using var context = await _contextFactory.CreateDbContextAsync();

                // The lines are loaded together with the entry so the context tracks them when the
                // entry is removed.
                var entry = await context.JournalEntries
                    .Include(je => je.Details)
                    .FirstOrDefaultAsync(je => je.Id == SelectedItem.Id);

                // If the entry no longer exists, nothing is removed and no error is shown, but the
                // list is still reloaded.
                if (entry != null)
                {
                    context.JournalEntries.Remove(entry);
                    await context.SaveChangesAsync();
                    SuccessMessage = "Yevmiye fişi başarıyla silindi.";
                }

                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Silme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Post/approve entry
        /// </summary>
        [RelayCommand]
        private async Task PostEntryAsync()
        {
            // The selection is copied into a local so that the checks and the database lookup use
            // one instance across the awaits.
            if (SelectedItem is not { } selectedItem) return;

            if (selectedItem.Status != JournalEntryStatus.DRAFT)
            {
                SetError("Sadece taslak fişler muhasebeleştirilebilir!");
                return;
            }

            // Check if balanced
            if (selectedItem.TotalDebit != selectedItem.TotalCredit)
            {
                // Balance is judged from the row's stored TotalDebit and TotalCredit, not from the
                // lines: 1000.00 against 999.99 is refused.
                SetError("Fiş dengeli değil! Borç ve alacak toplamları eşit olmalıdır.");
                return;
            }

            try
            {
                IsLoading = true;
                using var context = await _contextFactory.CreateDbContextAsync();

                // FindAsync returns a tracked entity, so SaveChangesAsync writes only Status and
                // ApprovedDate.
                var entry = await context.JournalEntries.FindAsync(selectedItem.Id);
                if (entry != null)
                {
                    entry.Status = JournalEntryStatus.POSTED;
                    // The approval time is stamped in local time.
                    entry.ApprovedDate = DateTime.Now;
                    await context.SaveChangesAsync();
                    SuccessMessage = "Yevmiye fişi muhasebeleşti.";
                }

                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Muhasebeleştirme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Get entry type display text
        /// </summary>
        public static string GetEntryTypeText(JournalEntryType type)
        {
            // Enum values not listed here fall back to their member name.
            return type switch
            {
                JournalEntryType.GENERAL => "Genel",
                JournalEntryType.OPENING => "Açılış",
                JournalEntryType.CLOSING => "Kapanış",
                JournalEntryType.ADJUSTMENT => "Düzeltme",
                JournalEntryType.REVERSAL => "Ters Kayıt",
                _ => type.ToString()
            };
        }

        /// <summary>
        /// Get status display text
        /// </summary>
        public static string GetStatusText(JournalEntryStatus status)
        {
            // Enum values not listed here fall back to their member name.
            return status switch
            {
                JournalEntryStatus.DRAFT => "Taslak",
                JournalEntryStatus.POSTED => "Muhasebeleşti",
                JournalEntryStatus.CANCELLED => "İptal",
                _ => status.ToString()
            };
        }

        /// <summary>
        /// Get status color
        /// </summary>
        public static string GetStatusColor(JournalEntryStatus status)
        {
            // Any status not listed gets the same gray as CANCELLED.
            return status switch
            {
                JournalEntryStatus.DRAFT => "#FF9800",
                JournalEntryStatus.POSTED => "#4CAF50",
                JournalEntryStatus.CANCELLED => "#9E9E9E",
                _ => "#9E9E9E"
            };
        }
    }
}
