/*
 * Backs the purchase requisition form: one form that both creates new requisitions and edits,
 * submits, approves, rejects or deletes existing ones. Each operation opens its own short-lived
 * database context from the factory, and entities are loaded without tracking, so the form edits
 * detached copies. Saving rebuilds the header and every line from these copies. The Can* flags are
 * derived from IsNewRecord and RequisitionStatus and are re-announced whenever either changes. A
 * snapshot taken after each load or save is compared with the current fields to detect unsaved
 * work. That comparison drives the leave-confirmation modal and blocks submission until the user
 * has saved.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Purchasing
{
    public partial class PurchaseRequisitionFormViewModel : PageViewModel, INavigationGuard
    {
        /// <summary>
        /// Every load, save and delete creates and disposes its own context from this factory, so
        /// no context outlives a single operation.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
        /// <summary>
        /// Resolves IAuthorizationService and MainViewModel at the moment they are needed, not at
        /// construction.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IRequisitionApprovalService _approvalService;
        private readonly IPurchaseHistoryLookupService _historyService;
        private readonly IProductLinkMetadataService _linkService;
        private readonly IAuthService _authService;

        /// <summary>
        /// CanUserApprove checks the approve flag against this same code, so changing it also
        /// changes who can approve and reject.
        /// </summary>
        public override string RequiredPermissionCode => "PURCH.REQUISITIONS.VIEW";

        /// <summary>
        /// Reads true as soon as SuccessMessage is non-empty; OnSuccessMessageChanged raises the
        /// change notification.
        /// </summary>
        public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);
        public bool IsDraft => RequisitionStatus == RequisitionStatus.Draft;
        public bool IsSubmitted => RequisitionStatus == RequisitionStatus.Submitted;
        public bool IsApproved => RequisitionStatus == RequisitionStatus.Approved;
        public bool IsRejected => RequisitionStatus == RequisitionStatus.Rejected;
        /// <summary>
        /// The badge is hidden for unsaved new records because they have no stored status yet.
        /// </summary>
        public bool ShowStatusBadge => !IsNewRecord;
        /// <summary>
        /// Saving is allowed for a record that has never been stored, or for a stored draft;
        /// submitted, approved and rejected requisitions are read-only here.
        /// </summary>
        public bool CanSave => IsNewRecord || IsDraft;
        public bool CanSubmit => !IsNewRecord && IsDraft;
        /// <summary>
        /// CanUserApprove is resolved through the service provider on every read, so this value
        /// reflects the permission check at the time the binding reads it.
        /// </summary>
        public bool CanApprove => !IsNewRecord && IsSubmitted && CanUserApprove;
        public bool CanReject => !IsNewRecord && IsSubmitted && CanUserApprove;
        public bool CanDelete => !IsNewRecord && IsDraft;
        public bool CanAddRemoveLines => IsNewRecord || IsDraft;
        /// <summary>
        /// Unlike the add/remove flag, this also stays true for approved requisitions.
        /// </summary>
        public bool CanBindLines => IsNewRecord || IsDraft || IsApproved;

        /// <summary>
        /// These flags are computed properties with no backing fields, so the view learns of
        /// changes only through these explicit notifications. Any new flag that depends on
        /// IsNewRecord or RequisitionStatus has to be added here.
        /// </summary>
        private void NotifyPermissions()
        {
            OnPropertyChanged(nameof(IsDraft));
            OnPropertyChanged(nameof(IsSubmitted));
            OnPropertyChanged(nameof(IsApproved));
            OnPropertyChanged(nameof(IsRejected));
            OnPropertyChanged(nameof(ShowStatusBadge));
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(CanApprove));
            OnPropertyChanged(nameof(CanReject));
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(CanAddRemoveLines));
            OnPropertyChanged(nameof(CanBindLines));
        }

        /// <summary>
        /// Generated partial hook: flipping between new and existing records changes most of the
        /// Can* flags.
        /// </summary>
        partial void OnIsNewRecordChanged(bool value) => NotifyPermissions();

        /// <summary>
        /// Also runs when Submit, Approve or Reject set the status locally, so buttons update
        /// without a reload.
        /// </summary>
        partial void OnRequisitionStatusChanged(RequisitionStatus value) => NotifyPermissions();

        partial void OnSuccessMessageChanged(string? value) => OnPropertyChanged(nameof(HasSuccess));

        /// <summary>
        /// Raised through NotifyPropertyChangedFor on RequestedByName rather than by a hook.
        /// </summary>
        public bool HasRequestedBy => !string.IsNullOrEmpty(RequestedByName);
        /// <summary>
        /// Returns a fresh array of every RequisitionPriority value on each read, for the priority
        /// picker.
        /// </summary>
        public RequisitionPriority[] PriorityOptions => Enum.GetValues<RequisitionPriority>();

        // Format alanları
        [ObservableProperty]
        private int _editingRequisitionId;

        /// <summary>
        /// Setting this runs OnIsNewRecordChanged, which refreshes the permission flags.
        /// </summary>
        [ObservableProperty]
        private bool _isNewRecord;

        [ObservableProperty]
        private string _requisitionNumber = string.Empty;

        /// <summary>
        /// Shown on the form but never written back on update; only a new record stores it.
        /// </summary>
        [ObservableProperty]
        private DateTime _requisitionDate = DateTime.Today;

        /// <summary>
        /// Defaults to two weeks ahead; SaveAsync rejects a value earlier than RequisitionDate.
        /// </summary>
        [ObservableProperty]
        private DateTime _requiredDate = DateTime.Today.AddDays(14);

        [ObservableProperty]
        private RequisitionPriority _selectedPriority = RequisitionPriority.Normal;

        /// <summary>
        /// Setting this runs OnRequisitionStatusChanged, which re-announces every Can* flag.
        /// </summary>
        [ObservableProperty]
        private RequisitionStatus _requisitionStatus;

        [ObservableProperty]
        private string? _successMessage;

        [ObservableProperty]
        private string? _purpose;

        [ObservableProperty]
        private string? _notes;

        /// <summary>
        /// Zero means no department is selected, and SaveAsync refuses to save in that state.
        /// </summary>
        [ObservableProperty]
        private int _selectedDepartmentId;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasRequestedBy))]
        private string? _requestedByName;

        /// <summary>
        /// Filled from the stored requisition, or locally after a successful reject.
        /// </summary>
        [ObservableProperty]
        private string? _rejectionReason;

        [ObservableProperty]
        private DateTime? _approvalDate;

        /// <summary>
        /// The collection object itself is replaced on new, load and save, so bindings follow the
        /// property rather than a single collection instance.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PurchaseRequisitionDetail> _editingDetails = new();

        // Ürün/Birim/Tedarikçi/Departman koleksiyonları — form açılırken doldurulur
        [ObservableProperty]
        private ObservableCollection<Product> _products = new();

        /// <summary>
        /// Also used to pick a default unit for lines added from a link.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Unit> _units = new();

        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _suppliers = new();

        [ObservableProperty]
        private ObservableCollection<Department> _departments = new();

        // Geri-git onay modalı
        [ObservableProperty]
        private bool _isLeaveConfirmOpen;
        /// <summary>
        /// Holds the navigation to run if the user confirms leaving; it is cleared on both confirm
        /// and cancel.
        /// </summary>
        private Action? _pendingLeaveAction;
        /// <summary>
        /// Null until the first successful initialization; while null, HasUnsavedChanges always
        /// reports false.
        /// </summary>
        private Dictionary<string, object?>? _originalSnapshot;

        /// <summary>
        /// Null line totals count as 0, so lines of 10.00, null and 5.50 give 15.50. Because this
        /// is computed, every method that changes lines raises its notification by hand.
        /// </summary>
        public decimal EstimatedTotal => EditingDetails.Sum(d => d.EstimatedTotal ?? 0);
        public int LineCount => EditingDetails.Count;
        /// <summary>
        /// Re-evaluates the snapshot comparison on every read.
        /// </summary>
        public bool HasUnsavedWork => HasUnsavedChanges();

        /// <summary>
        /// Defers the given navigation until the user answers the modal, either through
        /// LeaveWithoutSave or through CancelLeave.
        /// </summary>
        public void RequestLeave(Action onConfirmLeave)
        {
            _pendingLeaveAction = onConfirmLeave;
            IsLeaveConfirmOpen = true;
        }

        /// <summary>
        /// Confirm branch of the leave modal: it closes the modal, then runs the stored navigation.
        /// </summary>
        [RelayCommand]
        private void LeaveWithoutSave()
        {
            IsLeaveConfirmOpen = false;
            // The field is cleared before the action is invoked, so a second click or a re-entrant
            // call cannot run the same navigation twice.
            var action = _pendingLeaveAction;
            _pendingLeaveAction = null;
            action?.Invoke();
        }

        /// <summary>
        /// Cancel branch: it closes the modal and drops the pending navigation without running it.
        /// </summary>
        [RelayCommand]
        private void CancelLeave()
        {
            IsLeaveConfirmOpen = false;
            _pendingLeaveAction = null;
        }

        /// <summary>
        /// Compares each snapshot key after converting both values with ToString, with null treated
        /// as empty. So a Purpose that went from null to "" counts as unchanged, while one that
        /// went from "a" to "b" counts as changed. Only keys present in the original snapshot are
        /// checked.
        /// </summary>
        private bool HasUnsavedChanges()
        {
            if (_originalSnapshot == null) return false;
            var current = CreateSnapshot();
            foreach (var key in _originalSnapshot.Keys)
            {
                var originalVal = _originalSnapshot[key]?.ToString() ?? string.Empty;
                var currentVal = current.ContainsKey(key) ? (current[key]?.ToString() ?? string.Empty) : string.Empty;
                if (originalVal != currentVal) return true;
            }
            return false;
        }
        /// <summary>
        /// The captured fields are those the user can edit. Lines are reduced to one string made by
        /// SatirParmakIzi, so any change to a line field or a supplier candidate shows up as a
        /// changed "Lines" entry.
        /// </summary>
        private Dictionary<string, object?> CreateSnapshot() => new()
        {
            ["RequiredDate"] = RequiredDate,
            ["Priority"] = SelectedPriority,
            ["Purpose"] = Purpose,
            ["Notes"] = Notes,
            ["DepartmentId"] = SelectedDepartmentId,
            ["DetailCount"] = EditingDetails.Count,
            ["Lines"] = string.Join("|", EditingDetails.Select(SatirParmakIzi)),
        };

        // Satır parmak izi: LineNumber HARİÇ — kaydetme sonrası yeniden numaralandırma
        // "kaydedilmemiş değişiklik" sanılmasın. Tüm satır alanları + tedarikçi adayları.
        private static string SatirParmakIzi(PurchaseRequisitionDetail d)
        {
            // Candidates are joined in collection order, so reordering candidates also counts as a
            // change.
            var adaylar = string.Join(",", d.SupplierCandidates.Select(c =>
                $"{c.SupplierId}:{c.SupplierContactId}:{c.CompanyName}:{c.ContactName}:{c.Phone}:{c.Email}:{c.Note}:{(c.IsPreferred ? 1 : 0)}"));
            // The string is built from values only. A product line and a free-text line with the
            // same values would give the same string.
            return $"{d.ProductId};{d.ItemName};{d.ItemCode};{d.Brand};{d.Model};{d.PurchaseNotes};{d.ProductUrl};{d.ImageUrl};{d.RequestedQuantity};{d.EstimatedUnitPrice};{d.UnitId};{d.PreferredSupplierId};{d.Specifications};{d.Notes};[{adaylar}]";
        }

        /// <summary>
        /// Only stores dependencies; nothing is loaded until InitializeForNewAsync or
        /// InitializeForEditAsync is called.
        /// </summary>
        public PurchaseRequisitionFormViewModel(
            IDbContextFactory<CyriviaDbContext> dbContextFactory,
            IServiceProvider serviceProvider,
            IRequisitionApprovalService approvalService,
            IPurchaseHistoryLookupService historyService,
            IProductLinkMetadataService linkService,
            IAuthService authService)
            : base("Satınalma Talebi", "Satınalma talebi formu", "ClipboardText")
        {
            _dbContextFactory = dbContextFactory;
            _serviceProvider = serviceProvider;
            _approvalService = approvalService;
            _historyService = historyService;
            _linkService = linkService;
            _authService = authService;
        }

        /// <summary>The signed-in user holds the approve flag on the requisition permission.</summary>
        private bool CanUserApprove => _serviceProvider.GetRequiredService<IAuthorizationService>().CanApprove(RequiredPermissionCode);

        /// <summary>
        /// Falls back to user id 1 when no user is signed in; that id is then stored as the
        /// requester and passed to the approval calls.
        /// </summary>
        private int OturumKullaniciId() => _authService.CurrentUser?.Id ?? 1;

        /// <summary>
        /// Resets every header field to new-record defaults, loads the lookups, and preselects the
        /// user's own department when it is among the active departments. The snapshot is taken
        /// last, so the defaults count as unchanged work.
        /// </summary>
        public async Task InitializeForNewAsync()
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            try
            {
                // Setting this first lets the permission flags switch to new-record mode before
                // anything else changes.
                IsNewRecord = true;
                EditingRequisitionId = 0;
                RequisitionNumber = string.Empty;
                RequisitionStatus = RequisitionStatus.Draft;
                RequisitionDate = DateTime.Today;
                RequiredDate = DateTime.Today.AddDays(14);
                SelectedPriority = RequisitionPriority.Normal;
                Purpose = null;
                Notes = null;
                SelectedDepartmentId = 0;
                RequestedByName = null;
                RejectionReason = null;
                ApprovalDate = null;
                // A new collection is assigned instead of clearing the old one, which drops any
                // lines from an earlier edit.
                EditingDetails = new ObservableCollection<PurchaseRequisitionDetail>();

                // Departments must be loaded before the membership check below; otherwise no
                // department could be preselected.
                await LoadLookupsAsync();
                var oturumId = OturumKullaniciId();
                // A separate context is opened for the department lookup because the context used
                // by LoadLookupsAsync is already disposed.
                await using (var ctx = await _dbContextFactory.CreateDbContextAsync())
                {
                    var kisiselId = await KullaniciDepartmanCozucu.KisiselAsync(ctx, oturumId);
                    // The department id from KisiselAsync is used only when it matches an active
                    // department. Otherwise the selection stays at 0 and the user must choose one.
                    if (kisiselId.HasValue && Departments.Any(x => x.Id == kisiselId.Value))
                        SelectedDepartmentId = kisiselId.Value;
                }
                PageTitle = "Yeni Satınalma Talebi";
                Title = PageTitle;
                // On an exception this line is skipped, and the snapshot keeps whatever it held
                // before.
                _originalSnapshot = CreateSnapshot();
            }
            catch (Exception ex)
            {
                SetError("Veriler yüklenirken hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }
        /// <summary>
        /// Order matters: lookups load first so the pickers hold the items the loaded lines refer
        /// to. The snapshot is taken only after the requisition has filled the form.
        /// </summary>
        public async Task InitializeForEditAsync(int requisitionId)
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            try
            {
                IsNewRecord = false;
                EditingRequisitionId = requisitionId;

                // If the requisition is missing, LoadRequisitionAsync sets an error and returns
                // without throwing, so the steps below still run.
                await LoadLookupsAsync();
                await LoadRequisitionAsync(requisitionId);

                PageTitle = "Talep Düzenle — " + RequisitionNumber;
                Title = PageTitle;
                // Baseline for HasUnsavedChanges; it has to come after LoadRequisitionAsync so the
                // loaded values count as unchanged.
                _originalSnapshot = CreateSnapshot();
            }
            catch (Exception ex)
            {
                SetError("Talep yüklenirken hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Four queries run one after another on the same context, one for each picker. Each
        /// filters to active rows and is sorted for display. Each result replaces its collection
        /// wholesale.
        /// </summary>
        private async Task LoadLookupsAsync()
        {
            // A single context serves all four queries and is disposed when the method returns.
            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // Ürünler (aktif)
            var products = await context.Set<Product>()
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductCode)
                .AsNoTracking()
                .ToListAsync();
            // Because only active products are listed, a stored line that refers to a product
            // deactivated since then won't find it in this list.
            Products = new ObservableCollection<Product>(products);

            // Birimler (aktif)
            var units = await context.Set<Unit>()
                .Where(u => u.IsActive)
                .OrderBy(u => u.UnitCode)
                .AsNoTracking()
                .ToListAsync();
            Units = new ObservableCollection<Unit>(units);

            // Tedarikçiler (MDM.BusinessPartner — Supplier/Both)
            var suppliers = await context.Set<BusinessPartner>()
                .Where(bp => bp.IsActive && (bp.PartnerType == BusinessPartnerType.Supplier || bp.PartnerType == BusinessPartnerType.Both))
                .OrderBy(bp => bp.CompanyName)
                .AsNoTracking()
                .ToListAsync();
            // The supplier query keeps partners of type Supplier or Both.
            Suppliers = new ObservableCollection<BusinessPartner>(suppliers);

            // Departmanlar (aktif)
            var departments = await context.Set<Department>()
                .Where(d => d.IsActive)
                .OrderBy(d => d.DepartmentName)
                .AsNoTracking()
                .ToListAsync();
            Departments = new ObservableCollection<Department>(departments);
        }

        /// <summary>
        /// Loads the header with every line and the entities each line refers to. It copies the
        /// header into the form fields, resolves the requester's display name, and replaces the
        /// lines ordered by LineNumber. Entities are loaded without tracking, so later edits to
        /// these lines touch only memory until SaveAsync rebuilds them.
        /// </summary>
        private async Task LoadRequisitionAsync(int requisitionId)
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            
            // Each Include/ThenInclude pair loads one navigation of Details: product, unit,
            // preferred supplier, and the candidates together with their supplier card.
            var requisition = await context.Set<PurchaseRequisition>()
                .Include(r => r.Details)
                    .ThenInclude(d => d.Product)
                .Include(r => r.Details)
                    .ThenInclude(d => d.Unit)
                .Include(r => r.Details)
                    .ThenInclude(d => d.PreferredSupplier)
                // Tedarikçi adayları + tedarikçi kartı
                .Include(r => r.Details)
                    .ThenInclude(d => d.SupplierCandidates)
                        .ThenInclude(c => c.Supplier)
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.Id == requisitionId);

            // A missing id leaves every field as it was and only sets the error.
            if (requisition is null)
            {
                SetError("Talep bulunamadı!");
                return;
            }

            // Setting the status here also raises the permission notifications through
            // OnRequisitionStatusChanged.
            RequisitionNumber = requisition.RequisitionNumber;
            RequisitionStatus = requisition.Status;
            RequisitionDate = requisition.RequisitionDate;
            RequiredDate = requisition.RequiredDate;
            SelectedPriority = requisition.Priority;
            Purpose = requisition.Purpose;
            Notes = requisition.Notes;
            SelectedDepartmentId = requisition.DepartmentId;
            RejectionReason = requisition.RejectionReason;
            ApprovalDate = requisition.ApprovalDate;

            // Talep sahibinin adı (IgnoreQueryFilters — pasif kullanıcıların adı da görünsün).
            var requester = await context.Users.IgnoreQueryFilters().AsNoTracking()
                .Where(u => u.Id == requisition.RequestedById)
                .Select(u => new { u.FirstName, u.LastName, u.EmployeeId })
                .FirstOrDefaultAsync();
            // Personelsiz ve kişisel birimi olmayan hesap: birim temsili olarak işaretlenir.
            bool temsili = requester != null && requester.EmployeeId == null
                && await KullaniciDepartmanCozucu.KisiselAsync(context, requisition.RequestedById) == null;
            RequestedByName = requester == null ? null
                : (string.Concat(requester.FirstName, " ", requester.LastName).Trim()
                   + (temsili ? "  (personelsiz hesap — birim temsili)" : ""));

            // Lines are ordered by stored LineNumber so the grid shows them in saved sequence.
            EditingDetails = new ObservableCollection<PurchaseRequisitionDetail>(
                requisition.Details.OrderBy(d => d.LineNumber));
            // EstimatedTotal and LineCount read EditingDetails, so they must be re-announced after
            // the collection is replaced.
            OnPropertyChanged(nameof(EstimatedTotal)); 
            OnPropertyChanged(nameof(LineCount));
        }

        // ==================== SATIR İŞLEMLERİ ====================

        [RelayCommand]
        private void AddDetail()
        {
            // A command can still run while the button is disabled, for example through a key
            // binding, so the status rule is checked here as well.
            if (!CanAddRemoveLines) return;
            var nextLine = EditingDetails.Count > 0 ? EditingDetails.Max(d => d.LineNumber) + 1 : 1;
            EditingDetails.Add(new PurchaseRequisitionDetail
            {
                RequisitionId = EditingRequisitionId,
                LineNumber = nextLine,
                RequestedQuantity = 1,
                IsActive = true
            });
            OnPropertyChanged(nameof(EstimatedTotal));
            OnPropertyChanged(nameof(LineCount));
        }

        /// <summary>
        /// Adds a catalogue line and returns false with an error message when the product or unit
        /// id is not positive. Product and Unit objects are looked up in the loaded lists so the
        /// grid can display them; when the id is not in a list, that navigation stays null.
        /// </summary>
        public bool AddDetailWithValues(int productId, decimal quantity, int unitId, decimal estimatedPrice)
        {
            // Returns false without an error message when lines are locked by status.
            if (!CanAddRemoveLines) return false;
            if (productId <= 0)
            {
                SetError("Lütfen bir ürün seçin!");
                return false;
            }
            if (unitId <= 0)
            {
                SetError("Lütfen bir birim seçin!");
                return false;
            }

            ClearError();

            // Max + 1, same as AddDetail; an empty list starts at 1.
            var nextLine = EditingDetails.Count > 0 ? EditingDetails.Max(d => d.LineNumber) + 1 : 1;
            var product = Products.FirstOrDefault(p => p.Id == productId);
            var unit = Units.FirstOrDefault(u => u.Id == unitId);

            // A price of 0 or less stores no unit price. The total is still quantity × price: 3 ×
            // 12.50 gives 37.50, and any quantity × 0 gives 0.
            var detail = new PurchaseRequisitionDetail
            {
                RequisitionId = EditingRequisitionId,
                LineNumber = nextLine,
                ProductId = productId,
                Product = product,
                RequestedQuantity = quantity,
                UnitId = unitId,
                Unit = unit,
                EstimatedUnitPrice = estimatedPrice > 0 ? estimatedPrice : null,
                EstimatedTotal = quantity * estimatedPrice,
                IsActive = true
            };

            EditingDetails.Add(detail);
            OnPropertyChanged(nameof(EstimatedTotal));
            OnPropertyChanged(nameof(LineCount));
            return true;
        }

        /// <summary>
        /// Opens the product picker as a modal dialog and adds one line per picked product, with
        /// quantity 1, the product's base unit and no price. Lines rejected by AddDetailWithValues,
        /// for example a base unit id of 0, are skipped after setting the error message.
        /// </summary>
        [RelayCommand]
        private async Task OpenProductPickerAsync()
        {
            if (!CanAddRemoveLines) return;
            try
            {
                // A new dialog view model is built on each open, so selections from a previous
                // open are not carried over.
                var dialogVm = new ProductPickerDialogViewModel(_dbContextFactory);
                await dialogVm.InitializeAsync();

                var dlg = new ProductPickerDialog { DataContext = dialogVm, Owner = System.Windows.Application.Current?.MainWindow };
                // ShowDialog blocks until the dialog closes; the picked rows are read only after
                // that.
                var dialogResult = dlg.ShowDialog();
                // Lines are added only when the dialog returned true, reported success, and at
                // least one product was picked.
                if (dialogResult != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0) return;

                foreach (var row in dialogVm.PickedProducts)
                {
                    // The return value is ignored, so one failed row does not stop the remaining
                    // rows from being added.
                    AddDetailWithValues(row.ProductId, 1, row.Product.BaseUnitId, 0);
                }
            }
            catch (Exception ex)
            {
                SetError("Ürün seçim penceresi açılırken hata: " + ex.Message);
            }
        }

        [RelayCommand]
        private void RemoveDetail(PurchaseRequisitionDetail? detail)
        {
            // A null parameter comes from a command fired with no row bound; it does nothing.
            if (detail == null || !CanAddRemoveLines) return;
            EditingDetails.Remove(detail);

            // Sıra numaralarını güncelle
            int line = 1;
            // Renumbering sorts by the old LineNumber, not by collection position, so the relative
            // order of lines is kept.
            foreach (var d in EditingDetails.OrderBy(x => x.LineNumber))
            {
                d.LineNumber = line++;
            }
            OnPropertyChanged(nameof(EstimatedTotal));
            OnPropertyChanged(nameof(LineCount));
        }

        /// <summary>Katalog dışı serbest satır: ürün kartı yok, sadece ad+miktar+birim (+isteğe fiyat).</summary>
        public bool AddFreeTextDetailWithValues(string itemName, decimal quantity, int unitId, decimal estimatedPrice)
        {
            // Same as AddDetailWithValues but with no product: the line is identified by the
            // trimmed item name alone.
            if (!CanAddRemoveLines) return false;
            if (string.IsNullOrWhiteSpace(itemName))
            {
                SetError("Serbest satır için bir ad yazın (örn: 10mm somun)!");
                return false;
            }
            if (unitId <= 0)
            {
                SetError("Lütfen bir birim seçin!");
                return false;
            }

            ClearError();

            var nextLine = EditingDetails.Count > 0 ? EditingDetails.Max(d => d.LineNumber) + 1 : 1;
            var unit = Units.FirstOrDefault(u => u.Id == unitId);

            // ProductId stays null, and SaveAsync relies on that together with ItemName to accept
            // a line without a product.
            var detail = new PurchaseRequisitionDetail
            {
                RequisitionId = EditingRequisitionId,
                LineNumber = nextLine,
                ProductId = null,
                ItemName = itemName.Trim(),
                RequestedQuantity = quantity,
                UnitId = unitId,
                Unit = unit,
                EstimatedUnitPrice = estimatedPrice > 0 ? estimatedPrice : null,
                EstimatedTotal = quantity * estimatedPrice,
                IsActive = true
            };

            EditingDetails.Add(detail);
            OnPropertyChanged(nameof(EstimatedTotal));
            OnPropertyChanged(nameof(LineCount));
            return true;
        }

        // ==================== LİNKTEN SATIR EKLE ====================

        // Panodaki metin tek satırlık bir http/https linkiyse onu döner.
        // Başka metinse null — kullanıcıdan link istenir.
        private static string? PanodakiLink()
        {
            // Clipboard access can throw, for example when another process holds the clipboard.
            // Every failure becomes null, and the caller falls back to asking the user.
            try
            {
                if (!System.Windows.Clipboard.ContainsText()) return null;
                string? l = System.Windows.Clipboard.GetText()?.Trim();
                // Blank text, text longer than 1000 characters or text with a line break is not
                // treated as a link.
                if (string.IsNullOrWhiteSpace(l) || l.Length > 1000 || l.Contains('\n')) return null;
                // Only absolute http and https addresses are returned; for example, an ftp address
                // yields null.
                return Uri.TryCreate(l, UriKind.Absolute, out var u)
                    && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? l : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Adds a line built from an online product page. The link comes from the clipboard, or
        /// from an input dialog when the clipboard holds none. Page metadata fills the name, code,
        /// brand, model, description, image and price, and the seller and site are added as
        /// supplier candidates. When no metadata comes back, the line keeps only the link.
        /// </summary>
        [RelayCommand]
        private async Task AddDetailFromLinkAsync()
        {
            if (!CanAddRemoveLines) return;

            // Panoda link varsa doğrudan o kullanılır; yoksa kullanıcıdan istenir
            string? url = PanodakiLink();
            // Only input typed into the dialog is validated here, because PanodakiLink has already
            // checked a clipboard link against the same scheme and length rules.
            if (url == null)
            {
                var msg = new Views.Dialogs.InputDialog(
                    "Online satış sayfasının linkini yapıştırın:",
                    "Linkten Satır Ekle", "", "https://www.trendyol.com/...",
                    isMultiline: true)
                { Owner = System.Windows.Application.Current?.MainWindow };
                if (msg.ShowDialog() != true || string.IsNullOrWhiteSpace(msg.InputValue)) return;
                url = msg.InputValue.Trim();
                // The scheme is checked before the length, so a long non-http text reports the
                // scheme error.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var _u)
                    || (_u.Scheme != Uri.UriSchemeHttp && _u.Scheme != Uri.UriSchemeHttps))
                { SetError("Geçerli bir http/https linki yapıştırın."); return; }
                // The 1000 limit matches the length ProductUrl is cut to in YeniDetay.
                if (url.Length > 1000)
                { SetError("Link 1000 karakteri aşıyor — kısa halini (takip parametresiz) yapıştırın."); return; }
            }

            // IsLoading is set inside the try block so the finally block always clears it, even
            // when the fetch throws.
            try
            {
                IsLoading = true;
                // The result can be null; every field below reads meta through ?. and falls back
                // to null or 0.
                var meta = await _linkService.FetchAsync(url);

                var nextLine = EditingDetails.Count > 0 ? EditingDetails.Max(d => d.LineNumber) + 1 : 1;
                // Prefers the unit whose code is "AD", otherwise the first loaded unit. With no
                // units loaded, UnitId becomes 0, and SaveAsync later rejects the line until a
                // unit is chosen.
                var birim = Units.FirstOrDefault(u => u.UnitCode == "AD") ?? Units.FirstOrDefault();
                // A missing or non-positive price leaves no unit price on the line; with quantity
                // 1, the total equals the fetched price, e.g. 249.90.
                var fiyat = meta?.Price ?? 0;
                var detail = new PurchaseRequisitionDetail
                {
                    RequisitionId = EditingRequisitionId,
                    LineNumber = nextLine,
                    ProductId = null, // katalogda YOK
                    ItemName = meta?.Title,
                    ItemCode = meta?.Code,
                    Brand = meta?.Brand,
                    Model = meta?.Model,
                    Specifications = meta?.Description,
                    ProductUrl = url,
                    ImageUrl = meta?.ImageUrl,
                    RequestedQuantity = 1,
                    UnitId = birim?.Id ?? 0,
                    Unit = birim,
                    EstimatedUnitPrice = fiyat > 0 ? fiyat : null,
                    EstimatedTotal = fiyat,
                    IsActive = true
                };
                // Candidates are added before the line enters the collection, so the grid shows
                // them from the start.
                LinkAdaylariniEkle(detail, meta); // pazaryeri/satıcı aday olarak
                EditingDetails.Add(detail);
                OnPropertyChanged(nameof(EstimatedTotal));
                OnPropertyChanged(nameof(LineCount));

                // Satıcı adı bilgi şeridinde gösterilir
                string? sels = meta?.SellerName ?? meta?.SiteName;
                // Three outcomes: a title guessed from the link path (FromSlug) gets a check-it
                // warning; a title read from the page gets a plain confirmation; no title asks for
                // the name to be filled in by hand. The seller, or else the site name, is appended
                // when known.
                SuccessMessage = meta is { Title: not null }
                    ? (meta.FromSlug
                        ? $"Satır eklendi (ad LİNKTEN TAHMİN edildi — kontrol edin): {meta.Title}" + (sels != null ? " · Satıcı: " + sels : "")
                        : $"Linkten satır eklendi: {meta.Title}" + (sels != null ? " · Satıcı: " + sels : ""))
                    : "Link kaydedildi — bilgiler çekilemedi, satır adını elle doldurun.";
            }
            catch (Exception ex)
            {
                SetError("Linkten ekleme sırasında hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        // Linkten gelen satıcı ve site adını satıra tedarikçi adayı olarak ekler. Satıcı adı
        // site adıyla aynıysa tek aday eklenir; aynı ad (harf katlamalı) iki kez eklenmez.
        private static void LinkAdaylariniEkle(PurchaseRequisitionDetail detail, ProductLinkMetadata? meta)
        {
            // Without metadata there is nothing to propose, and the line keeps its current
            // candidates.
            if (meta == null) return;
            var host = Uri.TryCreate(detail.ProductUrl, UriKind.Absolute, out var lu)
                ? lu.Host.Replace("www.", "") : null;
            // The seller is proposed first and marked preferred, provided no earlier candidate is
            // already preferred.
            Aday(meta.SellerName, meta.SiteName != null ? meta.SiteName + " satıcısı" : "pazaryeri satıcısı", true);
            // Seller and site are compared trimmed and case-insensitively. The site is added only
            // when it differs, and it becomes preferred only when no seller name was given. So
            // seller "A" and site "B" give two candidates with A preferred, while a null seller
            // gives site B as the preferred one.
            if (!string.Equals(meta.SellerName?.Trim(), meta.SiteName?.Trim(), StringComparison.OrdinalIgnoreCase))
                Aday(meta.SiteName, host is not null ? "online — " + host : "online satış sitesi", meta.SellerName == null);

            // Local helper: skips blank names, skips names already present, and appends the rest
            // with the next sort order.
            void Aday(string? ad, string not, bool tercih)
            {
                if (string.IsNullOrWhiteSpace(ad)) return;
                // Duplicates are detected by comparing the Katla form of the new name with the
                // Katla form of each existing company name.
                var katli = CYRIVIA.Domain.Helpers.TurkishText.Katla(ad);
                if (detail.SupplierCandidates.Any(c => CYRIVIA.Domain.Helpers.TurkishText.Katla(c.CompanyName ?? "") == katli)) return;
                // SortOrder is the count before adding, so candidates number 0, 1, 2… in insertion
                // order. A candidate is preferred only when requested and when no earlier
                // candidate holds the flag.
                detail.SupplierCandidates.Add(new RequisitionLineSupplierCandidate
                {
                    CompanyName = ad.Trim(),
                    Note = not,
                    SortOrder = detail.SupplierCandidates.Count,
                    IsPreferred = tercih && !detail.SupplierCandidates.Any(c => c.IsPreferred),
                    IsActive = true,
                });
            }
        }

        /// <summary>
        /// Lets the user replace or clear a line's link. A new valid link is fetched, and its
        /// metadata fills only the fields that are still empty. Values the user typed are never
        /// overwritten.
        /// </summary>
        [RelayCommand]
        private async Task EditLineUrlAsync(PurchaseRequisitionDetail? detail)
        {
            // Returns early for a null row or when the status locks lines.
            if (detail == null || !CanAddRemoveLines) return;
            var msg = new Views.Dialogs.InputDialog(
                "Ürün linki (boş bırakılırsa satırdan kaldırılır):",
                "Satır Linki", detail.ProductUrl ?? "", "https://...", isMultiline: false)
            { Owner = System.Windows.Application.Current?.MainWindow };
            // Cancelling the dialog leaves the line unchanged.
            if (msg.ShowDialog() != true) return;
            string? yeni = msg.InputValue?.Trim();
            // Empty input removes the link; RefreshLine makes the grid redraw the row.
            if (string.IsNullOrWhiteSpace(yeni)) { detail.ProductUrl = null; RefreshLine(detail); return; }
            if (yeni.Length > 1000)
            {
                SetError("Link 1000 karakteri aşıyor — kısa halini (takip parametresiz) yapıştırın.");
                return;
            }
            // Same http/https rule as OpenLineUrl; the parsed Uri is discarded here.
            if (!HttpLinkMi(yeni, out _))
            {
                SetError("Geçerli bir http/https linki yapıştırın.");
                return;
            }
            // The link is stored before the fetch, so it stays on the line even if the metadata
            // fetch fails.
            detail.ProductUrl = yeni;

            // Linkten bilgileri çek; SADECE boş alanları doldur.
            try
            {
                // The finally block below clears IsLoading, redraws the row and re-announces the
                // total on every path.
                IsLoading = true;
                var meta = await _linkService.FetchAsync(yeni);
                if (meta != null)
                {
                    // The name is filled only for free-text lines; a catalogue line keeps the
                    // product's identity.
                    if (detail.ProductId == null && string.IsNullOrWhiteSpace(detail.ItemName))
                        detail.ItemName = meta.Title;
                    if (string.IsNullOrWhiteSpace(detail.ItemCode)) detail.ItemCode = meta.Code;
                    if (string.IsNullOrWhiteSpace(detail.Brand)) detail.Brand = meta.Brand;
                    if (string.IsNullOrWhiteSpace(detail.Model)) detail.Model = meta.Model;
                    if (string.IsNullOrWhiteSpace(detail.Specifications)) detail.Specifications = meta.Description;
                    // The price is taken only when the line has none and the page has a positive
                    // one. The total is then recomputed, e.g. quantity 5 at 20.00 gives 100.00.
                    if ((detail.EstimatedUnitPrice ?? 0) == 0 && (meta.Price ?? 0) > 0)
                    {
                        detail.EstimatedUnitPrice = meta.Price;
                        detail.EstimatedTotal = detail.RequestedQuantity * meta.Price!.Value;
                    }
                    if (string.IsNullOrWhiteSpace(detail.ImageUrl)) detail.ImageUrl = meta.ImageUrl;
                    // Pazaryeri/satıcı listesi yoksa şimdi öner
                    if (detail.SupplierCandidates.Count == 0) LinkAdaylariniEkle(detail, meta);
                }
            }
            finally { IsLoading = false; RefreshLine(detail); OnPropertyChanged(nameof(EstimatedTotal)); }
        }

        /// <summary>
        /// Opens the candidate editor for one line. When the dialog is saved, it replaces the
        /// line's candidates and purchase notes in place. When the requisition can no longer be
        /// saved, the dialog opens read-only.
        /// </summary>
        [RelayCommand]
        private void EditSupplierCandidates(PurchaseRequisitionDetail? detail)
        {
            // No status check happens here, so the dialog also opens for locked requisitions, in
            // read-only mode.
            if (detail == null) return;
            // Candidates can be changed only where the requisition itself can still be saved.
            var dialogVm = new Dialogs.RequisitionSupplierCandidatesDialogViewModel(
                _dbContextFactory, Suppliers, detail.SupplierCandidates, detail.PurchaseNotes, isReadOnly: !CanSave);
            // The dialog receives the loaded supplier list and the line's current candidates.
            var dlg = new Views.Dialogs.RequisitionSupplierCandidatesDialog { DataContext = dialogVm, Owner = System.Windows.Application.Current?.MainWindow };
            // Closing without saving keeps the original candidates untouched.
            if (dlg.ShowDialog() != true || !dialogVm.WasSaved) return;
            var adaylar = dialogVm.BuildResult();
            // The existing collection is cleared and refilled, not replaced, so the line keeps the
            // same collection object.
            detail.SupplierCandidates.Clear();
            foreach (var c in adaylar) detail.SupplierCandidates.Add(c);
            detail.PurchaseNotes = dialogVm.PurchaseNotes;
            RefreshLine(detail);
        }

        /// <summary>
        /// Opens the line's link in the default browser through the shell.
        /// </summary>
        [RelayCommand]
        private void OpenLineUrl(PurchaseRequisitionDetail? detail)
        {
            // A line without a link does nothing and shows no error.
            if (string.IsNullOrWhiteSpace(detail?.ProductUrl)) return;
            // Text saved before the check, or edited elsewhere, is validated again here before it
            // reaches the shell.
            if (!HttpLinkMi(detail.ProductUrl, out var link))
            {
                SetError("Link açılamadı: yalnız http/https linkleri açılabilir.");
                return;
            }
            try
            {
                // UseShellExecute lets the operating system pick the handler for the address;
                // AbsoluteUri passes the normalized form of the link.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SetError("Link açılamadı: " + ex.Message);
            }
        }

        // Metin mutlak bir http/https adresiyse true döner.
        private static bool HttpLinkMi(string? metin, out Uri link)
        {
            // The out value is null whenever the method returns false; callers read it only after
            // a true result.
            link = null!;
            if (!Uri.TryCreate(metin, UriKind.Absolute, out var u)) return false;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
            link = u;
            return true;
        }

		/// <summary>
		/// Forces the grid to redraw a row whose fields changed in place. The item is removed and
		/// re-inserted at the same index, so the collection raises remove and add notifications.
		/// </summary>
		private void RefreshLine(PurchaseRequisitionDetail hedef)
		{
			var idx = EditingDetails.IndexOf(hedef);
			if (idx < 0) return;
			// Checked before removal, because the row's selection can be lost when it leaves the
			// collection.
			bool secili = ReferenceEquals(SelectedDetail, hedef);
			// An item not in the collection was already rejected above, so the index is valid
			// here.
			EditingDetails.RemoveAt(idx);
			EditingDetails.Insert(idx, hedef);
			// Reassigning the selection runs OnSelectedDetailChanged, which reloads the purchase
			// history for that row.
			if (secili) SelectedDetail = hedef;
		}

        // ==================== FİYAT GEÇMİŞİ ====================
        // Seçili satırın daha önceki alım/fiyat/anlaşma/talep bilgisi.
        [ObservableProperty]
        private PurchaseRequisitionDetail? _selectedDetail;

        /// <summary>
        /// Result of the last history lookup; null while loading, before the first lookup, or with
        /// no row selected.
        /// </summary>
        [ObservableProperty]
        private PurchaseHistoryInfo? _historyInfo;

        /// <summary>
        /// Set only after the 300 ms delay, so quick row changes do not flash a loading indicator.
        /// </summary>
        [ObservableProperty]
        private bool _isHistoryLoading;

        /// <summary>
        /// Tracks the newest history request so that older requests can be cancelled and their
        /// results ignored.
        /// </summary>
        private System.Threading.CancellationTokenSource? _historyCts;

        /// <summary>
        /// Raised from OnSelectedDetailChanged, along with HistoryTitle.
        /// </summary>
        public bool HasSelectedDetail => SelectedDetail != null;
        public bool HistoryHasAny => HistoryInfo?.HasAny ?? false;
        /// <summary>
        /// Empty means a lookup finished and found nothing, unlike null, which means no result yet.
        /// </summary>
        public bool HistoryIsEmpty => HistoryInfo != null && !HistoryInfo.HasAny;
        public bool HistoryHasLastPurchase => HistoryInfo?.LastPurchase != null;
        /// <summary>
        /// Each count check yields false when HistoryInfo is null, because comparing a null int to
        /// 0 with &gt; is false.
        /// </summary>
        public bool HistoryHasPriceHistory => HistoryInfo?.PriceHistory.Count > 0;
        public bool HistoryHasAgreements => HistoryInfo?.Agreements.Count > 0;
        public bool HistoryHasPreviousReqs => HistoryInfo?.PreviousRequisitions.Count > 0;
        public string HistoryTitle => SelectedDetail != null
            ? "ⓘ Daha önce alındı mı? — " + SelectedDetail.DisplayName
            : "";

        /// <summary>
        /// Each selection change starts a new history lookup without awaiting it; LoadHistoryAsync
        /// itself cancels the previous one.
        /// </summary>
        partial void OnSelectedDetailChanged(PurchaseRequisitionDetail? value)
        {
            OnPropertyChanged(nameof(HasSelectedDetail));
            OnPropertyChanged(nameof(HistoryTitle));
            // The discard is intentional: errors are handled inside LoadHistoryAsync.
            _ = LoadHistoryAsync(value);
        }

        partial void OnHistoryInfoChanged(PurchaseHistoryInfo? value)
        {
            OnPropertyChanged(nameof(HistoryHasAny));
            OnPropertyChanged(nameof(HistoryIsEmpty));
            OnPropertyChanged(nameof(HistoryHasLastPurchase));
            OnPropertyChanged(nameof(HistoryHasPriceHistory));
            OnPropertyChanged(nameof(HistoryHasAgreements));
            OnPropertyChanged(nameof(HistoryHasPreviousReqs));
        }

        /// <summary>
        /// Debounced lookup of earlier purchases for one line. Catalogue lines are queried by
        /// product id, free-text lines by item name. A newer call cancels this one, and only the
        /// newest call may publish its result or clear the loading flag.
        /// </summary>
        private async Task LoadHistoryAsync(PurchaseRequisitionDetail? detail)
        {
            // Cancelling the previous token stops its delay or query, so it cannot publish a
            // result after this one starts.
            _historyCts?.Cancel();
            // The token source is kept in a local as well, so the checks below compare against
            // this call's own request even after a newer call replaces the field.
            var cts = _historyCts = new System.Threading.CancellationTokenSource();
            // The old result is cleared before the null check, so deselecting a row also empties
            // the panel.
            HistoryInfo = null;
            if (detail == null) return;
            try
            {
                // If another selection arrives within 300 ms, this delay throws
                // OperationCanceledException and no query is sent.
                await Task.Delay(300, cts.Token); // hızlı satır değişiminde gereksiz sorgu olmasın
                IsHistoryLoading = true;
                PurchaseHistoryInfo info = detail.ProductId != null
                    ? await _historyService.GetForProductAsync((int)detail.ProductId, cts.Token)
                    : await _historyService.GetForFreeTextAsync(detail.ItemName ?? "", cts.Token);
                // A request cancelled while the query ran completes without overwriting the newer
                // request's result.
                if (!cts.IsCancellationRequested) HistoryInfo = info;
            }
            catch (OperationCanceledException) { }
            catch { }
            finally { if (ReferenceEquals(_historyCts, cts)) IsHistoryLoading = false; }
        }

        /// <summary>
        /// Validates the form, then writes it in one of two ways. A new record gets a number from
        /// DocSequence and is saved inside a transaction together with its lines. An existing draft
        /// gets its header updated and all of its lines deleted and re-added. Both paths reload the
        /// requisition from the database and take a new snapshot so the form matches what was
        /// stored.
        /// </summary>
        [RelayCommand]
        private async Task SaveAsync()
        {
            // Checked again here, even though the button's state follows CanSave.
            if (!CanSave) return;

            ClearError();
            SuccessMessage = null;
            
            // Validasyon
            if (EditingDetails.Count == 0)
            {
                SetError("En az bir talep satırı eklemelisiniz!");
                return;
            }
            // İhtiyaç tarihi talep tarihinden önce olamaz.
            if (RequiredDate < RequisitionDate)
            {
                SetError("İhtiyaç tarihi, talep tarihinden önce olamaz!");
                return;
            }
            // Department 0 means nothing was picked; InitializeForNewAsync leaves it at 0 when the
            // user's own department is not found.
            if (SelectedDepartmentId <= 0)
            {
                SetError("Talep eden birim seçiniz!");
                return;
            }

            // Lines are checked in collection order, and the first failing line stops the save,
            // naming its LineNumber in the message.
            foreach (var detail in EditingDetails)
            {
                if (detail.ProductId == null && string.IsNullOrWhiteSpace(detail.ItemName))
                {
                    SetError($"{detail.LineNumber}. satırda ürün seçin ya da serbest ad yazın!");
                    return;
                }

                // Catches lines added from a link when no unit was available, because those get
                // UnitId 0.
                if (detail.UnitId <= 0)
                {
                    SetError($"{detail.LineNumber}. satırda birim seçin!");
                    return;
                }

                // Zero and negative quantities are rejected.
                if (detail.RequestedQuantity <= 0)
                {
                    SetError($"{detail.LineNumber}. satırda miktar 0'dan büyük olmalı!");
                    return;
                }
            }
            
            // Every return inside this try still runs the finally block, which clears IsLoading.
            try
            {
                IsLoading = true;
                // The context is disposed when the method ends, after any transaction opened on
                // it.
                await using var context = await _dbContextFactory.CreateDbContextAsync();
                
                if (IsNewRecord)
                {
                    // Numara, başlık ve satırlar tek transaction içinde yazılır.
                    await using var tx = await context.Database.BeginTransactionAsync();

                    // The number comes from DocSequence inside the transaction, so it is part of
                    // the same database transaction as the header and lines.
                    var number = await DocSequence.NextAsync(context, "TAL");

                    // New requisitions are always stored as Draft, with the signed-in user as
                    // requester.
                    var requisition = new PurchaseRequisition
                    {
                        RequisitionNumber = number,
                        RequisitionDate = RequisitionDate,
                        RequiredDate = RequiredDate,
                        Status = RequisitionStatus.Draft,
                        Priority = SelectedPriority,
                        Purpose = Purpose,
                        Notes = Notes,
                        RequestedById = OturumKullaniciId(),
                        DepartmentId = SelectedDepartmentId,
                        IsActive = true
                    };
                    
                    // Saved here on its own so the database assigns requisition.Id, which the
                    // lines below need as their foreign key.
                    context.Set<PurchaseRequisition>().Add(requisition);
                    // If a later step throws before the commit, disposing the uncommitted
                    // transaction rolls back this header as well.
                    await context.SaveChangesAsync();
                    
                    // detay ekle
                    int line = 1;
                    // Lines are renumbered 1..n in collection order, whatever LineNumber they
                    // carried in memory.
                    foreach (var detail in EditingDetails)
                    {
                        context.Set<PurchaseRequisitionDetail>().Add(YeniDetay(detail,requisition.Id, line++));
                    }

                    // Called before the final SaveChangesAsync and the commit.
                    context.Denetle(
                        "SatinAlma", "Create", "PurchaseRequisition", requisition.Id,
                        $"Satınalma talebi oluşturuldu: {requisition.RequisitionNumber} ({EditingDetails.Count} satır)",
                        requisition.RequisitionNumber, "INFO");
                    
                    await context.SaveChangesAsync();
                    // The commit makes the number, the header and the lines visible together.
                    await tx.CommitAsync();

                    // Switching to edit mode here makes later saves take the update path.
                    IsNewRecord = false;
                    EditingRequisitionId = requisition.Id;

                    // The requisition is reloaded so the form shows the stored number and the new
                    // entities, not the unsaved copies.
                    await LoadRequisitionAsync(requisition.Id);

                    PageTitle = "Talep Düzenle — " + RequisitionNumber;
                    Title = PageTitle;
                    // The snapshot is taken after the reload, so the saved state counts as clean.
                    _originalSnapshot = CreateSnapshot();
                    SuccessMessage = "Talep başarıyla oluşturuldu!";
                }
                else
                {
                    // This query is tracked, unlike the form's copy, so the header edits below are
                    // written on SaveChangesAsync.
                    var requisition = await context.Set<PurchaseRequisition>()
                        .Include(r => r.Details)
                        .FirstOrDefaultAsync(r => r.Id == EditingRequisitionId);

                    if (requisition is null)
                    {
                        SetError("Talep bulunamadı!");
                        return;
                    }

                    // Bu arada durum değiştiyse (onaya gönderildi/onaylandı) taslak olmayan
                    // talebin satırları silinmesin; form tazelenir.
                    if (requisition.Status != RequisitionStatus.Draft)
                    {
                        SetError("Talep durumu değişmiş — yalnız taslak talepler düzenlenebilir. Form tazelendi.");
                        await LoadRequisitionAsync(EditingRequisitionId);
                        _originalSnapshot = CreateSnapshot();
                        return;
                    }

                    // Başlık güncelle
                    requisition.RequiredDate = RequiredDate;
                    // RequisitionDate and Status are not copied back, so an update keeps the
                    // stored request date and the draft status.
                    requisition.Priority = SelectedPriority;
                    requisition.Purpose = Purpose;
                    requisition.Notes = Notes;
                    // Keeps the stored department when the selection is not positive; the
                    // validation above has already required a positive one.
                    requisition.DepartmentId = SelectedDepartmentId > 0 ? SelectedDepartmentId : requisition.DepartmentId;
                    
                    // Eski detayları sil
                    context.Set<PurchaseRequisitionDetail>().RemoveRange(requisition.Details);
                    
                    // Yeni detayları ekle
                    int line = 1;
                    // Every line is inserted as a new entity built by YeniDetay, so line ids
                    // change on each save.
                    foreach (var detail in EditingDetails)
                    {
                        context.Set<PurchaseRequisitionDetail>().Add(YeniDetay(detail,requisition.Id, line++));
                    }

                    // Called before SaveChangesAsync, so it is saved in the same call as the
                    // header and line changes.
                    context.Denetle(
                        "SatinAlma", "Update", "PurchaseRequisition", requisition.Id,
                        $"Satınalma talebi güncellendi: {requisition.RequisitionNumber} ({EditingDetails.Count} satır)",
                        requisition.RequisitionNumber, "INFO");

                    // The delete of the old lines and the insert of the new ones go to the
                    // database in this single SaveChangesAsync call.
                    await context.SaveChangesAsync();

                    // The lines are reloaded so EditingDetails holds the newly stored rows and
                    // their new LineNumbers.
                    await LoadRequisitionAsync(EditingRequisitionId);
                    _originalSnapshot = CreateSnapshot();
                    SuccessMessage = "Talep başarıyla güncellendi!";
                }

                // Clears the message after 3 seconds. The continuation runs off the UI thread, so
                // the property is set through the application dispatcher.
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

        // Kolon uzunluğunu aşan metin kaydı bozmasın diye kırpılır
        private static string? Kirp(string? s, int max) => s == null || s.Length <= max ? s : s[..max];

        // Satır + tedarikçi adayları (ID'siz YENİ varlıklar — aynı ekleme yolu)
        private static PurchaseRequisitionDetail YeniDetay(PurchaseRequisitionDetail d, int requisitionId, int lineNumber)
        {
            // Copies one in-memory line into a new entity with no id, ready to insert. It is also
            // where the stored total is recomputed and text is cut to its maximum stored length.
            // For example, a 1200-character URL keeps its first 1000 characters, and 4 at 2.50
            // stores a total of 10.00.
            var satir = new PurchaseRequisitionDetail
            {
                RequisitionId = requisitionId,
                LineNumber = lineNumber,
                ProductId = d.ProductId,
                ItemName = d.ProductId == null ? Kirp(d.ItemName?.Trim(), 300) : null,
                ItemCode = Kirp(d.ItemCode, 100),
                Brand = Kirp(d.Brand, 100),
                Model = Kirp(d.Model, 100),
                PurchaseNotes = Kirp(d.PurchaseNotes, 1000),
                ProductUrl = Kirp(d.ProductUrl, 1000),
                ImageUrl = Kirp(d.ImageUrl, 1000),
                RequestedQuantity = d.RequestedQuantity,
                UnitId = d.UnitId,
                EstimatedUnitPrice = d.EstimatedUnitPrice,
                EstimatedTotal = d.RequestedQuantity * (d.EstimatedUnitPrice ?? 0),
                Specifications = d.Specifications,
                Notes = d.Notes,
                IsActive = true
            };
            // Tedarikçi adayları (sıra numaraları yeniden verilir)
            int sortOrder = 0;
            // Candidates are copied as new entities in their old SortOrder and renumbered 0, 1,
            // 2…, which closes any gaps left by edits.
            foreach (var c in d.SupplierCandidates.OrderBy(c => c.SortOrder))
            {
                satir.SupplierCandidates.Add(new RequisitionLineSupplierCandidate
                {
                    SupplierId = c.SupplierId,
                    SupplierContactId = c.SupplierContactId,
                    CompanyName = c.CompanyName,
                    ContactName = c.ContactName,
                    Phone = c.Phone,
                    Email = c.Email,
                    Note = c.Note,
                    SortOrder = sortOrder++,
                    IsPreferred = c.IsPreferred,
                    IsActive = true,
                });
            }
            // Tercihli adayın tedarikçisi; yoksa satırdaki eski seçim (pozitifse)
            var tercih = satir.SupplierCandidates.FirstOrDefault(c => c.IsPreferred);
            // The preferred candidate's SupplierId wins. When no candidate is preferred, or the
            // preferred candidate has no SupplierId, the line's earlier supplier is kept if it is
            // positive; otherwise none is stored.
            satir.PreferredSupplierId = tercih?.SupplierId
                ?? (d.PreferredSupplierId > 0 ? d.PreferredSupplierId : null);
            return satir;
        }

        /// <summary>
        /// Sends a saved draft for approval through the approval service, then mirrors the new
        /// status locally without reloading.
        /// </summary>
        [RelayCommand]
        private async Task SubmitRequisitionAsync()
        {
            // CanSubmit requires a stored draft.
            if (!CanSubmit) return;

            // Kaydedilmemiş değişiklik varsa önce kaydedilmeli
            if (HasUnsavedChanges()) { SetError("Kaydedilmemiş değişiklikler var — önce Kaydet'e basın, sonra gönderin."); return; }

            // Any exception from the service is shown as an error, and the status stays unchanged.
            try
            {
                IsLoading = true;
                ClearError();

                // The service receives only the id, so it works on the stored record; this is why
                // unsaved edits block submission above.
                var result = await _approvalService.SubmitAsync(EditingRequisitionId, OturumKullaniciId());
                if (!result.IsSuccess)
                {
                    SetError(result.ErrorMessage ?? "Gönderme başarısız.");
                    return;
                }

                // Setting the status locally re-announces the Can* flags, so editing is locked
                // right away.
                RequisitionStatus = RequisitionStatus.Submitted;
                _originalSnapshot = CreateSnapshot();
                SuccessMessage = "Talep onaya gönderildi!";
                _ = Task.Delay(3000).ContinueWith(_ =>
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
            }
            catch (Exception ex)
            {
                SetError("Gönderme sırasında hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Approves a submitted requisition for a user who holds the approve flag, then updates the
        /// local status and approval date.
        /// </summary>
        [RelayCommand]
        private async Task ApproveRequisitionAsync()
        {
            // CanApprove combines the stored status with the signed-in user's approve permission.
            if (!CanApprove) return;

            try
            {
                IsLoading = true;
                ClearError();

                // When the service reports failure, its message is shown and the status stays
                // Submitted.
                var result = await _approvalService.ApproveAsync(EditingRequisitionId, OturumKullaniciId());
                if (!result.IsSuccess)
                {
                    SetError(result.ErrorMessage ?? "Onaylama başarısız.");
                    return;
                }

                RequisitionStatus = RequisitionStatus.Approved;
                // The local approval time is shown without reloading the record.
                ApprovalDate = DateTime.Now;
                _originalSnapshot = CreateSnapshot();
                SuccessMessage = "Talep onaylandı!";
                _ = Task.Delay(3000).ContinueWith(_ =>
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
            }
            catch (Exception ex)
            {
                SetError("Onaylama sırasında hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Asks for a rejection reason, then rejects the submitted requisition through the approval
        /// service.
        /// </summary>
        [RelayCommand]
        private async Task RejectRequisitionAsync()
        {
            if (!CanReject) return;

            // The dialog is marked required; the check below also refuses a blank reason.
            var dialog = new Views.Dialogs.InputDialog(
                "Talebin red gerekçesini yazın:",
                "Talebi Reddet",
                defaultValue: "",
                placeholder: "Örn: Bütçe dışı / alternatif ürün mevcut...",
                isMultiline: true,
                isRequired: true)
            { Owner = System.Windows.Application.Current?.MainWindow };
            // Cancelling or entering only whitespace leaves the requisition unchanged.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputValue)) return;

            try
            {
                IsLoading = true;
                ClearError();

                // The reason is passed to the service as typed.
                var result = await _approvalService.RejectAsync(EditingRequisitionId, OturumKullaniciId(), dialog.InputValue);
                if (!result.IsSuccess)
                {
                    SetError(result.ErrorMessage ?? "Reddetme başarısız.");
                    return;
                }

                RequisitionStatus = RequisitionStatus.Rejected;
                // The local copy of the reason is trimmed for display.
                RejectionReason = dialog.InputValue.Trim();
                _originalSnapshot = CreateSnapshot();
                SuccessMessage = "Talep reddedildi.";
                _ = Task.Delay(3000).ContinueWith(_ =>
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
            }
            catch (Exception ex)
            {
                SetError("Reddetme sırasında hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Deletes a stored draft with its lines after re-checking the stored status, then returns
        /// to the list.
        /// </summary>
        [RelayCommand]
        private async Task DeleteRequisitionAsync()
        {
            if (!CanDelete) return;

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _dbContextFactory.CreateDbContextAsync();
                // The details are loaded tracked so they can be removed together with the header.
                var requisition = await context.Set<PurchaseRequisition>()
                    .Include(r => r.Details)
                    .FirstOrDefaultAsync(r => r.Id == EditingRequisitionId);

                if (requisition is null) { SetError("Talep bulunamadı!"); return; }
                // If the status changed since the form was loaded, deletion is refused and the
                // form is reloaded to show the current status.
                if (requisition.Status != RequisitionStatus.Draft)
                {
                    SetError("Talep artık taslak değil — silinemez. Form tazelendi.");
                    await LoadRequisitionAsync(EditingRequisitionId);
                    _originalSnapshot = CreateSnapshot();
                    return;
                }

                // Lines are removed explicitly before the header, in the same SaveChangesAsync
                // call.
                context.Set<PurchaseRequisitionDetail>().RemoveRange(requisition.Details);
                context.Set<PurchaseRequisition>().Remove(requisition);

                context.Denetle(
                    "SatinAlma", "Delete", "PurchaseRequisition", requisition.Id,
                    $"Satınalma talebi silindi: {requisition.RequisitionNumber} (taslak)",
                    requisition.RequisitionNumber, "WARN");

                // Navigation runs only after a successful save; on an exception the form stays
                // open with the error shown.
                await context.SaveChangesAsync();
                // No snapshot is retaken, because the form is left right away.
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
        /// Back button: with unsaved changes it opens the confirmation modal and defers the
        /// navigation; otherwise it leaves immediately.
        /// </summary>
        [RelayCommand]
        private void GoBack()
        {
            // Always false before the first snapshot, so a form that failed to load leaves without
            // asking.
            if (HasUnsavedChanges())
            {
                RequestLeave(NavigateBackToList);
                return;
            }
            NavigateBackToList();
        }

        /// <summary>
        /// Asks the main view model to show the purchase request list; it is resolved per call from
        /// the service provider.
        /// </summary>
        private void NavigateBackToList()
        {
            // Liste sayfasına geri dön
            _serviceProvider.GetRequiredService<MainViewModel>().NavigateToPurchaseRequestsCommand.Execute(null);
        }
    }
}
