/*
 * Drives a page that turns a customer's order spreadsheet into confirmed sales orders in three
 * stages: load the customer and warehouse lists, parse a chosen file into a store-by-product
 * preview, then commit the selected stores. The parse, branch learning, product mapping, totals
 * recalculation and commit all go through the bulk import service, while this class holds the
 * preview and mirrors it into row and column view models for the grid. Every edit follows the same
 * sequence: change the preview model, call RecalculateTotals, refresh the affected row or column
 * view models, then RefreshSummary. Commit runs a chain of guards first (pallet product, pallet
 * conversions, customer product assignments, duplicate batch, final confirmation), and any one of
 * them can stop it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using MdmWarehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// EXCEL'DEN TOPLU SİPARİŞ (ihtiyaç planı).
/// AKIŞ: müşteri + Excel dosyası → ÖNİZLEME (mağaza × ürün ızgarası,
/// ürün/şube eşleme + öğrenme) → ONAYLI siparişler → SİPARİŞLER sayfası.
///
/// İLKE: panel toplamları UZLAŞTIRILMIŞ hücrelerden türer
/// (IBulkOrderImportService.RecalculateTotals). Tüm hücreler gözden
/// geçirilebilir DataGrid'dedir.
/// </summary>
public partial class BulkOrderImportViewModel : PageViewModel
{
    /// <summary>
    /// Each load and the product picker open their own short-lived context from this factory; the
    /// view model never keeps a context open.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IBulkOrderImportService _bulkService;
    private readonly IAuthService _authService;
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Optional. When it is null, missing pallet conversions cannot be asked for, and commit stops
    /// with an error listing the products.
    /// </summary>
    private readonly IDialogService? _dialogService;

    public BulkOrderImportViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IBulkOrderImportService bulkService,
        IAuthService authService,
        MainViewModel mainViewModel,
        IDialogService? dialogService = null)
        : base("Excel'den Toplu Sipariş", "Zincir müşteri sipariş dosyasını içe aktarın (Örnek Zincir vb.)", "FileExcelOutline")
    {
        _contextFactory = contextFactory;
        _bulkService = bulkService;
        _authService = authService;
        _mainViewModel = mainViewModel;
        _dialogService = dialogService;
    }

    // --- Üst panel alanları ---
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = new();
    /// <summary>
    /// Parsing needs both a customer and a file, so a change to either re-evaluates ParseCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ParseCommand))]
    private BusinessPartner? _selectedCustomer;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ParseCommand))]
    private string? _filePath;

    /// <summary>
    /// FileDisplayName is computed from FilePath, so it has to be announced by hand whenever the
    /// path changes.
    /// </summary>
    partial void OnFilePathChanged(string? value)
    {
        OnPropertyChanged(nameof(FileDisplayName));
    }

    /// <summary>
    /// Shows only the file name, for example "orders.xlsx" for a full path ending in that name, or
    /// a placeholder when no file is chosen.
    /// </summary>
    public string FileDisplayName => string.IsNullOrEmpty(FilePath) ? "Dosya seçilmedi" : Path.GetFileName(FilePath);

    /// <summary>
    /// Filled with active, non-deleted warehouses only; leaving the selection empty sends a null
    /// warehouse id to the commit.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MdmWarehouse> _warehouses = new();

    [ObservableProperty]
    private MdmWarehouse? _selectedWarehouse;

    [ObservableProperty]
    private DateTime _orderDate = DateTime.Today;

    [ObservableProperty]
    private DateTime _requestedDeliveryDate = DateTime.Today.AddDays(1);

    [ObservableProperty]
    private string? _customerReference;

    // --- Önizleme ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    [NotifyCanExecuteChangedFor(nameof(CommitCommand))]
    private BulkOrderImportPreview? _preview;

    /// <summary>
    /// Becomes true as soon as a parse succeeds, and false again when a later parse fails and
    /// clears the preview.
    /// </summary>
    public bool HasPreview => Preview != null;

    [ObservableProperty]
    private ObservableCollection<BulkImportProductColumnVM> _productColumns = new();

    [ObservableProperty]
    private ObservableCollection<BulkImportStoreRowVM> _storeRows = new();

    [ObservableProperty]
    private ObservableCollection<BulkImportBranchInfo> _branches = new();

    /// <summary>
    /// Taken from the preview's duplicate batch text; when it is non-null, commit asks for an
    /// explicit confirmation and then forces the duplicate.
    /// </summary>
    [ObservableProperty]
    private string? _duplicateInfo;

    [ObservableProperty]
    private ObservableCollection<string> _warnings = new();

    [ObservableProperty]
    private string _templateInfo = "";

    // --- Panel toplamları (UZLAŞTIRILMIŞ — seçili mağazalar) ---
    [ObservableProperty] private int _summaryStoreCount;
    /// <summary>
    /// All summary values below are computed by RefreshSummary from the selected rows only, using
    /// the reconciled row totals.
    /// </summary>
    [ObservableProperty] private int _summaryMatchedStores;
    [ObservableProperty] private decimal _summaryCases;
    [ObservableProperty] private decimal _summaryUnits;
    [ObservableProperty] private decimal _summaryPallets;
    [ObservableProperty] private int _summaryPalletLines;
    [ObservableProperty] private decimal _summaryNet;
    [ObservableProperty] private decimal _summaryTax;
    [ObservableProperty] private decimal _summaryTotal;

    // --- Palet satırı ---
    [ObservableProperty]
    private bool _addPalletLine = true;

    /// <summary>
    /// Before any preview exists, only the flag changes; ParseAsync copies it into the next
    /// preview. After that, the toggle is pushed into the preview and every total is recomputed,
    /// because the pallet line affects row amounts.
    /// </summary>
    partial void OnAddPalletLineChanged(bool value)
    {
        if (Preview == null) return;
        Preview.AddPalletLine = value;
        _bulkService.RecalculateTotals(Preview);
        foreach (var s in StoreRows) s.RefreshAll();
        RefreshSummary();
    }

    [ObservableProperty]
    private ObservableCollection<BulkImportPalletProductInfo> _palletProducts = new();

    /// <summary>
    /// ParseAsync writes this backing field directly so that restoring the preview's pallet product
    /// does not run the setter's apply logic.
    /// </summary>
    private BulkImportPalletProductInfo? _selectedPalletProduct;
    public BulkImportPalletProductInfo? SelectedPalletProduct
    {
        get => _selectedPalletProduct;
        set
        {
            // SetProperty returns false when the value is unchanged, so selecting the same item
            // again does nothing.
            if (!SetProperty(ref _selectedPalletProduct, value)) return;
            // The product is applied only when it differs from the one the preview already
            // carries, which skips redundant service calls.
            if (value != null && Preview != null && value.Id != Preview.PalletProductId)
                _ = ApplyPalletProductGuardedAsync(value.Id);
        }
    }

    /// <summary>
    /// Runs fire-and-forget from the property setter, so every exception must be caught here and
    /// shown as an error; otherwise it would go unobserved.
    /// </summary>
    private async Task ApplyPalletProductGuardedAsync(int productId)
    {
        if (Preview == null) return;
        try
        {
            await _bulkService.ApplyPalletProductAsync(Preview, productId);
            _bulkService.RecalculateTotals(Preview);
            foreach (var s in StoreRows) s.RefreshAll();
            RefreshSummary();
        }
        catch (Exception ex)
        {
            SetError("Palet ürünü uygulanamadı: " + ex.Message);
        }
    }

    // --- Yazım + sonuç ---
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CommitCommand))]
    [NotifyCanExecuteChangedFor(nameof(ParseCommand))]
    [NotifyCanExecuteChangedFor(nameof(BrowseFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
    private bool _isCommitting;

    /// <summary>
    /// A blocked result is set back to null in CommitAsync, so HasCommitted stays false and the
    /// Commit command becomes available again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCommitted))]
    [NotifyCanExecuteChangedFor(nameof(CommitCommand))]
    private BulkOrderCommitResult? _commitResult;

    /// <summary>
    /// True only for a commit that actually ran, even if some stores failed.
    /// </summary>
    public bool HasCommitted => CommitResult != null && !CommitResult.IsBlocked;

    /// <summary>
    /// Updated through the Progress callback while the service writes orders.
    /// </summary>
    [ObservableProperty] private int _commitProgress;
    [ObservableProperty] private int _commitTotal;
    [ObservableProperty] private string _commitCurrent = "";

    // ===================== YÜKLEME =====================

    public async Task InitializeAsync()
    {
        // Only top-level partners of type Customer or Both are listed (ParentCustomerId is null);
        // branches come later, per customer, from the service during parsing.
        try
        {
            IsLoading = true;
            // The context is disposed when the method exits; entities are loaded without tracking,
            // so they are used only for display and ids.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Ana müşteriler: müşteri/her ikisi, şube değil (alt müşteri hiyerarşisi)
            var customers = await context.Set<BusinessPartner>()
                .AsNoTracking()
                .Where(p => !p.IsDeleted && p.IsActive &&
                            (p.PartnerType == BusinessPartnerType.Customer ||
                             p.PartnerType == BusinessPartnerType.Both) &&
                            p.ParentCustomerId == null)
                .OrderBy(p => p.CompanyName)
                .ToListAsync();
            Customers = new ObservableCollection<BusinessPartner>(customers);

            var warehouses = await context.Set<MdmWarehouse>()
                .AsNoTracking()
                .Where(w => !w.IsDeleted && w.IsActive)
                .OrderBy(w => w.WarehouseName)
                .ToListAsync();
            Warehouses = new ObservableCollection<MdmWarehouse>(warehouses);
        }
        catch (Exception ex)
        {
            SetError("Sayfa yüklenemedi: " + ex.Message);
        }
        finally
        {
            // Runs on both success and failure, so the loading indicator never stays on.
            IsLoading = false;
        }
    }

    // ===================== AKIŞ: DOSYA → ÖNİZLEME =====================

    private bool CanBrowse() => !IsCommitting;

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private async Task BrowseFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Sipariş Excel dosyası seçin",
            Filter = "Excel Dosyaları (*.xlsx)|*.xlsx|Tüm Dosyalar (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool; both false and null mean the user cancelled, and the
        // current file stays as it was.
        if (dialog.ShowDialog() != true) return;
        FilePath = dialog.FileName;
        // If a customer is already chosen, picking a file parses it right away.
        if (SelectedCustomer != null && CanParse())
            await ParseAsync();
    }

    private bool CanParse() => SelectedCustomer != null && !string.IsNullOrEmpty(FilePath) && !IsCommitting;

    [RelayCommand(CanExecute = nameof(CanParse))]
    private async Task ParseAsync()
    {
        // Repeats the CanExecute conditions, because the method is also called directly from
        // BrowseFileAsync.
        if (SelectedCustomer == null || string.IsNullOrEmpty(FilePath) || IsCommitting) return;
        try
        {
            ClearError();
            IsLoading = true;
            // Clears the previous commit result and messages, so a new file starts from a clean
            // state and Commit can be enabled again.
            CommitResult = null;
            CommitProgress = 0;
            DuplicateInfo = null;
            TemplateInfo = "";
            Warnings = new ObservableCollection<string>();

            var preview = await _bulkService.ParseAsync(
                SelectedCustomer.Id, FilePath);

            var branches = await _bulkService.GetCustomerBranchesAsync(SelectedCustomer.Id);
            // The page's pallet toggle is copied into the fresh preview before the first
            // recalculation, so the initial totals already include or exclude the pallet line.
            preview.AddPalletLine = AddPalletLine;

            var palletCandidates = await _bulkService.GetPalletProductCandidatesAsync();
            PalletProducts = new ObservableCollection<BulkImportPalletProductInfo>(palletCandidates);
            // If the parsed preview already carries a pallet product, the matching candidate is
            // preselected; if the id is missing from the candidates, the selection stays empty.
            _selectedPalletProduct = preview.PalletProductId.HasValue
                ? palletCandidates.FirstOrDefault(p => p.Id == preview.PalletProductId.Value)
                : null;
            OnPropertyChanged(nameof(SelectedPalletProduct));

            // Totals are reconciled before Preview is assigned, so bindings never show
            // unreconciled figures.
            _bulkService.RecalculateTotals(preview);
            Preview = preview;
            Branches = new ObservableCollection<BulkImportBranchInfo>(branches);
            TemplateInfo = preview.TemplateName;
            DuplicateInfo = preview.DuplicateBatchInfo;
            Warnings = new ObservableCollection<string>(preview.Warnings);
            ProductColumns = new ObservableCollection<BulkImportProductColumnVM>(
                preview.Products.Select(p => new BulkImportProductColumnVM(p)));
            StoreRows = new ObservableCollection<BulkImportStoreRowVM>(
                preview.Stores.Select(s => new BulkImportStoreRowVM(s, this)));

            RefreshSummary();
            SetSuccess($"{preview.Stores.Count} mağaza, {preview.Products.Count} ürün kolonu okundu — {preview.TemplateName}.");
        }
        catch (Exception ex)
        {
            // On failure the old preview and grids are cleared, so the user cannot commit data
            // from an earlier file against the new settings.
            Preview = null;
            ProductColumns.Clear();
            StoreRows.Clear();
            Branches.Clear();
            SetError(ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ===================== EŞLEME (DÜZELT + ÖĞREN) =====================

    [RelayCommand]
    private async Task FixProductAsync(BulkImportProductColumnVM? colVm)
    {
        // Nothing happens without a parsed preview and a selected customer, because both the
        // picker and the learned mapping are customer-specific.
        if (colVm == null || Preview == null || SelectedCustomer == null) return;
        try
        {
            var dialogVm = new ProductPickerDialogViewModel(_contextFactory);
            await dialogVm.InitializeAsync(SelectedCustomer.Id, allowMultiSelect: false);
            var dialog = new ProductPickerDialog
            {
                DataContext = dialogVm,
                Owner = System.Windows.Application.Current?.MainWindow
            };
            // Closing the picker, an unsuccessful pick or an empty pick leaves the column mapping
            // unchanged and shows no message.
            if (dialog.ShowDialog() != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0)
                return;

            // The picker runs in single-select mode, so only the first pick is used.
            var picked = dialogVm.PickedProducts[0];

            // Bu kolondaki toplam koli
            var totalCases = Preview.Stores.Sum(s => s.CasesByColumn.GetValueOrDefault(colVm.Model.ColumnIndex));

            // Falls back to 1 when UnitsPerCase is not positive, so the multiplication cannot zero
            // out the quantity.
            var casesPerUnit = colVm.Model.UnitsPerCase > 0 ? colVm.Model.UnitsPerCase : 1m;
            var quantityUnit = Preview.Layout.QuantityUnit;
            // With a CASE layout, cases are multiplied into units; for example, 30 cases at 12 per
            // case gives 360. Any other unit passes the summed quantity through unchanged.
            var totalUnits = string.Equals(quantityUnit, "CASE", StringComparison.OrdinalIgnoreCase)
                ? totalCases * casesPerUnit
                : totalCases;

            await _bulkService.ResolveProductColumnAsync(
                SelectedCustomer.Id, colVm.Model, picked.ProductId, totalUnits);

            // The service rewrites the column model, so totals, the column, every row and the
            // summary are refreshed in that order.
            _bulkService.RecalculateTotals(Preview);
            colVm.RefreshAll();
            foreach (var s in StoreRows) s.RefreshAll();
            RefreshSummary();
            SetSuccess($"'{colVm.Model.ExternalCode}' → {colVm.Model.ProductName} eşlendi ve öğrenildi.");
        }
        catch (Exception ex)
        {
            SetError("Ürün eşleme hatası: " + ex.Message);
        }
    }

    /// <summary>Satırdaki şube açılır listesinden seçilen şubeyi mağazaya eşler ve
    /// eşlemeyi öğrenir (bir sonraki dosyada aynı mağaza bu şubeyle gelir).</summary>
    internal async Task ApplyBranchSelectionAsync(BulkImportStoreRowVM row, BulkImportBranchInfo branch)
    {
        // The branch is written into the row model before anything is saved, so the preview
        // reflects the choice even if learning later fails.
        if (Preview == null || SelectedCustomer == null) return;

        row.Model.BranchPartnerId = branch.Id;
        row.Model.BranchName = branch.CompanyName;
        row.Model.MatchReason = "Elle eşlendi (öğrenildi)";
        row.Model.ShippingAddressId = branch.ShippingAddressId;
        row.RefreshAll();
        RefreshSummary();

        try
        {
            // The learned key is the store's external code, or its external name when the code is
            // blank; for example, a row with an empty code and name "Store 12" is learned under
            // "Store 12".
            var extCode = string.IsNullOrWhiteSpace(row.Model.ExternalCode)
                ? row.Model.ExternalName
                : row.Model.ExternalCode;
            await _bulkService.LearnBranchMatchAsync(
                SelectedCustomer.Id, extCode, row.Model.ExternalName, branch.Id);
        }
        catch (Exception ex)
        {
            // Eşleme bu önizlemede uygulandı ama öğrenilmedi — sonraki dosyada
            // aynı mağaza tekrar elle seçilmeli.
            SetError("Şube eşlemesi uygulandı ama ÖĞRENME kaydedilemedi (sonraki dosyada " +
                     "elle seçmeniz gerekebilir): " + ex.Message);
        }
    }

    [RelayCommand]
    private void SelectAllStores()
    {
        // Rows are only marked selected here, with no explicit summary refresh.
        foreach (var s in StoreRows) s.IsSelected = true;
    }

    [RelayCommand]
    private void DeselectUnmatchedStores()
    {
        // Uses the same test as SummaryMatchedStores: a row with no branch match or no shipping
        // address is deselected, and the summary is then recomputed.
        foreach (var s in StoreRows.Where(s => !s.Model.IsMatched || !s.Model.HasShippingAddress))
            s.IsSelected = false;
        RefreshSummary();
    }

    // ===================== YAZIM: ONAYLI SİPARİŞLER =====================

    private bool CanCommit()
        => Preview != null && !IsCommitting && (CommitResult == null || CommitResult.FailedCount > 0);

    [RelayCommand(CanExecute = nameof(CanCommit))]
    private async Task CommitAsync()
    {
        // Guard order matters: the cheap local check runs first, then the guards that may write to
        // the database, and only then the duplicate and final confirmations.
        if (Preview == null) return;
        try
        {
            ClearError();

            // Palet satırı istenip ürün seçilmediyse DURDUR
            if (AddPalletLine && Preview.PalletProductId == null)
            {
                SetError("Palet satırı seçeneği açık ama palet ürünü seçilmedi — " +
                         "combo'dan seçin veya seçeneği kapatın.");
                return;
            }

            // Palet-koli dönüşümü >0 zorunlu; eksikse sorulur ve ürün kartına kaydedilir.
            if (AddPalletLine && !await EnsurePalletConversionsAsync()) return;

            // Bu müşteri için TANIMLI OLMAYAN ürünler sipariş edilemez; kullanıcıya
            // sorulur. İptal → hiçbir şey yazılmaz.
            if (!await EnsureProductAssignmentsAsync()) return;

            var forceDuplicate = false;
            if (Preview.DuplicateBatchInfo != null)
            {
                var dup = MessageBox.Show(
                    Preview.DuplicateBatchInfo + "\n\nYine de siparişleri OLUŞTURMAK istiyor musunuz? (Mükerrer sipariş riski)",
                    "Mükerrer İçe Aktarma", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (dup != MessageBoxResult.Yes) return;
                forceDuplicate = true;
            }

            // The count reflects the selection at this point and is shown in the confirmation; the
            // progress callback later replaces CommitTotal with the service's own total.
            var selectedCount = StoreRows.Count(s => s.IsSelected);
            if (MessageBox.Show(
                    $"{selectedCount} mağaza için ONAYLI sipariş oluşturulacak.\n\n" +
                    $"Sipariş tarihi: {OrderDate:dd.MM.yyyy}\nTeslim tarihi: {RequestedDeliveryDate:dd.MM.yyyy}\n" +
                    $"Toplam: {SummaryTotal:N2} ₺ (KDV dahil)\n\nDevam edilsin mi?",
                    "Toplu Sipariş Oluştur", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;

            // Setting this flag disables Commit, Parse, Browse and GoBack until the finally block
            // clears it.
            IsCommitting = true;
            CommitTotal = selectedCount;
            CommitProgress = 0;

            // WarehouseId and CreatedBy are null when no warehouse is selected or no user is
            // signed in.
            var options = new BulkOrderCommitOptions
            {
                OrderDate = OrderDate,
                RequestedDeliveryDate = RequestedDeliveryDate,
                WarehouseId = SelectedWarehouse?.Id,
                CustomerReference = CustomerReference,
                CreatedBy = _authService.CurrentUser?.Id,
                ForceDuplicate = forceDuplicate
            };

            // Progress<T> posts each report to the context it was created on, here the UI thread,
            // so the bound progress properties can be set directly.
            var progress = new Progress<BulkOrderCommitProgress>(p =>
            {
                CommitProgress = p.Processed;
                CommitTotal = p.Total;
                CommitCurrent = p.Current;
            });

            var result = await _bulkService.CommitAsync(Preview, options, progress);
            CommitResult = result;

            // A blocked commit keeps the preview and clears the result, so the user can correct
            // the problem and retry.
            if (result.IsBlocked)
            {
                // Engellendi — önizleme korunur, kullanıcı düzeltme yapar
                CommitResult = null;
                SetError(result.BlockedReason);
                return;
            }

            // Sonuçtan: başarılı/uyarılı satırlar seçimden düşer
            foreach (var s in StoreRows)
            {
                var info = s.Model.CommitInfo;
                // Rows whose result text starts with the success or warning mark are deselected,
                // leaving only failed or untried rows for a retry and for the summary.
                if (info != null && (info.StartsWith("✓") || info.StartsWith("⚠")))
                    s.IsSelected = false;
                s.RefreshAll();
            }
            RefreshSummary();

            // The realized total is shown only when positive, and at most five service notes are
            // appended, joined with " · ".
            var totals = result.RealizedTotal > 0 ? $" Yazılan sipariş toplamı: {result.RealizedTotal:N2} ₺." : "";
            var notes = result.Notes.Count > 0 ? " " + string.Join(" · ", result.Notes.Take(5)) : "";
            // Three outcomes: everything confirmed counts as success; no failures but some
            // unconfirmed drafts is reported as an error; any failed store produces an error that
            // points to the result column for a retry.
            if (result.FailedCount == 0 && result.UnconfirmedCount == 0)
                SetSuccess($"✓ {result.SuccessCount} sipariş oluşturuldu ve onaylandı.{totals}{notes}");
            else if (result.FailedCount == 0)
                SetError($"{result.SuccessCount} sipariş oluşturuldu ama {result.UnconfirmedCount} tanesi ONAYLANAMADI (taslak kaldı) — sonuç kolonunu inceleyin.{totals}{notes}");
            else
                SetError($"{result.SuccessCount} sipariş oluşturuldu ({result.UnconfirmedCount} taslak kaldı), {result.FailedCount} mağazada HATA — sonuç kolonunu inceleyin, hatalıları düzeltince yeniden deneyebilirsiniz.{totals}{notes}");
        }
        catch (Exception ex)
        {
            SetError("Toplu sipariş hatası: " + ex.Message);
        }
        finally
        {
            // Always clears the flag, even after an exception, so the page does not stay locked.
            IsCommitting = false;
        }
    }

    [RelayCommand]
    private void GoToOrders()
    {
        // Navigation goes through the main view model's command, so the orders page is opened the
        // same way as from the menu.
        _mainViewModel.NavigateToSalesOrdersCommand.Execute(null);
    }

    private bool CanGoBack() => !IsCommitting;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        _mainViewModel.GoBack();
    }

    // ===================== YARDIMCILAR =====================

    /// <summary>Panel toplamlarını UZLAŞTIRILMIŞ hücrelerden türetir — ham toplam YOK.</summary>
    internal void RefreshSummary()
    {
        // Works on the row models of selected rows only, so deselected stores drop out of every
        // figure.
        var selected = StoreRows.Where(s => s.IsSelected).Select(s => s.Model).ToList();
        SummaryStoreCount = selected.Count;
        SummaryMatchedStores = selected.Count(s => s.IsMatched && s.HasShippingAddress);
        SummaryCases = selected.Sum(s => s.TotalCases);
        SummaryUnits = selected.Sum(s => s.TotalUnits);
        // The pallet sum is rounded to one decimal; for example, rows with 1.24 and 2.33 pallets
        // give 3.57, which shows as 3.6.
        SummaryPallets = Math.Round(selected.Sum(s => s.TotalPallets), 1);
        // Pallet lines count only when the option is on and a pallet product is chosen; otherwise
        // the figure is 0 regardless of the row values.
        SummaryPalletLines = AddPalletLine && Preview?.PalletProductId != null ? selected.Sum(s => s.PalletLineQty) : 0;
        SummaryNet = selected.Sum(s => s.SubtotalNet);
        SummaryTax = selected.Sum(s => s.TaxAmount);
        SummaryTotal = selected.Sum(s => s.Total);
    }

    /// <summary>CasesPerPallet > 0 zorunlu. Seçili mağazalarda kullanılan ve
    /// palet-koli dönüşümü eksik her ürün için değer sorulur ve ürün kartına
    /// kaydedilir. İptal → hata + false (sipariş oluşturulmaz).</summary>
    private async Task<bool> EnsurePalletConversionsAsync()
    {
        if (Preview == null) return false;

        // A column counts as used when any selected row has an entry for it, whatever the value.
        var usedCols = StoreRows.Where(s => s.IsSelected).SelectMany(s => s.Model.CasesByColumn.Keys).ToHashSet();
        // Only mapped products need a conversion; a null or non-positive CasesPerPallet counts as
        // missing.
        var missing = Preview.Products
            .Where(p => usedCols.Contains(p.ColumnIndex) && p.ProductId != null && (p.CasesPerPallet ?? 0) <= 0)
            .ToList();
        if (missing.Count == 0) return true;

        if (_dialogService == null)
        {
            SetError("Palet-koli dönüşümü eksik ürünler var (" + string.Join(", ", missing.Select(m => m.ProductCode ?? m.ExternalCode)) +
                     ") — ürün kartından girin veya palet seçeneğini kapatın.");
            return false;
        }

        foreach (var col in missing)
        {
            int? val = null;
            // Keeps asking until a positive integer is entered; for example, "49" is accepted,
            // while "0" or "abc" asks again. A null answer (cancel) aborts the whole commit.
            while (val == null)
            {
                var input = _dialogService.ShowInput(
                    $"'{col.ProductName}' ürününün 1 PALETİNDE KAÇ KOLİ var?\n\n" +
                    "Bu değer ürün kartına kaydedilecek ve bundan sonra tüm modüller (sipariş, çıkış listesi, stok sayımı) tarafından kullanılacak.",
                    "Palet Dönüşümü Eksik", "", "ör. 49");
                if (input == null)
                {
                    SetError($"Palet dönüşümü girilmedi — sipariş oluşturma iptal edildi ('{col.ProductName}').");
                    return false;
                }
                if (int.TryParse(input.Trim(), out var n) && n > 0) val = n;
            }
            // ProductId is non-null here because the filter above kept only mapped products. Each
            // value is saved before the next product is asked about, so a cancel later keeps the
            // earlier saves.
            await _bulkService.SavePalletConversionAsync(col.ProductId!.Value, val.Value);
            col.CasesPerPallet = val.Value;
        }

        // Yeni dönüşümlerle yeniden hesapla
        _bulkService.RecalculateTotals(Preview);
        // Column view models are refreshed too, because their CasesPerPallet just changed.
        foreach (var c in ProductColumns) c.RefreshAll();
        foreach (var s in StoreRows) s.RefreshAll();
        RefreshSummary();
        return true;
    }

    /// <summary>PRODUCT TANIM GUARD — seçili mağazaların dolu hücreleri + palet
    /// ürününün, bu müşteri için TANIMLI OLMADIĞI ürünleri tespit edip sorar.
    /// True = sipariş oluşturmaya devam; false = İPTAL (hiçbir şey yazılmaz).</summary>
    private async Task<bool> EnsureProductAssignmentsAsync()
    {
        if (Preview == null || SelectedCustomer == null) return false;

        // Uses the same used-column rule as the pallet conversion check, and collects distinct
        // mapped product ids.
        var usedCols = StoreRows.Where(s => s.IsSelected).SelectMany(s => s.Model.CasesByColumn.Keys).ToHashSet();
        var productIds = Preview.Products
            .Where(p => usedCols.Contains(p.ColumnIndex) && p.ProductId != null)
            .Select(p => p.ProductId!.Value)
            .Distinct()
            .ToList();
        // The pallet product is checked as well, because it is added to orders as a line of its
        // own.
        if (AddPalletLine && Preview.PalletProductId != null)
            productIds.Add(Preview.PalletProductId.Value);

        List<BulkImportMissingAssignment> missing;
        try
        {
            missing = await _bulkService.GetMissingProductAssignmentsAsync(
                SelectedCustomer.Id, productIds);
        }
        catch (Exception ex)
        {
            SetError("Ürün tanım kontrolü yapılamadı: " + ex.Message);
            return false;
        }
        // An empty list means every product is already assigned, and the commit continues without
        // any prompt.
        if (missing.Count == 0) return true;

        var missingList = string.Join(", ", missing.Select(m => m.ProductCode));
        // The list shows at most ten products, followed by an ellipsis when there are more.
        var choice = MessageBox.Show(
            $"Bu müşteri yalnız TANIMLI ürünleri sipariş edebilir; şu {missing.Count} ürün müşteride tanımlı DEĞİL:\n\n" +
            string.Join("\n", missing.Take(10).Select(m => "• " + m.ProductCode + " — " + m.ProductName)) +
            (missing.Count > 10 ? "\n…" : "") +
            "\n\nÜrünler müşteriye eklensin mi?\n\n" +
            "[Evet]  → Ana müşteri + TÜM şubelere ekle\n" +
            "[Hayır] → Ana müşteri + yalnız BU SİPARİŞTEKİ şubelere ekle\n" +
            "[İptal] → Vazgeç (sipariş oluşturulmaz)",
            "Müşteride Tanımsız Ürünler",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        // None is treated the same as Cancel, so any answer other than Yes or No aborts without
        // assigning anything.
        if (choice == MessageBoxResult.Cancel || choice == MessageBoxResult.None)
        {
            SetError("Sipariş oluşturma iptal edildi — tanımsız ürünler: " + missingList);
            return false;
        }

        // Hedef cariler — tüm şubeler veya yalnız seçilen mağazaların şubeleri.
        // Ana müşteri HER ZAMAN dahil.
        var partnerIds = new List<int> { SelectedCustomer.Id };
        if (choice == MessageBoxResult.Yes)
            partnerIds.AddRange(Branches.Select(b => b.Id));
        else
            partnerIds.AddRange(StoreRows
                .Where(s => s.IsSelected && s.Model.BranchPartnerId != null)
                .Select(s => s.Model.BranchPartnerId!.Value)
                .Distinct());

        try
        {
            var added = await _bulkService.AssignProductsAsync(
                partnerIds, missing.Select(m => m.ProductId).ToList());
            // The message reports products and target partners together with the number of new
            // assignments the service returned, which can be lower when some already existed.
            SetSuccess($"{missing.Count} ürün {partnerIds.Count} cariye tanımlandı ({added} yeni atama) — sipariş oluşturma devam ediyor.");
            return true;
        }
        catch (Exception ex)
        {
            // A failed assignment stops the commit, so no orders are written for products that are
            // still unassigned.
            SetError("Ürün tanımlama başarısız: " + ex.Message);
            return false;
        }
    }
}
