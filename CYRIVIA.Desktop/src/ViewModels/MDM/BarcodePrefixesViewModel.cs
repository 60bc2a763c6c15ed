/*
 * Drives a page for listing, filtering and editing GS1 barcode prefixes. LoadDataAsync reads all
 * prefixes from the generator service and merges in slot usage from the allocation service,
 * matched by full prefix. It computes the summary counters over the whole set, then applies the
 * status filter and the search text before replacing Items. NewRecord, EditRecordAsync and
 * DuplicateRecordAsync each set EditingEntity and the IsNewRecord/IsEditing flags and then call
 * CaptureSnapshot, so the change-tracking methods compare against the state at the start of the
 * edit. SaveAsync creates or updates depending on IsNewRecord and then reloads the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.MDM
{
    /// <summary>
    /// GS1 Barkod Prefix Yonetimi ViewModel.
    /// </summary>
    public partial class BarcodePrefixesViewModel : PageViewModel
    {
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly IBarcodeGeneratorService _barcodeService;
        private readonly IBarcodeAllocationService _allocator;

        public BarcodePrefixesViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IBarcodeGeneratorService barcodeService,
            IBarcodeAllocationService allocator)
            : base("GS1 Prefix Yonetimi", "Barkod prefix tanimlari ve marka eslestirmeleri", "Barcode")
        {
            _contextFactory = contextFactory;
            _barcodeService = barcodeService;
            _allocator = allocator;
        }

        public override string RequiredPermissionCode => "MDM.GS1.MANAGE";

        [ObservableProperty]
        private ObservableCollection<BarcodePrefixListItem> _items = new();

        [ObservableProperty]
        private BarcodePrefixListItem? _selectedItem;

        [ObservableProperty]
        private BarcodePrefix _editingEntity = new();

        [ObservableProperty]
        private bool _isEditing;

        [ObservableProperty]
        private bool _isNewRecord;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private int _totalCount;

        [ObservableProperty]
        private int _activeCount;

        [ObservableProperty]
        private int _assignedBrandCount;

        [ObservableProperty]
        private int _unassignedPrefixCount;

        /// <summary>
        /// LoadDataAsync matches "Aktif", "Pasif" and "Atanmamış". Any other value, including this
        /// default, shows every prefix.
        /// </summary>
        [ObservableProperty]
        private string _activeFilter = "Tümü";


        // Change tracking
        private Dictionary<string, object?>? _originalSnapshot;

        /// <summary>
        /// Records the current value of each readable, writable BarcodePrefix property whose getter
        /// is not virtual, so virtual properties are skipped. A getter that throws is stored as
        /// null. It must run after EditingEntity is replaced, because it reads whichever instance
        /// is current.
        /// </summary>
        protected void CaptureSnapshot()
        {
            if (EditingEntity is null) { _originalSnapshot = null; return; }
            _originalSnapshot = new Dictionary<string, object?>();
            // This property filter must stay identical in HasUnsavedChanges and GetChangeDetails.
            // Otherwise a property would be compared against a missing key, which reads back as
            // null.
            foreach (var prop in typeof(BarcodePrefix).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual))
            {
                try { _originalSnapshot[prop.Name] = prop.GetValue(EditingEntity); }
                catch { _originalSnapshot[prop.Name] = null; }
            }
        }

        /// <summary>
        /// Returns false when no snapshot exists. Values are compared with object.Equals, so boxed
        /// value types and strings compare by value. A getter that throws is ignored and counts as
        /// unchanged.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            if (_originalSnapshot == null || EditingEntity is null) return false;
            foreach (var prop in typeof(BarcodePrefix).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual))
            {
                try
                {
                    var current = prop.GetValue(EditingEntity);
                    // A missing key leaves original null, so any non-null current value counts as
                    // a change.
                    _originalSnapshot.TryGetValue(prop.Name, out var original);
                    if (!Equals(current, original)) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Uses the same comparison as HasUnsavedChanges but reports each difference as name, old
        /// text and new text, with null shown as "(Bos)". For example, a Description changed from
        /// null to "Ana" gives ("Description", "(Bos)", "Ana").
        /// </summary>
        public List<ChangeDetail> GetChangeDetails()
        {
            var changes = new List<ChangeDetail>();
            if (_originalSnapshot == null || EditingEntity is null) return changes;
            foreach (var prop in typeof(BarcodePrefix).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual))
            {
                try
                {
                    var current = prop.GetValue(EditingEntity);
                    _originalSnapshot.TryGetValue(prop.Name, out var original);
                    if (!Equals(current, original))
                        changes.Add(new ChangeDetail(prop.Name, original?.ToString() ?? "(Bos)", current?.ToString() ?? "(Bos)"));
                }
                catch { }
            }
            return changes;
        }

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                var prefixes = (await _barcodeService.GetAllPrefixesAsync())
                    .Select(p => new BarcodePrefixListItem(p))
                    .ToList();

                // ToDictionary throws on a duplicate TamOnek. That exception lands in the catch
                // below, so Items is not replaced. Matching is ordinal, meaning exact and
                // case-sensitive.
                var capacity = (await _allocator.CapacityAsync())
                    .ToDictionary(k => k.TamOnek, StringComparer.Ordinal);

                foreach (var item in prefixes)
                {
                    // Prefixes with no capacity row keep the default slot values of their list
                    // item.
                    if (capacity.TryGetValue(item.FullPrefix, out var row))
                    {
                        item.KullanilanSlot = row.KullanilanSlot;
                        item.ToplamSlot = row.ToplamSlot;
                    }
                }

                // The counters are taken before filtering, so they describe all prefixes whatever
                // the filter or search. For example, BrandCounts of 2, 0 and 1 give
                // AssignedBrandCount 3 and UnassignedPrefixCount 1.
                TotalCount = prefixes.Count;
                ActiveCount = prefixes.Count(i => i.IsActive);
                AssignedBrandCount = prefixes.Sum(i => i.BrandCount);
                UnassignedPrefixCount = prefixes.Count(i => i.BrandCount == 0);

                IEnumerable<BarcodePrefixListItem> filtered = ActiveFilter switch
                {
                    "Aktif" => prefixes.Where(i => i.IsActive),
                    "Pasif" => prefixes.Where(i => !i.IsActive),
                    "Atanmamış" => prefixes.Where(i => i.BrandCount == 0),
                    _ => prefixes
                };

                // The trimmed search text is matched case-insensitively as a substring of four
                // fields, and a match on any of them keeps the item. It narrows the status filter
                // rather than replacing it: "Pasif" plus "869" keeps only inactive prefixes that
                // contain 869.
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    var ara = SearchText.Trim();
                    filtered = filtered.Where(i =>
                        i.PrefixCode.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                        i.Description.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                        i.FullPrefix.Contains(ara, StringComparison.OrdinalIgnoreCase) ||
                        i.AssignedBrands.Contains(ara, StringComparison.OrdinalIgnoreCase));
                }

                // Assigning a new collection raises one Items change instead of one notification
                // per element.
                Items = new ObservableCollection<BarcodePrefixListItem>(filtered);
                IsDataInitialized = true;
            }
            catch (Exception ex)
            {
                // If the failure comes after the counters are set, they keep their new values
                // while Items keeps the old list.
                SetError($"Prefix verileri yuklenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        #region Page-specific commands
        [RelayCommand] private Task Search() => LoadDataAsync();
        /// <summary>
        /// Both criteria are reset before the reload so that it shows every prefix.
        /// </summary>
        [RelayCommand] private Task ClearFilters() { SearchText = string.Empty; ActiveFilter = "Tümü"; return LoadDataAsync(); }
        [RelayCommand] private Task Refresh() => LoadDataAsync();
        /// <summary>
        /// A null or blank argument falls back to "Tümü", which shows all prefixes.
        /// </summary>
        [RelayCommand] private Task SetFilter(string? filtre) { ActiveFilter = string.IsNullOrWhiteSpace(filtre) ? "Tümü" : filtre; return LoadDataAsync(); }
        #endregion

        #region CRUD Commands
        [RelayCommand]
        private void NewRecord()
        {
            // New records start with country code "869" and active. The snapshot is taken after
            // these defaults, so they do not count as unsaved changes.
            EditingEntity = new BarcodePrefix
            {
                CountryCode = "869",
                IsActive = true
            };
            IsNewRecord = true;
            IsEditing = true;
            CaptureSnapshot();
        }

        [RelayCommand]
        private async Task EditRecordAsync(BarcodePrefixListItem? item)
        {
            // An explicit argument takes precedence over SelectedItem. With both null the command
            // does nothing.
            var target = item ?? SelectedItem;
            if (target == null) return;

            // The entity is fetched again by Id, so the form edits the stored record rather than
            // the list item's copy.
            var entity = await _barcodeService.GetPrefixByIdAsync(target.Id);
            if (entity == null) { SetError("Prefix bulunamadi!"); return; }

            EditingEntity = entity;
            IsNewRecord = false;
            IsEditing = true;
            CaptureSnapshot();
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            try
            {
                // PrefixCode is checked before Description, and only the first failure is
                // reported. IsEditing stays true so the user can correct the form.
                if (string.IsNullOrWhiteSpace(EditingEntity.PrefixCode))
                { SetError("Prefix kodu girilmelidir!"); return; }
                if (string.IsNullOrWhiteSpace(EditingEntity.Description))
                { SetError("Aciklama girilmelidir!"); return; }

                if (IsNewRecord)
                {
                    await _barcodeService.CreatePrefixAsync(EditingEntity);
                    SuccessMessage = "Prefix olusturuldu!";
                }
                else
                {
                    await _barcodeService.UpdatePrefixAsync(EditingEntity);
                    SuccessMessage = "Prefix guncellendi!";
                }

                // Edit mode is left only after the service call succeeds. If it throws, the catch
                // reports the error and the form stays open.
                IsEditing = false;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Kayit sirasinda hata: {ex.Message}");
            }
        }

        [RelayCommand]
        private void CancelEdit()
        {
            IsEditing = false;
            // A blank instance replaces the edited one, so the form no longer holds the discarded
            // values.
            EditingEntity = new BarcodePrefix();
        }

        [RelayCommand]
        private async Task DeleteRecordAsync(BarcodePrefixListItem? item)
        {
            var target = item ?? SelectedItem;
            if (target == null) return;

            // The modal dialog blocks until answered. Any answer other than Yes aborts the delete.
            var result = System.Windows.MessageBox.Show(
                $"'{target.PrefixCode} - {target.Description}' prefix'ini silmek istediginizden emin misiniz?",
                "Silme Onayi",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                await _barcodeService.DeletePrefixAsync(target.Id);
                SuccessMessage = "Prefix silindi!";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Silme sirasinda hata: {ex.Message}");
            }
        }

        // Duplicate support for PageViewModel toolbar
        [RelayCommand]
        private async Task DuplicateRecordAsync()
        {
            // Unlike edit and delete, duplicating takes no argument and works only from
            // SelectedItem.
            if (SelectedItem == null) return;
            var entity = await _barcodeService.GetPrefixByIdAsync(SelectedItem.Id);
            if (entity == null) { SetError("Prefix bulunamadi!"); return; }

            // Only these five fields are copied, so the copy has no Id of its own. The code gets a
            // "_KOPYA" suffix, so "123" becomes "123_KOPYA". Because IsNewRecord is set, SaveAsync
            // sends it to CreatePrefixAsync.
            EditingEntity = new BarcodePrefix
            {
                PrefixCode = entity.PrefixCode + "_KOPYA",
                Description = entity.Description + " (Kopya)",
                CountryCode = entity.CountryCode,
                Notes = entity.Notes,
                IsActive = entity.IsActive
            };
            IsNewRecord = true;
            IsEditing = true;
            CaptureSnapshot();
        }

        [RelayCommand] private Task Duplicate() => DuplicateRecordAsync();
        [RelayCommand] private Task DeleteSelected() => DeleteRecordAsync(null);

        [RelayCommand]
        private void ExportExcel()
        {
            if (Items.Count == 0) { SetError("Dışa aktarılacak kayıt yok."); return; }
            try
            {
                // The file goes to My Documents, stamped to the minute, so two exports in the same
                // minute write to the same path.
                var path = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    $"GS1_Prefixler_{DateTime.Now:yyyyMMdd_HHmm}.csv");
                var sb = new System.Text.StringBuilder();
                // The export holds the currently filtered Items, with semicolons between fields,
                // and only AssignedBrands is wrapped in quotes.
                sb.AppendLine("Prefix;Tam Prefix;Aciklama;Ulke;Marka Sayisi;Markalar;Durum");
                foreach (var item in Items)
                    sb.AppendLine($"{item.PrefixCode};{item.FullPrefix};{item.Description};{item.CountryCode};{item.BrandCount};\"{item.AssignedBrands}\";{item.StatusText}");
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
                SetSuccess($"Dışa aktarıldı: {path}");
            }
            catch (Exception ex) { SetError($"Dışa aktarım hatası: {ex.Message}"); }
        }

        /// <summary>
        /// Capability flags for the page: duplicate is supported, while a detail page and reports
        /// are not.
        /// </summary>
        public bool HasDetailsPage => false;
        public bool SupportsDuplicate => true;
        public bool HasReports => false;

        #endregion
    }
}
