/*
 * Provides a generic base view model for paged, searchable list pages over one entity type, and
 * opens a fresh EF Core context for each operation. InitializeAsync loads lookups, enables record
 * creation, then calls LoadDataAsync. LoadDataAsync builds the query from the derived class's base
 * query, search, filter and ordering hooks, counts it, fetches one page into Items and refreshes
 * the statistic cards. Editing works on a copy held in EditingItem, and a reflection snapshot
 * taken when editing starts lets HasUnsavedChanges and GetChangeDetails see what changed;
 * SaveAsync writes those changes into its audit entry. Deletes set IsActive to false, and a
 * partner filter set by CariyeGoreSuzAsync is dropped once the user types different search text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Base;

public abstract partial class ModernListPageViewModel<TEntity> : PageViewModel, ICariyeGoreSuzulebilir where TEntity : BaseEntity, new()
{
    /// <summary>
    /// Each load, save and delete asks this factory for its own context and disposes it with await
    /// using, so no tracked entities outlive a single operation.
    /// </summary>
    protected readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    protected readonly IServiceProvider _serviceProvider;

    #region Observable Properties - Data

    /// <summary>
    /// Filled in place by LoadDataAsync with one page of rows; the collection instance is cleared
    /// and refilled rather than replaced.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TEntity> _items = new();

    [ObservableProperty]
    private TEntity? _selectedItem;

    /// <summary>
    /// Holds the Id of the last non-null selection, so OnNavigatedBack can reselect the same row
    /// after the list has been reloaded.
    /// </summary>
    private int? _lastSelectedItemId;

    /// <summary>
    /// Edit buffer bound to the form: a clone for edits, a fresh entity for new records, so the row
    /// in Items is not touched until a save and reload.
    /// </summary>
    [ObservableProperty]
    private TEntity _editingItem = new();

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewRecord;

    /// <summary>
    /// NewRecordCommand's CanExecute reads this flag, so the command is re-evaluated whenever the
    /// flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewRecordCommand))]
    private bool _isLookupsLoaded;

    #endregion

    #region Observable Properties - Filtering & Search

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Replaced on every search text change; cancelling the previous source drops any search still
    /// waiting out its delay.
    /// </summary>
    private CancellationTokenSource? _searchDebounceTokenSource;

    /// <summary>
    /// Cleared together with the search text by ClearFiltersAsync.
    /// </summary>
    protected readonly Dictionary<string, object> _filters = new();

    #endregion

    #region Observable Properties - Pagination

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 50; // Default page size

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _totalPages;

    /// <summary>
    /// Text shown under the grid, derived from the current page. Example: page 3, size 50, 120 rows
    /// gives start 101 and end min(150, 120) = 120, shown as "101-120 / 120".
    /// </summary>
    public string PaginationInfo
    {
        get
        {
            if (TotalCount == 0) return "0 kayıt";
            var start = (CurrentPage - 1) * PageSize + 1;
            var end = Math.Min(CurrentPage * PageSize, TotalCount);
            return $"{start}-{end} / {TotalCount}";
        }
    }

    /// <summary>
    /// TotalPages is 0 when nothing matches, so Next stays disabled on an empty result.
    /// </summary>
    public bool CanGoNext => CurrentPage < TotalPages;

    public bool CanGoPrevious => CurrentPage > 1;

    #endregion

    #region Observable Properties - Statistics

    /// <summary>
    /// Theme resource keys for the five card backgrounds; ResolveStatColor turns them into hex
    /// strings.
    /// </summary>
    protected const string StatColorInfo = "StatCard1Background";
    protected const string StatColorSuccess = "StatCard2Background";
    protected const string StatColorWarning = "StatCard3Background";
    protected const string StatColorAccent = "StatCard4Background";
    protected const string StatColorDanger = "StatCard5Background";


    /// <summary>Tema anahtarı ("StatCard1Background") veya eski uyumlu ham hex → ekranda çizilen hex.</summary>
    protected static string ResolveStatColor(string colorKeyOrHex)
    {
        // A blank key or hex falls back to the info card's light color.
        if (string.IsNullOrWhiteSpace(colorKeyOrHex)) return LightFallbackFor(StatColorInfo);
        // Values that already start with '#' are taken as raw hex and passed through unchanged.
        if (colorKeyOrHex[0] == '#') return colorKeyOrHex;
        return Helpers.ThemeColorHelper.ResolveHex(colorKeyOrHex, LightFallbackFor(colorKeyOrHex));
    }

    /// <summary>
    /// Light-theme hex used when a key cannot be resolved; any unknown key gets the info color.
    /// </summary>
    private static string LightFallbackFor(string colorKey) => colorKey switch
    {
        StatColorSuccess => "#DCFCE7",
        StatColorWarning => "#FEF3C7",
        StatColorAccent => "#F3E8FF",
        StatColorDanger => "#FEE2E2",
        _ => "#E6F0FA",
    };

    [ObservableProperty]
    private int _statistic1Count;

    [ObservableProperty]
    private string _statistic1Title = "Toplam";

    [ObservableProperty]
    private string _statistic1Icon = "Counter";

    /// <summary>
    /// Initialized through ResolveStatColor so the card has a drawable hex before
    /// ConfigureStatistics is called.
    /// </summary>
    [ObservableProperty]
    private string _statistic1Color = ResolveStatColor(StatColorInfo);

    [ObservableProperty]
    private int _statistic2Count;

    [ObservableProperty]
    private string _statistic2Title = "Aktif";

    [ObservableProperty]
    private string _statistic2Icon = "CheckCircle";

    [ObservableProperty]
    private string _statistic2Color = ResolveStatColor(StatColorSuccess);

    [ObservableProperty]
    private int _statistic3Count;

    [ObservableProperty]
    private string _statistic3Title = "İstatistik 3";

    [ObservableProperty]
    private string _statistic3Icon = "ChartBar";

    [ObservableProperty]
    private string _statistic3Color = ResolveStatColor(StatColorWarning);

    [ObservableProperty]
    private int _statistic4Count;

    [ObservableProperty]
    private string _statistic4Title = "İstatistik 4";

    [ObservableProperty]
    private string _statistic4Icon = "ChartLine";

    [ObservableProperty]
    private string _statistic4Color = ResolveStatColor(StatColorAccent);

    #endregion

    #region Page Capabilities

    /// <summary>
    /// When false, ViewDetailsAsync returns at once.
    /// </summary>
    public virtual bool HasDetailsPage => false;

    /// <summary>
    /// When false, DuplicateAsync returns without creating a copy.
    /// </summary>
    public virtual bool SupportsDuplicate => false;

    public virtual bool HasReports => false;

    #endregion

    #region Constructor

    protected ModernListPageViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider,
        string title,
        string description,
        string icon)
        : base(title, description, icon)
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    #endregion



    #region Lifecycle Methods

    /// <summary>
    /// Called when the ViewModel's property changes
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Base notification runs first; when IsLoading changes, NewRecordCommand is re-evaluated
        // because CanCreateNewRecord reads IsLoading.
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(PageViewModel.IsLoading))
            NewRecordCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Initialize the ViewModel and load initial data
    /// </summary>
    public virtual async Task InitializeAsync()
    {
        // Lookups load before the flag is set and before rows load, so New stays disabled until
        // combo data exists.
        await LoadLookupsAsync();
        IsLookupsLoaded = true;
        await LoadDataAsync();
    }

    #endregion

    #region List Commands

    /// <summary>
    /// Load data from database
    /// </summary>
    [RelayCommand]
    protected virtual async Task LoadDataAsync()
    {
        // Any failure is reported through SetError; Items keeps its previous page because the
        // clear happens only after both queries succeed.
        try
        {
            IsLoading = true;
            ClearError();

            // A new context per load means rows in Items are detached from any context after this
            // method returns.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Search applies only to non-blank text, then the advanced filters hook runs on the
            // already narrowed query.
            var query = GetBaseQuery(context);

            // Apply search
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                query = ApplySearchFilter(query, SearchText);
            }

            // Apply additional filters
            query = ApplyAdvancedFilters(query);

            // Get total count
            TotalCount = await query.CountAsync();
            // Counting happens before Skip/Take so TotalCount covers every match. Example: 120
            // matches at 50 per page gives ceil(2.4) = 3 pages.
            TotalPages = (int)Math.Ceiling(TotalCount / (double)PageSize);

            // Apply pagination
            var pagedQuery = DefaultOrderDescending
                ? query.OrderByDescending(GetDefaultOrderExpression())
                : query.OrderBy(GetDefaultOrderExpression());

            // Ordering is applied before Skip/Take so page boundaries stay stable between loads;
            // Skip uses (CurrentPage - 1) * PageSize, for example 100 rows skipped on page 3.
            var items = await pagedQuery
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            // Update collection
            Items.Clear();
            // Items are added one at a time into the existing collection so bindings to the same
            // instance see the new rows.
            foreach (var item in items)
            {
                Items.Add(item);
            }

            // Notify UI
            OnPropertyChanged(nameof(Items));
            // PaginationInfo, CanGoNext and CanGoPrevious are computed properties with no backing
            // fields, so they are raised by hand after the counts change.
            OnPropertyChanged(nameof(PaginationInfo));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoPrevious));

            // Load statistics
            await LoadStatisticsAsync();

        }
        catch (Exception ex)
        {
            // Statistics load only on success, inside the try, so a failing LoadStatisticsAsync
            // override is also reported here.
            SetError($"Veri yüklenirken hata: {ex.Message}");
        }
        finally
        {
            // Runs on success and failure alike, so IsLoading never stays true after an error.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Search with current search text
    /// </summary>
    [RelayCommand]
    protected virtual async Task SearchAsync()
    {
        // A new search always restarts at page 1, so a narrower result is not read from a page
        // beyond its end.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    /// <summary>
    /// Clear search and filters
    /// </summary>
    [RelayCommand]
    protected virtual async Task ClearFiltersAsync()
    {
        // Setting SearchText to empty also fires OnSearchTextChanged, which starts its own
        // immediate search before this explicit reload runs.
        SearchText = string.Empty;
        _filters.Clear();
        CurrentPage = 1;
        await LoadDataAsync();
    }

    #endregion

    #region Cari kısayolları (Cari listelerinde kısayollu sayfanın açılışı)

    /// <summary>
    /// Derived lists return the partner the current selection points to, or null; the four shortcut
    /// commands are enabled only when this is non-null.
    /// </summary>
    protected virtual (int partnerId, bool isSupplier, string adi)? CariKisayolHedefi() => null;

    /// <summary>
    /// Calls CariKisayolHedefi on every read, so it must be re-raised through
    /// CariKisayollariniBildir whenever the target can change.
    /// </summary>
    public bool CariKisayoluVar => CariKisayolHedefi() != null;

    /// <summary>
    /// Suffix for shortcut captions: empty when there is no target or no name, otherwise " — " plus
    /// the trimmed name.
    /// </summary>
    public string CariKisayolEki
    {
        get
        {
            var h = CariKisayolHedefi();
            if (h == null || string.IsNullOrWhiteSpace(h.Value.adi)) return "";
            var ad = h.Value.adi.Trim();
            // Names longer than 42 characters are cut to their first 42 characters plus an
            // ellipsis; a 50-character name becomes 42 characters and "…".
            if (ad.Length > 42) ad = ad.Substring(0, 42) + "…";
            return " — " + ad;
        }
    }

    /// <summary>
    /// Re-raises both shortcut properties and every shortcut command's CanExecute; called on each
    /// selection change.
    /// </summary>
    protected void CariKisayollariniBildir()
    {
        OnPropertyChanged(nameof(CariKisayoluVar));
        OnPropertyChanged(nameof(CariKisayolEki));
        CariEkstresiniAcCommand.NotifyCanExecuteChanged();
        CariKartiniAcCommand.NotifyCanExecuteChanged();
        CariFaturalariniAcCommand.NotifyCanExecuteChanged();
        CariTahsilatlariniAcCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Resolved on each use; a null result means navigation is unavailable, and every shortcut
    /// command then reports an error.
    /// </summary>
    private MainViewModel? AnaVm() => _serviceProvider.GetService<MainViewModel>();

    // Cari ekstresinden gelindiğinde, o carinin süzülmüş görünümü. Arama metni =
    // cari adı; metin el ile değiştirilince süzgeç düşer (ham arama öncelikli).
    public int? CariKisayolFiltresi { get; private set; }
    /// <summary>
    /// The trimmed partner name used as search text when the partner filter was set; the filter
    /// survives only while the search box still holds exactly this text.
    /// </summary>
    private string? _cariKisayolEtiketi;

    /// <summary>
    /// Sets a partner filter from an external page and shows the partner name as the search text.
    /// </summary>
    public async Task CariyeGoreSuzAsync(int partnerId, string ad)
    {
        // The filter and label are set before SearchText, so the change handler sees matching text
        // and keeps the filter instead of clearing it.
        CariKisayolFiltresi = partnerId;
        _cariKisayolEtiketi = (ad ?? "").Trim();
        // Assigning SearchText also runs OnSearchTextChanged, which can queue a delayed search (3+
        // characters) or an immediate one (empty) besides the explicit SearchAsync below.
        SearchText = _cariKisayolEtiketi;
        await SearchAsync();
    }

    /// <summary>
    /// Drops the partner filter once the search text no longer equals its label.
    /// </summary>
    private void CariSuzgeciniArayaGoreTazele(string? yeniMetin)
    {
        // Kullanıcı arama kutusuna kendi metnini yazınca cari süzgeci düşsün
        // (ham arama üstteyken filtre sessizce eklenmesin).
        if (CariKisayolFiltresi == null) return;
        // Compares the trimmed new text with the label ordinally: "Acme " still matches "Acme",
        // but "acme" clears the filter.
        if (!string.Equals((yeniMetin ?? "").Trim(), _cariKisayolEtiketi ?? "", StringComparison.Ordinal))
        {
            CariKisayolFiltresi = null;
            _cariKisayolEtiketi = null;
        }
    }

    /// <summary>
    /// Enabled through CariKisayoluVar; the target is read again inside because it may have changed
    /// since CanExecute was last raised.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CariKisayoluVar))]
    private async Task CariEkstresiniAc()
    {
        var h = CariKisayolHedefi();
        if (h == null) return;

        var main = AnaVm();
        if (main == null)
        {
            SetError("Gezinme servisi bulunamadı.");
            return;
        }

        // Navigation errors are shown through SetError instead of reaching the command.
        try { await main.NavigateToCariEkstresiAsync(h.Value.partnerId, h.Value.isSupplier); }
        catch (Exception ex) { SetError($"Cari ekstresi açılamadı: {ex.Message}"); }
    }

    [RelayCommand(CanExecute = nameof(CariKisayoluVar))]
    private async Task CariKartiniAc()
    {
        var h = CariKisayolHedefi();
        if (h == null) return;

        var main = AnaVm();
        if (main == null)
        {
            SetError("Gezinme servisi bulunamadı.");
            return;
        }

        try
        {
            // The isSupplier flag picks the supplier detail page; otherwise the customer detail
            // page opens.
            if (h.Value.isSupplier)
                await main.NavigateToSupplierDetail(h.Value.partnerId);
            else
                await main.NavigateToCustomerDetail(h.Value.partnerId);
        }
        catch (Exception ex) { SetError($"Cari kartı açılamadı: {ex.Message}"); }
    }

    [RelayCommand(CanExecute = nameof(CariKisayoluVar))]
    private async Task CariFaturalariniAc()
    {
        var h = CariKisayolHedefi();
        if (h == null) return;

        var main = AnaVm();
        if (main == null)
        {
            SetError("Gezinme servisi bulunamadı.");
            return;
        }

        try { await main.NavigateToCariFaturalariAsync(h.Value.partnerId, h.Value.isSupplier); }
        catch (Exception ex) { SetError($"Faturalar açılamadı: {ex.Message}"); }
    }

    [RelayCommand(CanExecute = nameof(CariKisayoluVar))]
    private async Task CariTahsilatlariniAc()
    {
        var h = CariKisayolHedefi();
        if (h == null) return;

        var main = AnaVm();
        if (main == null)
        {
            SetError("Gezinme servisi bulunamadı.");
            return;
        }

        try { await main.NavigateToCariMakbuzlariAsync(h.Value.partnerId, h.Value.isSupplier); }
        catch (Exception ex) { SetError($"Makbuzlar açılamadı: {ex.Message}"); }
    }

    /// <summary>
    /// Restores the last selection when returning to this page with no row selected.
    /// </summary>
    public override void OnNavigatedBack()
    {
        if (_lastSelectedItemId.HasValue && SelectedItem == null)
        {
            // Queued at Loaded priority so the selection is applied after the view has finished
            // loading; it checks SelectedItem again in case a selection was made meanwhile.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() =>
                {
                    if (SelectedItem == null && Items != null)
                    {
                        // Matches by Id because a reload creates new instances; if the row is not
                        // on the current page, selection stays null.
                        SelectedItem = Items.FirstOrDefault(x => x.Id == _lastSelectedItemId);
                    }
                }));
        }
    }

    #endregion

    #region Search Validation

    partial void OnSearchTextChanged(string? value)
    {
        // The partner filter check runs before any search is scheduled, so the next query already
        // sees the filter removed.
        CariSuzgeciniArayaGoreTazele(value);

        // Debounce search text to avoid excessive queries
        _searchDebounceTokenSource?.Cancel();
        // Every change cancels the pending delayed search. Example: typing "abc" then "abcd"
        // within 400 ms runs only the "abcd" search.
        _searchDebounceTokenSource = new CancellationTokenSource();

        var token = _searchDebounceTokenSource.Token;

        // Arama kutusu boşaltılınca anında tüm liste/filtreler geri dönsün —
        // yazarken gelen 0-2 harflik kesik girdiler yine filtreleme yapmaz.
        if (string.IsNullOrEmpty(value))
        {
            // An emptied box reloads at once without waiting for the delay.
            _ = SearchAsync();
            return;
        }

        // One or two characters schedule nothing; the pending search was already cancelled above,
        // so the list keeps its last results.
        if (value.Length >= 3)
        {
            // The continuation runs on the thread pool; if the delay was cancelled, the task is
            // canceled and nothing runs.
            Task.Delay(400, token).ContinueWith(t =>
            {
                // SearchAsync is marshalled to the UI thread because it updates the bound
                // collection and properties.
                if (!t.IsCanceled)
                    System.Windows.Application.Current.Dispatcher.Invoke(() => SearchAsync());
            }, TaskScheduler.Default);
        }
    }

    #endregion

    #region CRUD Commands

    /// <summary>
    /// The command stays disabled until lookups have loaded and while a load or save is running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateNewRecord))]
    protected virtual void NewRecord()
    {
        EditingItem = CreateNewEntity();
        IsNewRecord = true;
        IsEditing = true;
        // The snapshot is taken of the blank entity, so HasUnsavedChanges reports true only after
        // the user edits a field.
        CaptureSnapshot();
        // Clearing the selection does not reset _lastSelectedItemId, because OnSelectedItemChanged
        // records only non-null values.
        SelectedItem = null;
    }

    protected virtual bool CanCreateNewRecord() => IsLookupsLoaded && !IsLoading;

    [RelayCommand]
    protected virtual void Edit(TEntity item)
    {
        if (item == null) return;

        SelectedItem = item;
        // Edits go to a clone; the row in Items keeps its values until a save and reload.
        EditingItem = CloneEntity(item);
        IsNewRecord = false;
        IsEditing = true;
        // The snapshot comes after the clone so that later comparisons measure only the user's
        // changes.
        CaptureSnapshot();
    }

    [RelayCommand]
    protected virtual void EditRecord()
    {
        // Does nothing when no row is selected.
        if (SelectedItem == null) return;
        Edit(SelectedItem);
    }

    [RelayCommand]
    protected virtual async Task SaveAsync()
    {
        // Validation failure returns before IsLoading is set; the derived ValidateEntity is
        // responsible for telling the user why.
        if (!ValidateEntity(EditingItem)) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // New records are added to this context; existing ones go through
            // DetachedUpdateHelper, which returns null when no stored row is found.
            if (IsNewRecord)
                context.Set<TEntity>().Add(EditingItem);
            else
            {
                var mevcut = await CYRIVIA.Desktop.Helpers.DetachedUpdateHelper.YukleVeKopyalaAsync(context, EditingItem);
                if (mevcut == null)
                {
                    // Returning inside try still runs the finally block, so IsLoading is reset.
                    SetError("Kayıt bulunamadı (başka oturumda silinmiş olabilir).");
                    return;
                }
            }

            // İşlem günlüğü — hangi alan ne değerdi: güncellemede eski/yeni değerler JSON
            string? eskiV = null, yeniV = null;
            // Change details come from the snapshot taken when editing started, and are only
            // computed for updates.
            if (!IsNewRecord)
            {
                var degisenler = GetChangeDetails();
                if (degisenler.Count > 0)
                {
                    // Each field name maps to its old or new value as text, serialized to two JSON
                    // objects.
                    eskiV = System.Text.Json.JsonSerializer.Serialize(degisenler.ToDictionary(d => d.FieldName, d => d.OldValue));
                    yeniV = System.Text.Json.JsonSerializer.Serialize(degisenler.ToDictionary(d => d.FieldName, d => d.NewValue));
                    // If either JSON string passes 4000 characters, both are dropped and the entry
                    // is logged without field values.
                    if (eskiV.Length > 4000 || yeniV.Length > 4000) { eskiV = null; yeniV = null; }
                }
            }
            // The audit entry is added to the same context before SaveChangesAsync, so it is saved
            // in the same call as the record; when IslemGunlugu.Aktif is null no entry is added.
            IslemGunlugu.Aktif?.Ekle(
                context,
                Helpers.DenetimYardimcisi.ModulEtiketi(typeof(TEntity)),
                IsNewRecord ? "Create" : "Update",
                typeof(TEntity).Name,
                IsNewRecord ? null : EditingItem.Id,
                $"{(IsNewRecord ? "Oluşturuldu" : "Güncellendi")}: {Helpers.DenetimYardimcisi.KayitEtiketi(EditingItem)}",
                null, eskiV, yeniV, "INFO");

            await context.SaveChangesAsync();

            // Editing ends only after a successful save; on failure the form stays open with the
            // user's input.
            IsEditing = false;
            // IsNewRecord is still set from the edit, so it decides between the create and update
            // messages.
            SetSuccess(IsNewRecord ? "Kayıt başarıyla oluşturuldu." : "Kayıt başarıyla güncellendi.");
            // Reloading replaces the rows in Items, so the grid shows the stored values.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // Derived classes can override KayitHataMesaji to turn specific exceptions into
            // friendlier text.
            SetError(KayitHataMesaji(ex));
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected virtual string KayitHataMesaji(Exception ex) => $"Kayıt sırasında hata: {ex.Message}";

    [RelayCommand]
    protected virtual void CancelEdit()
    {
        IsEditing = false;
        // A blank instance replaces the edit buffer, so the form no longer shows the abandoned
        // values.
        EditingItem = new TEntity();
        ClearError();
    }

    [RelayCommand]
    protected virtual async Task DeleteAsync(TEntity item)
    {
        if (item == null) return;

        // Selecting the row first lets the shared delete path work from SelectedItem.
        SelectedItem = item;
        await DeleteSelectedAsync();
    }

    [RelayCommand]
    protected virtual async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null) return;

        // The user must confirm; any answer other than Yes leaves the record untouched.
        var result = MessageBox.Show(
            "Bu kaydı silmek istediğinizden emin misiniz?",
            "Silme Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is loaded again by Id in a fresh context, since the selected instance is not
            // tracked by it.
            var entity = await context.Set<TEntity>().FindAsync(SelectedItem.Id);

            // A row that no longer exists is skipped without saving, but the list is still
            // reloaded.
            if (entity != null)
            {
                // Silmeler yumuşak silme ilkesiyle: IsActive=false kaydı pasife çeker,
                // kayıt sorgulanabilir kalır.
                if (entity is BaseEntity be)
                {
                    // Soft delete: the row is kept with IsActive set to false and logged at INFO
                    // level.
                    be.IsActive = false;
                    context.Set<TEntity>().Update(entity);
                    context.Denetle(Helpers.DenetimYardimcisi.ModulEtiketi(typeof(TEntity)), "Delete", typeof(TEntity).Name, entity.Id, $"Pasife çekildi: {Helpers.DenetimYardimcisi.KayitEtiketi(be)}", onem: "INFO");
                }
                else
                {
                    context.Set<TEntity>().Remove(entity);
                    context.Denetle(Helpers.DenetimYardimcisi.ModulEtiketi(typeof(TEntity)), "HardDelete", typeof(TEntity).Name, entity.Id, $"Kalıcı silindi: {Helpers.DenetimYardimcisi.KayitEtiketi(entity)}", onem: "CRITICAL");
                }
                // The record change and the audit entry from Denetle are saved in one call.
                await context.SaveChangesAsync();
            }

            // Reloads the current page; it is not moved back if this page becomes empty.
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

    [RelayCommand]
    protected virtual async Task DuplicateAsync(TEntity item)
    {
        if (item == null || !SupportsDuplicate) return;

        var duplicate = CloneEntity(item);
        // Id is reset to 0 so the copy is stored as a new row rather than overwriting its source.
        duplicate.Id = 0; // Reset ID for new record
        EditingItem = duplicate;
        IsNewRecord = true;
        IsEditing = true;
        // The snapshot is of the duplicate itself, so no unsaved changes are reported until the
        // user edits it.
        CaptureSnapshot();
    }

    #endregion

    #region Pagination Commands

    [RelayCommand]
    protected virtual async Task NextPageAsync()
    {
        // The guard keeps CurrentPage within 1..TotalPages when the command is invoked while its
        // button should be disabled.
        if (CanGoNext)
        {
            CurrentPage++;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    protected virtual async Task PreviousPageAsync()
    {
        if (CanGoPrevious)
        {
            CurrentPage--;
            await LoadDataAsync();
        }
    }

    #endregion

    #region Additional Actions

    [RelayCommand]
    protected virtual async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    protected virtual async Task ViewDetailsAsync(TEntity? item)
    {
        // Returns at once for a null item or when HasDetailsPage is false.
        if (item == null || !HasDetailsPage) return;

        await Task.CompletedTask;
    }

    [RelayCommand]
    protected virtual async Task ExportExcelAsync()
    {
        MessageBox.Show("Excel aktarımı yakın zamanda eklenecek.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
        await Task.CompletedTask;
    }

    [RelayCommand]
    protected virtual async Task ExportPdfAsync()
    {
        MessageBox.Show("PDF aktarımı yakın zamanda eklenecek.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Forwards to ExportExcelAsync, so overriding the Excel export also changes this command.
    /// </summary>
    [RelayCommand]
    protected virtual async Task ExportAsync()
    {
        await ExportExcelAsync();
    }

    #endregion

    #region Abstract/Virtual Methods - Must be implemented by derived classes

    /// <summary>
    /// Get the base query for loading data
    /// </summary>
    protected abstract IQueryable<TEntity> GetBaseQuery(CyriviaDbContext context);

    /// <summary>
    /// Apply search filter to query
    /// </summary>
    protected abstract IQueryable<TEntity> ApplySearchFilter(IQueryable<TEntity> query, string searchText);

    /// <summary>
    /// Apply advanced filters (override to add custom filtering logic)
    /// </summary>
    protected virtual IQueryable<TEntity> ApplyAdvancedFilters(IQueryable<TEntity> query) => query;

    /// <summary>
    /// Get the default ordering expression for loading data
    /// </summary>
    protected abstract Expression<Func<TEntity, object>> GetDefaultOrderExpression();

    /// <summary>
    /// Should the default ordering be descending?
    /// </summary>
    protected virtual bool DefaultOrderDescending => false;

    /// <summary>
    /// Create a new entity instance with default values
    /// </summary>
    protected abstract TEntity CreateNewEntity();

    /// <summary>
    /// Clone an entity for editing or duplication
    /// </summary>
    protected abstract TEntity CloneEntity(TEntity source);

    /// <summary>
    /// Validate entity before save
    /// </summary>
    protected abstract bool ValidateEntity(TEntity entity);

    /// <summary>
    /// Called when SelectedItem changes.
    /// Remembers the selected record and refreshes the partner shortcuts.
    /// </summary>
    partial void OnSelectedItemChanged(TEntity? value)
    {
        // A null selection keeps the previous Id, so OnNavigatedBack can still restore it.
        if (value != null)
        {
            _lastSelectedItemId = value.Id;
        }
        // Shortcut availability depends on the selected row, so it is re-raised on every selection
        // change, null included.
        CariKisayollariniBildir();
    }

    /// <summary>
    /// Load lookup data (combo boxes, etc.)
    /// </summary>
    protected virtual Task LoadLookupsAsync() => Task.CompletedTask;

    /// <summary>
    /// Load statistics for dashboard cards
    /// </summary>
    protected virtual Task LoadStatisticsAsync()
    {
        // Default: Show total count in first stat
        Statistic1Count = TotalCount;
        // The default shows only the filtered total on card 1; overrides fill the other cards.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Configure statistics cards
    /// </summary>
    protected virtual void ConfigureStatistics(
        string stat1Title, string stat1Icon, string stat1Color,
        string stat2Title, string stat2Icon, string stat2Color,
        string stat3Title, string stat3Icon, string stat3Color,
        string stat4Title, string stat4Icon, string stat4Color)
    {
        // Colors go through ResolveStatColor, so callers may pass either a StatColor key or a raw
        // hex value.
        Statistic1Title = stat1Title;
        Statistic1Icon = stat1Icon;
        Statistic1Color = ResolveStatColor(stat1Color);

        Statistic2Title = stat2Title;
        Statistic2Icon = stat2Icon;
        Statistic2Color = ResolveStatColor(stat2Color);

        Statistic3Title = stat3Title;
        Statistic3Icon = stat3Icon;
        Statistic3Color = ResolveStatColor(stat3Color);

        Statistic4Title = stat4Title;
        Statistic4Icon = stat4Icon;
        Statistic4Color = ResolveStatColor(stat4Color);
    }

    #endregion

    #region Dirty Tracking

    // Snapshot of the editing item's property values taken at CaptureSnapshot().
    // Used to compare the current values against what was loaded, so unsaved
    // changes can be detected.
    private Dictionary<string, object?>? _originalSnapshot;

    /// <summary>
    /// Returns true if the editing item has modifications since the last
    /// snapshot (i.e., since load or since last CaptureSnapshot call).
    /// </summary>
    public bool HasUnsavedChanges()
    {
        // Without a snapshot there is nothing to compare, so the answer is false.
        if (_originalSnapshot == null || EditingItem == null) return false;

        // Only readable, writable properties whose getters are not virtual are compared; this
        // filter matches the one in CaptureSnapshot and GetChangeDetails.
        var props = typeof(TEntity).GetProperties()
            .Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

        foreach (var prop in props)
        {
            try
            {
                var current = prop.GetValue(EditingItem);
                // A property missing from the snapshot compares against null.
                _originalSnapshot.TryGetValue(prop.Name, out var original);

                // object.Equals compares boxed values by value, so an int 5 equals a stored 5;
                // reference types compare through their own Equals.
                if (!Equals(current, original))
                    return true;
            }
            catch
            {
                // Skip properties that can't be compared
            }
        }

        // Properties that threw while being read were skipped, so they never count as changed.
        return false;
    }

    /// <summary>
    /// Snapshot current property values of the editing item for future dirty comparison.
    /// Call this when loading an entity or selecting a row.
    /// </summary>
    protected void CaptureSnapshot()
    {
        // A null EditingItem clears the snapshot, which makes the dirty checks return false and
        // the change list empty.
        if (EditingItem == null)
        {
            _originalSnapshot = null;
            return;
        }

        _originalSnapshot = new Dictionary<string, object?>();
        // Uses the same property filter as the comparisons, so every compared property has a
        // snapshot entry.
        var props = typeof(TEntity).GetProperties()
            .Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

        foreach (var prop in props)
        {
            try
            {
                _originalSnapshot[prop.Name] = prop.GetValue(EditingItem);
            }
            catch
            {
                // A getter that throws is stored as null, so it compares against null later.
                _originalSnapshot[prop.Name] = null;
            }
        }
    }

    /// <summary>
    /// Get details of changed fields
    /// </summary>
    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();

        // Returns an empty list when no snapshot exists; SaveAsync then logs without old and new
        // values.
        if (_originalSnapshot == null || EditingItem == null) return changes;

        var props = typeof(TEntity).GetProperties()
            .Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

        foreach (var prop in props)
        {
            try
            {
                var current = prop.GetValue(EditingItem);
                // Uses the same comparison as HasUnsavedChanges, so this list is non-empty exactly
                // when that method returns true.
                _originalSnapshot.TryGetValue(prop.Name, out var original);

                if (!Equals(current, original))
                {
                    // Null values are written as "(Bos)" so the audit text never holds an empty
                    // value; others use ToString.
                    changes.Add(new ChangeDetail(prop.Name, original?.ToString() ?? "(Bos)", current?.ToString() ?? "(Bos)"));
                }
            }
            catch
            {
                // Skip properties that can't be compared
            }
        }

        return changes;
    }

    #endregion
}
