/*
 * Drives one page for creating or editing a single goods receipt. It loads active supplier,
 * warehouse, product and unit lookups, then fills the form either from a stored receipt with its
 * lines or as an empty pending form. Save validates the form and the order ceilings, then writes
 * the header and replaces every detail row through one fresh DbContext before reloading from the
 * database. Approval and deletion act only on a saved pending receipt. A snapshot of key values is
 * retaken after each successful load, save and approval, and leaving the page compares against it
 * to decide whether the navigation guard must ask for confirmation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MdmBusinessPartnerType = CYRIVIA.Domain.Enums.BusinessPartnerType;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Mal Kabul Düzenleme/Yeni Ekleme ViewModel'i. Ayrı bir sayfa olarak
/// gösterilir (popup pencere değil).
///
/// Manuel mal kabulde numara Kaydet anında MGR-yyyyMMdd-NNN biçiminde atanır;
/// stok/lot işlemleri onay (Onayla) anında yapılır.
///
/// EditingReceiptId &gt; 0 → Düzenleme Modu: Mevcut mal kabul belgesini düzenle.
/// EditingReceiptId == 0 → Yeni Ekleme Modu: Boş form, yeni mal kabul oluştur.
/// </summary>
public partial class EditGoodsReceiptViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Each operation (lookup load, receipt load, save, delete, ceiling check) creates its own
    /// short-lived context from this factory, so no entity tracking carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
    /// <summary>
    /// Used only to resolve MainViewModel at the moment of navigating back to the receipts list.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// 0 → yeni kayıt (Ekle modu), &gt;0 → mevcut kaydı düzenle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApprove))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private int _editingReceiptId;

    /// <summary>
    /// For a new receipt this holds placeholder text until the first save, when LoadReceiptAsync
    /// replaces it with the stored number.
    /// </summary>
    [ObservableProperty] private string _receiptNumber = string.Empty;

    /// <summary>
    /// Every Can* gate depends on this string: only "PENDING" allows saving, line edits, approval
    /// and deletion, so each dependent property is notified when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPending))]
    [NotifyPropertyChangedFor(nameof(IsApproved))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanApprove))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private string _receiptStatus = "PENDING";

    /// <summary>
    /// Defaults to today and is part of the unsaved-changes snapshot.
    /// </summary>
    [ObservableProperty] private DateTime _receiptDate = DateTime.Today;

    /// <summary>
    /// A non-empty value makes HasSuccess true; save and approval clear it again after a timed
    /// delay.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuccess))]
    private string? _successMessage;

    /// <summary>
    /// Bağlı siparişin numarası — salt okunur gösterim; manuel belgede boştur.
    /// </summary>
    [ObservableProperty] private string? _linkedOrderNumber;

    /// <summary>
    /// Bağlı siparişin kimliği — manuel belgede sıfırdır.
    /// </summary>
    [ObservableProperty] private int _purchaseOrderId;

    /// <summary>
    /// Selections must be items of Suppliers and Warehouses, so LoadReceiptAsync matches by Id
    /// against those lists; a stored supplier that is inactive or not of a supplier type is not in
    /// the list and leaves the selection null.
    /// </summary>
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    [ObservableProperty] private Domain.Entities.MDM.Warehouse? _selectedWarehouse;
    /// <summary>
    /// The lines bound to the grid are detached entity objects; saving copies their fields into new
    /// rows instead of attaching these objects.
    /// </summary>
    [ObservableProperty] private ObservableCollection<GoodsReceiptDetail> _editingDetails = new();

    /// <summary>
    /// Lookup lists are replaced as whole collections by LoadLookupsAsync and hold only active
    /// records.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = new();
    [ObservableProperty] private ObservableCollection<Domain.Entities.MDM.Warehouse> _warehouses = new();
    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();

    /// <summary>
    /// Bound to the leave-confirmation dialog; RequestLeave opens it, LeaveWithoutSave and
    /// CancelLeave close it.
    /// </summary>
    [ObservableProperty] private bool _isLeaveConfirmOpen;
    /// <summary>
    /// Continuation held while the dialog is open; it is cleared on either answer, so it runs at
    /// most once.
    /// </summary>
    private Action? _pendingLeaveAction;
    /// <summary>
    /// Baseline taken by CreateSnapshot; while it is null HasUnsavedChanges reports false.
    /// </summary>
    private Dictionary<string, object>? _originalSnapshot;
    /// <summary>
    /// Optional: without it a new receipt is saved with ReceivedBy 0, and approval and notification
    /// use user id 1.
    /// </summary>
    private readonly IAuthService? _authService;

    public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);
    public bool IsPending => ReceiptStatus == "PENDING";
    /// <summary>
    /// Both APPROVED and WAITING_QC count as approved; other values such as QC_REJECTED are neither
    /// pending nor approved, which keeps every edit action disabled.
    /// </summary>
    public bool IsApproved => ReceiptStatus == "APPROVED" || ReceiptStatus == "WAITING_QC";
    public bool CanSave => IsPending;
    /// <summary>
    /// Approve and delete need a stored receipt, so they also require a non-zero id, which a new
    /// form gets only after its first successful save.
    /// </summary>
    public bool CanApprove => IsPending && EditingReceiptId > 0;
    public bool CanDelete => IsPending && EditingReceiptId > 0;

    /// <summary>
    /// Recomputed on each read by comparing the current form with the snapshot.
    /// </summary>
    public bool HasUnsavedWork => HasUnsavedChanges();

    /// <summary>
    /// Navigation guard entry point: rather than leaving at once, it stores the continuation and
    /// opens the dialog, and the page leaves only if the user chooses LeaveWithoutSave.
    /// </summary>
    public void RequestLeave(Action onConfirmLeave)
    {
        _pendingLeaveAction = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    [RelayCommand]
    private void LeaveWithoutSave()
    {
        IsLeaveConfirmOpen = false;
        // The stored action is taken and cleared before it is invoked, so a repeated click finds
        // null and cannot navigate twice.
        Action? act = _pendingLeaveAction;
        _pendingLeaveAction = null;
        act?.Invoke();
    }

    [RelayCommand]
    private void CancelLeave()
    {
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null;
    }

    /// <summary>
    /// Each key is compared as text, with null turned into an empty string, so an unselected
    /// supplier before and after counts as equal. Only the six snapshot values take part: changing
    /// a line's product while its quantities stay the same leaves every value equal and returns
    /// false.
    /// </summary>
    private bool HasUnsavedChanges()
    {
        if (_originalSnapshot == null)
            return false;

        Dictionary<string, object> currentSnapshot = CreateSnapshot();

        foreach (string key in _originalSnapshot.Keys)
        {
            string originalValue = _originalSnapshot[key]?.ToString() ?? "";
            // CreateSnapshot always builds the same six keys, so the missing-key branch falls back
            // to an empty string only for safety.
            string currentValue = currentSnapshot.ContainsKey(key) ? currentSnapshot[key]?.ToString() ?? "" : "";
            if (originalValue != currentValue)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Example: lines received 10 and 5 with 8 and 5 accepted give DetailCount 2, TotalReceived 15
    /// and TotalAccepted 13.
    /// </summary>
    private Dictionary<string, object> CreateSnapshot()
    {
        return new Dictionary<string, object>
        {
            ["SupplierId"] = SelectedSupplier?.Id,
            ["WarehouseId"] = SelectedWarehouse?.Id,
            ["ReceiptDate"] = ReceiptDate,
            ["DetailCount"] = EditingDetails.Count,
            ["TotalReceived"] = EditingDetails.Sum(d => d.ReceivedQuantity),
            ["TotalAccepted"] = EditingDetails.Sum(d => d.AcceptedQuantity)
        };
    }

    /// <summary>
    /// Constructor Injection: her işlem kendi DbContext örneğini IDbContextFactory üzerinden oluşturur.
    /// </summary>
    public EditGoodsReceiptViewModel(IDbContextFactory<CyriviaDbContext> dbContextFactory, IServiceProvider serviceProvider, IAuthService? authService = null)
        : base("Mal Kabul Düzenle", "Mal kabul bilgilerini düzenleyin", "PackageVariant")
    {
        _dbContextFactory = dbContextFactory;
        _serviceProvider = serviceProvider;
        _authService = authService;
    }

    /// <summary>
    /// Lookups must load before the receipt, because LoadReceiptAsync picks the selected supplier
    /// and warehouse out of the loaded lists.
    /// </summary>
    public async Task InitializeForEditAsync(int receiptId)
    {
        IsLoading = true;
        ClearError();
        SuccessMessage = null;

        try
        {
            // Set first so CanApprove and CanDelete already reflect edit mode while loading.
            EditingReceiptId = receiptId;
            await LoadLookupsAsync();
            await LoadReceiptAsync(receiptId);

            // ReceiptNumber is filled by LoadReceiptAsync just above; if the receipt was not found
            // it keeps its previous value.
            PageTitle = "Mal Kabul Düzenle — " + ReceiptNumber;
            Title = PageTitle;

            // Snapshot oluştur
            _originalSnapshot = CreateSnapshot();
        }
        catch (Exception ex)
        {
            // On failure the snapshot is not retaken, so it keeps whatever baseline it had before.
            SetError("Mal kabul yüklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task InitializeForNewAsync()
    {
        IsLoading = true;
        ClearError();
        SuccessMessage = null;

        try
        {
            // Every field is reset explicitly so values left from an earlier use of the same
            // instance do not leak into the new form.
            EditingReceiptId = 0;
            // Numara kaydet anında MGR-... biçimiyle atanır (GenerateManualReceiptNumberAsync).
            ReceiptNumber = "(kaydedilince verilecek)";
            // Pending status keeps saving and line edits enabled; with id 0, approve and delete
            // stay disabled.
            ReceiptStatus = "PENDING";
            ReceiptDate = DateTime.Today;
            PurchaseOrderId = 0;
            LinkedOrderNumber = null;
            SelectedSupplier = null;
            SelectedWarehouse = null;
            EditingDetails = [];

            // Loaded after the reset; the snapshot below then records no supplier, no warehouse,
            // today's date and zero lines.
            await LoadLookupsAsync();

            PageTitle = "Manuel Mal Kabul (Yeni)";
            Title = PageTitle;

            // Snapshot oluştur
            _originalSnapshot = CreateSnapshot();
        }
        catch (Exception ex)
        {
            SetError("Form hazırlanırken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs the four active-only queries one after another on a single context, since a DbContext
    /// does not support concurrent queries; AsNoTracking keeps the results detached.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        await using CyriviaDbContext context = await _dbContextFactory.CreateDbContextAsync();

        // Satıcı ve Taşeron
        List<BusinessPartner> suppliers = await context.Set<BusinessPartner>()
            .AsNoTracking()
            .Where(bp => bp.IsActive && (bp.PartnerType == MdmBusinessPartnerType.Supplier || bp.PartnerType == MdmBusinessPartnerType.Both))
            .OrderBy(bp => bp.CompanyName)
            .ToListAsync();
        // Suppliers are partners of the Supplier or Both type, sorted by company name; a new
        // collection instance replaces the old one so bindings refresh once.
        Suppliers = new ObservableCollection<BusinessPartner>(suppliers);

        // Depolar
        List<Domain.Entities.MDM.Warehouse> warehouses = await context.Set<Domain.Entities.MDM.Warehouse>()
            .AsNoTracking()
            .Where(w => w.IsActive)
            .OrderBy(w => w.WarehouseCode)
            .ToListAsync();
        // Active warehouses sorted by code.
        Warehouses = new ObservableCollection<Domain.Entities.MDM.Warehouse>(warehouses);

        // Ürünler
        List<Product> products = await context.Set<Product>()
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.ProductCode)
            .ToListAsync();
        // Active products sorted by code; ValidateOrderCeilingAsync also uses this list as a
        // fallback source of product names.
        Products = new ObservableCollection<Product>(products);

        // Birimler
        List<Unit> units = await context.Set<Unit>()
            .AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.UnitCode)
            .ToListAsync();
        // Active units sorted by code; also a fallback source of unit codes in ceiling messages.
        Units = new ObservableCollection<Unit>(units);
    }

    /// <summary>
    /// Reads the receipt with supplier, warehouse, order link and each line's product and unit in
    /// one untracked query, then copies the values into the form.
    /// </summary>
    private async Task LoadReceiptAsync(int receiptId)
    {
        await using CyriviaDbContext context = await _dbContextFactory.CreateDbContextAsync();

        GoodsReceipt? receipt = await context.Set<GoodsReceipt>()
            .AsNoTracking()
            .Include(r => r.Supplier)
            .Include(r => r.Warehouse)
            .Include(r => r.PurchaseOrder)
            .Include(r => r.Details)
                .ThenInclude(d => d.Product)
            .Include(r => r.Details)
                .ThenInclude(d => d.Unit)
            .FirstOrDefaultAsync(r => r.Id == receiptId);

        // A missing receipt sets the error and returns without throwing, leaving the form fields
        // unchanged; callers carry on as if the load succeeded.
        if (receipt == null)
        {
            SetError("Mal kabul kaydı bulunamadı!");
            return;
        }

        // Veri yükleme
        ReceiptNumber = receipt.ReceiptNumber;
        ReceiptStatus = receipt.Status;
        ReceiptDate = receipt.ReceiptDate;
        // A receipt without an order link is shown with id 0, the same value a manual receipt
        // uses.
        PurchaseOrderId = receipt.PurchaseOrderId ?? 0;
        LinkedOrderNumber = receipt.PurchaseOrder?.OrderNumber;

        // The match comes from the lookup list rather than the included navigation object, so the
        // combo box finds the same instance it displays.
        SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == receipt.SupplierId);
        SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == receipt.WarehouseId);
        // Lines are ordered by LineNumber so the grid shows them in stored order.
        EditingDetails = new ObservableCollection<GoodsReceiptDetail>(receipt.Details.OrderBy(d => d.LineNumber));
    }

    [RelayCommand]
    private void AddDetail()
    {
        // Line edits are allowed only while the receipt is pending.
        if (!CanSave) return;

        int newLineNumber = EditingDetails.Count > 0 ? EditingDetails.Max(d => d.LineNumber) + 1 : 1;

        EditingDetails.Add(new GoodsReceiptDetail
        {
            LineNumber = newLineNumber,
            // Lot numarası otomatik üretilir.
            InternalLotNumber = GenerateLotNumber(),
            ReceivedQuantity = 0,
            AcceptedQuantity = 0,
        });
    }

    [RelayCommand]
    private void RemoveDetail(GoodsReceiptDetail? detail)
    {
        // A null parameter from the view or a non-pending receipt leaves the lines unchanged.
        if (detail == null || !CanSave) return;

        EditingDetails.Remove(detail);

        // Satır numaralarını yeniden düzenle
        int lineNum = 1;
        foreach (GoodsReceiptDetail d in EditingDetails.OrderBy(x => x.LineNumber))
        {
            d.LineNumber = lineNum++;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checks run in a fixed order and stop at the first failure, all before any database work.
        if (!CanSave) return;
        ClearError();
        SuccessMessage = null;

        if (SelectedSupplier == null || SelectedWarehouse == null)
        {
            SetError("Satıcı ve depo alanları zorunludur!");
            return;
        }

        if (EditingDetails.Count == 0)
        {
            SetError("En az bir kabul satırı eklemelisiniz!");
            return;
        }

        // Ürünü seçilmemiş yarım satırlar kaydedilmez.
        if (EditingDetails.Any(d => d.ProductId <= 0))
        {
            SetError("Tüm satırlarda ürün seçilmelidir (ürünsüz satırı silin veya ürün seçin)!");
            return;
        }

        if (EditingDetails.Any(d => d.UnitId <= 0))
        {
            SetError("Tüm satırlarda birim seçilmelidir!");
            return;
        }

        // A line passes when either quantity is positive, so received 0 with accepted 3 is
        // allowed, while 0 and 0 is rejected.
        if (EditingDetails.Any(d => d.ReceivedQuantity <= 0 && d.AcceptedQuantity <= 0))
        {
            SetError("Her satırda alınan veya kabul edilen miktar 0'dan büyük olmalıdır!");
            return;
        }

        try
        {
            IsLoading = true;

            // This one context serves the ceiling check, number generation, header insert and line
            // replacement.
            await using CyriviaDbContext context = await _dbContextFactory.CreateDbContextAsync();

            // Sipariş satırına bağlı kalemlerde sipariş kalanı aşılamaz.
            string? ihlal_mesaji = await ValidateOrderCeilingAsync(context);
            // Any over-ceiling message aborts the save before anything is written.
            if (!string.IsNullOrWhiteSpace(ihlal_mesaji))
            {
                SetError(ihlal_mesaji);
                return;
            }

            // Captured before EditingReceiptId changes so the success message can tell creation
            // from update.
            bool yeni_belge = EditingReceiptId == 0;
            GoodsReceipt? existing;
            if (yeni_belge)
            {
                // The new header is saved on its own first so the database assigns its Id, which
                // the new lines then use as ReceiptId; from then on EditingReceiptId points at the
                // stored header, so a later save takes the update branch even if the line step
                // fails.
                existing = new GoodsReceipt
                {
                    // Manuel belgede numara sistem sayacından (MGR-yyyyMMdd-NNN)
                    // atanır; kullanıcı yazısı buraya hiç girmez.
                    ReceiptNumber = await GenerateManualReceiptNumberAsync(context),
                    ReceiptDate = ReceiptDate,
                    // Manuel belge siparişsizdir.
                    PurchaseOrderId = null,
                    SupplierId = SelectedSupplier.Id,
                    WarehouseId = SelectedWarehouse.Id,
                    Status = "PENDING",
                    ReceivedBy = _authService?.CurrentUser?.Id ?? 0,
                };
                context.Set<GoodsReceipt>().Add(existing);

                await context.SaveChangesAsync();
                EditingReceiptId = existing.Id;
            }
            else
            {
                // Mevcut kaydı çek
                existing = await context.Set<GoodsReceipt>()
                    .Include(r => r.Details)
                    .FirstOrDefaultAsync(r => r.Id == EditingReceiptId);

                // The receipt can disappear between loading and saving, so a missing row is
                // reported instead of saved.
                if (existing == null)
                {
                    SetError("Mal kabul kaydı bulunamadı!");
                    return;
                }
            }

            // Ana kaydı güncelle
            existing.ReceiptDate = ReceiptDate;
            // Header values are written in both branches, so a new receipt simply gets the same
            // values again.
            existing.SupplierId = SelectedSupplier.Id;
            existing.WarehouseId = SelectedWarehouse.Id;

            // Eski satırları sil
            context.Set<GoodsReceiptDetail>().RemoveRange(existing.Details);

            // Yeni satırları ekle
            int lineNum = 1;
            // All stored lines are removed and rebuilt from EditingDetails as new entities, so
            // every save gives the lines new ids and numbers them 1..n in collection order.
            foreach (GoodsReceiptDetail detail in EditingDetails)
            {
                // Only the listed fields are copied; the edited object's own Id and any other
                // properties are not carried over.
                GoodsReceiptDetail toAdd = new GoodsReceiptDetail
                {
                    ReceiptId = existing.Id,
                    OrderDetailId = detail.OrderDetailId,
                    LineNumber = lineNum++,
                    ProductId = detail.ProductId,
                    SupplierLotNumber = detail.SupplierLotNumber,
                    InternalLotNumber = detail.InternalLotNumber,
                    ManufacturingDate = detail.ManufacturingDate,
                    ExpiryDate = detail.ExpiryDate,
                    ReceivedQuantity = detail.ReceivedQuantity,
                    AcceptedQuantity = detail.AcceptedQuantity,
                    UnitId = detail.UnitId,
                };
                context.Set<GoodsReceiptDetail>().Add(toAdd);
            }

            // Deleting old lines and inserting new ones are committed by this single
            // SaveChangesAsync call.
            await context.SaveChangesAsync();

            // Reloading shows the stored values, including the generated number of a new receipt,
            // before the snapshot is retaken as the new baseline.
            await LoadReceiptAsync(EditingReceiptId);
            PageTitle = "Mal Kabul Düzenle — " + ReceiptNumber;
            Title = PageTitle;

            // Snapshot güncelle
            _originalSnapshot = CreateSnapshot();

            // The creation message names the follow-up steps of approval, quality control and
            // putaway.
            SuccessMessage = yeni_belge
                ? $"Manuel mal kabul oluşturuldu: {ReceiptNumber}. Stok için 'Onayla' ve ardından KK + 'Yerleştir' adımları izlenir."
                : "Mal kabul başarıyla güncellendi!";
            // Fire-and-forget timer clears the message after three seconds; the continuation runs
            // off the UI thread, so it goes back through the dispatcher, which may be null while
            // the application shuts down.
            _ = Task.Delay(3000).ContinueWith(_ =>
                System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
        }
        catch (Exception ex)
        {
            SetError("Kayıt sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ApproveReceiptAsync()
    {
        // Guard repeats the button's condition so a stale command call cannot approve a
        // non-pending or unsaved receipt.
        if (!CanApprove) return;

        try
        {
            IsLoading = true;
            ClearError();
            // Approval is delegated to the approval service for this receipt id, acting as the
            // current user or user id 1 when none is signed in.
            GoodsReceiptApprovalService approvalService = new GoodsReceiptApprovalService(_dbContextFactory, null, null);
            Result<GoodsReceiptApprovalInfo> result = await approvalService.ApproveAsync(EditingReceiptId, _authService?.CurrentUser?.Id ?? 1);

            // A failed result or one without data shows the error and leaves the status unchanged.
            if (!result.IsSuccess || result.Data == null)
            {
                SetError(result.ErrorMessage ?? "Onay sırasında hata oluştu.");
                return;
            }

            GoodsReceiptApprovalInfo info = result.Data;

            // A blank status from the service falls back to WAITING_QC; either way the receipt is
            // no longer pending, which disables save, approve and delete.
            ReceiptStatus = string.IsNullOrWhiteSpace(info.ReceiptStatus) ? "WAITING_QC" : info.ReceiptStatus;
            // The new baseline lets the user leave right after approval without a prompt.
            _originalSnapshot = CreateSnapshot();

            // QC_REJECTED means no line was accepted and no stock was created; otherwise the
            // message reports how many lines got quarantine lots and inspection orders.
            SuccessMessage = info.ReceiptStatus == "QC_REJECTED"
                ? $"Mal kabul kapatıldı: hiçbir satır kabul edilmedi ({info.NotAcceptedLineCount} satır), stok oluşmadı."
                : $"Mal kabul onaylandı: {info.LottedLineCount} kalem için envanter lotu (karantina) ve muayene emri oluşturuldu — kalite kontrol bekleniyor.";
            if (!string.IsNullOrWhiteSpace(info.ConditionSummary))
                SuccessMessage += "  ⚑ " + info.ConditionSummary;
            // A condition warning goes through the error channel, so it is shown next to the
            // success message.
            if (!string.IsNullOrWhiteSpace(info.ConditionWarning))
                SetError(info.ConditionWarning);

            // Kusurlu durum işaretli satır varsa bildirim gönderilir.
            if (info.ConditionFlaggedCount > 0)
                await GoodsReceiptConditionNotifier.SendAsync(
                    _dbContextFactory, info, _authService?.CurrentUser?.Id ?? 1, _authService?.CurrentUser?.FullName);

            // Same dispatcher-based clearing as in save, but after five seconds.
            _ = Task.Delay(5000).ContinueWith(_ =>
                System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
        }
        catch (Exception ex)
        {
            SetError("Onay sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteReceiptAsync()
    {
        // Only a stored pending receipt can be deleted.
        if (!CanDelete) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using CyriviaDbContext context = await _dbContextFactory.CreateDbContextAsync();
            // Details are loaded with the header so they can be removed explicitly before it.
            GoodsReceipt? receipt = await context.Set<GoodsReceipt>()
                .Include(r => r.Details)
                .FirstOrDefaultAsync(r => r.Id == EditingReceiptId);

            if (receipt == null)
            {
                SetError("Mal kabul kaydı bulunamadı!");
                return;
            }

            // Silme
            context.Set<GoodsReceiptDetail>().RemoveRange(receipt.Details);
            context.Set<GoodsReceipt>().Remove(receipt);
            // Line and header deletions are committed together; on success the page returns to the
            // list, and a failure shows the error and keeps the page open.
            await context.SaveChangesAsync();

            // Sayfadan çık
            NavigateBackToList();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Sipariş satırına bağlı kalemlerin kabul edilen miktarlarını (sipariş birimine
    /// çevrilerek) sipariş satırının açık kalanıyla karşılaştırır. Aşım varsa
    /// satır bazında hata mesajı, yoksa null döner.
    /// </summary>
    private async Task<string?> ValidateOrderCeilingAsync(CyriviaDbContext context)
    {
        // Only lines tied to an order line take part; lines without OrderDetailId, as on a manual
        // receipt, are never checked.
        List<(int OrderDetailId, int ProductId, int UnitId, decimal AcceptedQuantity)> satirlar = EditingDetails
            .Where(d => d.OrderDetailId.HasValue && d.OrderDetailId.Value > 0)
            .Select(d => (d.OrderDetailId!.Value, d.ProductId, d.UnitId, d.AcceptedQuantity))
            .ToList();

        // Null means no violation, which SaveAsync treats the same as a blank message.
        if (satirlar.Count == 0)
            return null;

        // Distinct ids, since several receipt lines may point to the same order line.
        List<int> detayIdler = satirlar.Select(s => s.OrderDetailId).Distinct().ToList();
        // Zero for a receipt not yet saved.
        int duzenleyenBelgeId = EditingReceiptId;
        List<CYRIVIA.Domain.Entities.Purchasing.PurchaseOrderDetail> siparisSatirlari =
            await context.Set<CYRIVIA.Domain.Entities.Purchasing.PurchaseOrderDetail>()
                .AsNoTracking()
                .Include(od => od.Product)
                .Include(od => od.Unit)
                .Where(od => detayIdler.Contains(od.Id))
                .ToListAsync();

        // Bu belgenin kendi katkısı rezervden dışlanır; aksi halde düzenleme
        // sırasında belge kendisini bloklardı.
        Dictionary<int, decimal> rezerveByDetail =
            await OrderQuantityMath.RezerveByOrderDetailAsync(context, detayIdler, duzenleyenBelgeId);

        // Sipariş biriminden farklı birimle girilen satırlar sipariş birimine
        // çevrilir; dönüşüm tabloları yalnızca gerektiğinde yüklenir.
        var hedefBirimByDetail = siparisSatirlari
            .ToDictionary(s => s.Id, s => s.UnitId);
        // Conversion tables are queried only when at least one line's unit differs from its order
        // line's unit.
        bool herhangiBirimFarkli = satirlar
            .Any(s => hedefBirimByDetail.TryGetValue(s.OrderDetailId, out int hedef) && hedef != s.UnitId);
        // Otherwise both lists stay empty and are passed to Cevir as they are.
        List<CYRIVIA.Domain.Entities.MDM.ProductUnitConversion> pucs = new();
        List<CYRIVIA.Domain.Entities.MDM.Unit> birimler = new();
        if (herhangiBirimFarkli)
        {
            List<int> urunIdler = satirlar.Select(s => s.ProductId).Distinct().ToList();
            pucs = await context.Set<CYRIVIA.Domain.Entities.MDM.ProductUnitConversion>()
                .AsNoTracking()
                .Where(c => !c.IsDeleted && urunIdler.Contains(c.ProductId))
                .ToListAsync();
            birimler = await context.Set<CYRIVIA.Domain.Entities.MDM.Unit>()
                .AsNoTracking()
                .Where(u => !u.IsDeleted)
                .ToListAsync();
        }

        Dictionary<int, decimal> satirByDetail = new();
        foreach (var (orderDetailId, productId, unitId, acceptedQuantity) in satirlar)
        {
            // A line whose order line was not found keeps its own unit as the target, and its
            // total is skipped in the loop below.
            int hedefUnitId = hedefBirimByDetail.TryGetValue(orderDetailId, out int hu) ? hu : unitId;
            decimal toplama = OrderQuantityMath.Cevir(
                acceptedQuantity, unitId, hedefUnitId, productId, pucs, birimler);
            satirByDetail[orderDetailId] = (satirByDetail.TryGetValue(orderDetailId, out decimal onceki) ? onceki : 0m) + toplama;
        }

        List<string> ihlaller = new();
        // Sorted by order line id so violation messages come in a stable order.
        foreach (KeyValuePair<int, decimal> kayit in satirByDetail.OrderBy(k => k.Key))
        {
            CYRIVIA.Domain.Entities.Purchasing.PurchaseOrderDetail? siparisSatiri =
                siparisSatirlari.FirstOrDefault(s => s.Id == kayit.Key);
            if (siparisSatiri == null)
                continue;

            decimal rezerv = rezerveByDetail.TryGetValue(kayit.Key, out decimal r) ? r : 0m;
            // Open amount is ordered minus already received minus reserved, floored at zero:
            // ordered 100, received 60 and reserved 25 leave 15. With the 0.0001 tolerance,
            // entering 15 passes and 16 is reported.
            decimal acik = Math.Max(0, siparisSatiri.OrderedQuantity - siparisSatiri.ReceivedQuantity - rezerv);
            if (kayit.Value > acik + 0.0001m)
            {
                // Product name comes from the included product, then the lookup list, then a
                // generic label with the id.
                string urunAdi = siparisSatiri.Product?.ProductName
                    ?? Products.FirstOrDefault(p => p.Id == siparisSatiri.ProductId)?.ProductName
                    ?? $"Ürün #{siparisSatiri.ProductId}";
                // Unit code comes from the included unit, the conversion units, then the lookup
                // list; when none is found the message shows numbers without a unit.
                string birimKodu = siparisSatiri.Unit?.UnitCode
                    ?? birimler.FirstOrDefault(u => u.Id == siparisSatiri.UnitId)?.UnitCode
                    ?? Units.FirstOrDefault(u => u.Id == siparisSatiri.UnitId)?.UnitCode
                    ?? string.Empty;
                string birimEki = string.IsNullOrWhiteSpace(birimKodu) ? string.Empty : $" {birimKodu}";
                ihlaller.Add($"{urunAdi}: sipariş kalanı aşıldı (girilen {kayit.Value:0.##}{birimEki}, kalan {acik:0.##}{birimEki}). Sipariş miktarı aşılamaz — fazlalık için ayrı bir mal kabul açın.");
            }
        }

        // Every violation is joined on its own line into one message.
        return ihlaller.Count == 0 ? null : string.Join(Environment.NewLine, ihlaller);
    }

    [RelayCommand]
    private void GoBack()
    {
        // With no changes the page leaves at once; otherwise the dialog opens with the navigation
        // held as the pending action.
        if (HasUnsavedChanges())
        {
            RequestLeave(() => NavigateBackToList());
        }
        else
        {
            NavigateBackToList();
        }
    }

    /// <summary>
    /// Mal kabul listesine döner (geçmişte varsa ona, yoksa yeni gezinme ile).
    /// </summary>
    private void NavigateBackToList()
    {
        // Resolved at call time; the main view model either returns to a list already in history
        // or opens a new one.
        MainViewModel mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        mainVm.GoBackToOrNavigate(typeof(GoodsReceiptsViewModel));
    }

    /// <summary>
    /// Satır için iç lot numarası üretir (LOT + zaman damgası + rastgele ek).
    /// </summary>
    private string GenerateLotNumber()
    {
        // Timestamp to the second plus a number from 100 to 998, since the upper bound of Next is
        // exclusive.
        return $"LOT{DateTime.Now:yyyyMMddHHmmss}{new Random().Next(100, 999)}";
    }

    /// <summary>
    /// Manuel mal kabul numarası üretir: MGR-yyyyMMdd-NNN. Sıra numarası
    /// veritabanındaki numara sayacından alınır.
    /// </summary>
    private static async Task<string> GenerateManualReceiptNumberAsync(CyriviaDbContext context)
    {
        // The prefix carries today's date, so the sequence is looked up per day and per prefix.
        string prefix = $"MGR-{DateTime.Today:yyyyMMdd}-";
        int sira = await CyriviaDbContext.NextSequenceBaseAsync(context, prefix);

        // D3 pads to at least three digits, so 7 becomes "007" and 1000 stays "1000".
        return prefix + sira.ToString("D3");
    }
}
