/*
 * Backs the create/edit form for a production routing: a header record plus an ordered grid of
 * operation rows. InitializeAsync fills the active product, BOM and work-center lists. It then
 * either copies an existing routing and its operations into detached objects or builds a new
 * default routing, and records a fingerprint of the form. The grid commands add, remove and
 * reorder rows while the computed totals refresh through property-change notifications. SaveAsync
 * validates, writes the header and reconciles the operation rows inside one transaction, then
 * clears the fingerprint and navigates back; leaving without saving goes through RequestLeave,
 * which asks for confirmation when the fingerprint has changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Rota Oluştur/Düzenle (Master-Detail).
/// Üst: Rota (Routing) başlık alanları; Alt: Operasyonlar grid'i
/// (WorkCenter dropdown + SetupTime/RunTime/WaitTime/MoveTime/QueueTime).
/// Kaydet: Routing upsert + RoutingOperation eşleme (silinen sil, mevcut güncelle, yeni ekle);
/// TotalSetupTime/TotalRunTime/TotalLeadTime toplamları kayıt sırasında hesaplanır.
/// </summary>
public partial class CreateEditRoutingViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Each load and save creates and disposes its own short-lived context, so no entity is tracked
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; used only to resolve MainViewModel for navigation, and when it is null, navigating
    /// back does nothing.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    [ObservableProperty] private bool _isEditMode;

    /// <summary>
    /// Detached header bound to the form; SaveAsync copies its fields onto a tracked entity or a
    /// new instance, and it never goes to the context itself.
    /// </summary>
    [ObservableProperty] private Routing _editingRouting = new();
    /// <summary>
    /// Grid rows; Id 0 marks a row not yet stored, and a positive Id links the row to an existing
    /// RoutingOperation during save.
    /// </summary>
    [ObservableProperty] private ObservableCollection<RoutingOperationRow> _operations = [];
    [ObservableProperty] private RoutingOperationRow? _selectedOperation;

    [ObservableProperty] private ObservableCollection<Product> _products = [];
    [ObservableProperty] private ObservableCollection<BillOfMaterials> _bOMs = [];
    [ObservableProperty] private ObservableCollection<WorkCenter> _workCenters = [];

    public CreateEditRoutingViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider? serviceProvider = null) : base("Yeni Rota", "İş merkezi rotası ve operasyonları", "Routes")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    public override string RequiredPermissionCode => "PROD.ROUTINGS.MANAGE";

    /// <summary>Durum dropdown kaynağı.</summary>
    public List<EnumDisplayItem<RoutingStatus>> StatusOptions => EnumHelper.GetDisplayItems<RoutingStatus>();

    /// <summary>Operasyonların toplam setup + süre (dk) toplamı (üst kart).</summary>
    public decimal ToplamSetup => Operations.Sum(o => o.SetupTime);
    /// <summary>
    /// Run, wait, move and queue times are summed together; setup is kept separate in ToplamSetup.
    /// </summary>
    public decimal ToplamSure => Operations.Sum(o => o.RunTime + o.WaitTime + o.MoveTime + o.QueueTime);

    /// <summary>Toplam temin süresi (gün) = (Setup + Süre) / 480 dk (8 saatlik gün).</summary>
    public decimal ToplamTeminGun => (ToplamSetup + ToplamSure) / (8 * 60m);

    /// <summary>Aktif ürünler + BOM + iş merkezleri dropdown'ları yükle.</summary>
    public async Task InitializeAsync(int id = 0)
    {
        // Any exception is shown through SetError, and IsLoading is reset in every case by the
        // finally block.
        try
        {
            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // Only active records fill the dropdowns, so a routing that refers to an inactive
            // product, BOM or work center shows no match for that value.
            Products = new(await ctx.Products.AsNoTracking().Where(p => p.IsActive)
                .OrderBy(p => p.ProductName).ToListAsync());
            BOMs = new(await ctx.BillOfMaterials.AsNoTracking().Where(b => b.IsActive)
                .OrderBy(b => b.BOMCode).ToListAsync());
            WorkCenters = new(await ctx.WorkCenters.AsNoTracking().Where(wc => wc.IsActive)
                .OrderBy(wc => wc.Code).ToListAsync());

            // The grid is cleared before the branch so re-initialising the page never appends to
            // old rows.
            Operations.Clear();

            if (id > 0)
            {
                var routing = await ctx.Routings.AsNoTracking()
                    .Include(r => r.Operations)
                    .FirstOrDefaultAsync(r => r.Id == id);
                // On a missing Id the method returns before CaptureSnapshot, so the snapshot is
                // left as it was.
                if (routing == null) { SetError("Rota bulunamadı (Id " + id + ")."); return; }
                // Only header fields are copied into a new detached instance; the loaded
                // operations go into grid rows instead of EditingRouting.Operations.
                EditingRouting = new Routing
                {
                    Id = routing.Id,
                    Code = routing.Code,
                    Name = routing.Name,
                    Description = routing.Description,
                    ProductId = routing.ProductId,
                    Version = routing.Version,
                    ValidFrom = routing.ValidFrom,
                    ValidTo = routing.ValidTo,
                    Status = routing.Status,
                    BOMId = routing.BOMId,
                    Notes = routing.Notes,
                    IsActive = routing.IsActive
                };
                // Rows are added in Sequence order, which the move commands rely on to keep list
                // position and Sequence aligned.
                foreach (var op in routing.Operations.Where(o => !o.IsDeleted).OrderBy(o => o.Sequence))
                    Operations.Add(RowOlustur(op));
                IsEditMode = true;
                PageTitle = routing.Code + " — " + routing.Name;
            }
            else
            {
                // The default code is a timestamp to the second; uniqueness is not checked here
                // but only by the query in SaveAsync.
                EditingRouting = new Routing
                {
                    Code = "RT-" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                    Name = string.Empty,
                    Version = "1.0",
                    Status = RoutingStatus.Active,
                    ValidFrom = DateTime.Today,
                    IsActive = true
                };
                IsEditMode = false;
                PageTitle = "Yeni Rota";
            }

            // Raises change notifications for the totals, since the Operations collection was
            // filled in place.
            ToplamlariTazele();
            // Records the loaded state as the baseline that HasUnsavedWork compares against.
            CaptureSnapshot();
        }
        catch (Exception ex) { SetError("Sayfa hazırlanırken hata: " + ex.Message); }
        finally { IsLoading = false; }
    }

    /// <summary>Grid satırını yeni veya mevcut operasyondan üretir.</summary>
    private RoutingOperationRow RowOlustur(RoutingOperation? op = null)
    {
        // For a new row, Sequence is 10 above the highest existing one, for example rows 10, 20,
        // 30 give 40 and the code OP-040; an empty grid starts at 10.
        var row = op != null
            ? new RoutingOperationRow
            {
                Id = op.Id,
                Sequence = op.Sequence,
                OperationCode = op.OperationCode,
                OperationName = op.OperationName,
                Description = op.Description,
                WorkCenterId = op.WorkCenterId,
                AlternateWorkCenterId = op.AlternateWorkCenterId,
                SetupTime = op.SetupTime,
                RunTime = op.RunTime,
                WaitTime = op.WaitTime,
                MoveTime = op.MoveTime,
                QueueTime = op.QueueTime,
                BatchSize = op.BatchSize,
                ScrapRate = op.ScrapRate,
                LaborCost = op.LaborCost,
                MachineCost = op.MachineCost,
                OverheadCost = op.OverheadCost,
                IsSubcontracted = op.IsSubcontracted,
                SubcontractorId = op.SubcontractorId,
                RequiresInspection = op.RequiresInspection,
                Notes = op.Notes
            }
            : new RoutingOperationRow
            {
                Sequence = Operations.Count > 0 ? Operations.Max(o => o.Sequence) + 10 : 10,
                BatchSize = 1,
                WorkCenterId = WorkCenters.FirstOrDefault()?.Id ?? 0
            };

        // Yeni satırın kodu: OP-{seq:D3}
        if (op == null)
            row.OperationCode = $"OP-{row.Sequence:D3}";

        // Toplamların otomatik yenilenmesi için callback
        row.SureDegisti = ToplamlariTazele;

        // Both existing and new rows get the callback, so edits to any row's times refresh the
        // totals.
        return row;
    }

    /// <summary>Toplam setup + süre property'lerinin UI grid'ini yenile.</summary>
    private void ToplamlariTazele()
    {
        // The totals are computed properties with no backing field, so each must be announced by
        // name to update the UI.
        OnPropertyChanged(nameof(ToplamSetup));
        OnPropertyChanged(nameof(ToplamSure));
        OnPropertyChanged(nameof(ToplamTeminGun));
    }

    [RelayCommand]
    private void AddOperation()
    {
        // The new row's WorkCenterId defaults to the first loaded work center, or 0 when none
        // exist, which SaveAsync then rejects.
        Operations.Add(RowOlustur());
        ToplamlariTazele();
    }

    [RelayCommand]
    private void RemoveOperation()
    {
        // Only reports an error; nothing is removed when no row is selected.
        if (SelectedOperation == null)
        {
            SetError("Silinecek operasyonu seçin.");
            return;
        }
        // The row leaves only the grid here; its stored record, if any, is deleted during
        // SaveAsync because its Id is no longer present.
        Operations.Remove(SelectedOperation);
        ToplamlariTazele();
    }

    [RelayCommand]
    private void MoveOperationUp()
    {
        var op = SelectedOperation;
        if (op == null) return;
        var i = Operations.IndexOf(op);
        // Index 0 means the row is already first, and -1 means the selection is not in the list.
        if (i <= 0) return;

        // Sequence swap
        (Operations[i - 1].Sequence, op.Sequence) = (op.Sequence, Operations[i - 1].Sequence);
        // After the Sequence values are swapped, the row moves one place up, so with rows 10, 20,
        // 30 and the third selected, the order becomes 10, 20 (moved row), 30 and stays sorted;
        // totals need no refresh since the set of rows is unchanged.
        Operations.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveOperationDown()
    {
        var op = SelectedOperation;
        if (op == null) return;
        var i = Operations.IndexOf(op);
        // Stops at the last row or when the selection is not found.
        if (i < 0 || i >= Operations.Count - 1) return;

        // Sequence swap
        (Operations[i + 1].Sequence, op.Sequence) = (op.Sequence, Operations[i + 1].Sequence);
        // Mirrors MoveOperationUp: the Sequence values are swapped first, then the position, so
        // grid order keeps matching Sequence.
        Operations.Move(i, i + 1);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The checks run in order (header, then each grid rule), and the first failure sets an
        // error and returns before any database work.
        try
        {
            if (string.IsNullOrWhiteSpace(EditingRouting.Code)) { SetError("Rota kodu zorunludur!"); return; }
            if (string.IsNullOrWhiteSpace(EditingRouting.Name)) { SetError("Rota adı zorunludur!"); return; }
            if (EditingRouting.ProductId <= 0) { SetError("Ürün seçimi zorunludur!"); return; }

            // Grid doğrulaması
            var opKodBos = Operations.FirstOrDefault(o => string.IsNullOrWhiteSpace(o.OperationCode));
            // Messages name the row by Sequence, not by grid position.
            if (opKodBos != null) { SetError($"Sıra {opKodBos.Sequence}: operasyon kodu boş."); return; }
            var opAdBos = Operations.FirstOrDefault(o => string.IsNullOrWhiteSpace(o.OperationName));
            if (opAdBos != null) { SetError($"Sıra {opAdBos.Sequence}: operasyon adı boş."); return; }
            var wcSec = Operations.FirstOrDefault(o => o.WorkCenterId <= 0);
            if (wcSec != null) { SetError($"Sıra {wcSec.Sequence}: iş merkezi seçilmedi."); return; }

            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // Kod benzersizliği
            if (await ctx.Routings.AnyAsync(r => r.Code == EditingRouting.Code && r.Id != EditingRouting.Id))
            {
                SetError("Bu kod ile başka bir rota mevcut!");
                return;
            }

            // The transaction is disposed in the finally block; if an exception skips CommitAsync,
            // disposing it without a commit rolls back both saves.
            var tx = await ctx.Database.BeginTransactionAsync();
            try
            {
                // Captured before saving so the success message can still tell an insert from an
                // update.
                var yeniKayit = EditingRouting.Id == 0;
                Routing routing;
                if (EditingRouting.Id == 0)
                {
                    // A separate instance is inserted so a rolled-back attempt leaves no Id on
                    // EditingRouting and a retry still takes the insert path.
                    routing = new Routing
                    {
                        Code = EditingRouting.Code,
                        Name = EditingRouting.Name,
                        Description = EditingRouting.Description,
                        ProductId = EditingRouting.ProductId,
                        Version = EditingRouting.Version,
                        ValidFrom = EditingRouting.ValidFrom,
                        ValidTo = EditingRouting.ValidTo,
                        Status = EditingRouting.Status,
                        BOMId = EditingRouting.BOMId,
                        Notes = EditingRouting.Notes,
                        IsActive = EditingRouting.IsActive
                    };
                    routing.CreatedDate = DateTime.Now;
                    ctx.Routings.Add(routing);
                }
                else
                {
                    // Loads a tracked instance so the field assignments below become an update on
                    // SaveChangesAsync.
                    routing = await ctx.Routings.FirstOrDefaultAsync(r => r.Id == EditingRouting.Id)
                        ?? throw new Exception("Rota bulunamadı (silinmiş olabilir).");
                    routing.Code = EditingRouting.Code;
                    routing.Name = EditingRouting.Name;
                    routing.Description = EditingRouting.Description;
                    routing.ProductId = EditingRouting.ProductId;
                    routing.Version = EditingRouting.Version;
                    routing.ValidFrom = EditingRouting.ValidFrom;
                    routing.ValidTo = EditingRouting.ValidTo;
                    routing.Status = EditingRouting.Status;
                    routing.BOMId = EditingRouting.BOMId;
                    routing.Notes = EditingRouting.Notes;
                    routing.IsActive = EditingRouting.IsActive;
                    routing.ModifiedDate = DateTime.Now;
                }
                // The first save writes the header, giving a newly added routing its
                // database-assigned Id before operation rows refer to routing.Id.
                await ctx.SaveChangesAsync();

                // Operasyonlar: grid'deki kalıcı operasyonları koru/güncelle,
                // grid'de silinenleri (veya yeni oluşanları) eşle
                var gridIds = Operations.Where(o => o.Id > 0).Select(o => o.Id).ToHashSet();
                // Loads every stored operation of this routing as tracked entities for the
                // reconcile that follows.
                var dbOps = await ctx.RoutingOperations
                    .Where(o => o.RoutingId == routing.Id)
                    .ToListAsync();
                // Grid'de kaldırılmış olanları sil
                foreach (var db in dbOps.Where(db => !gridIds.Contains(db.Id)))
                    ctx.RoutingOperations.Remove(db);

                // Grid'deki satırları kaydet/güncelle
                foreach (var row in Operations)
                {
                    // Rows with Id 0 are inserted; every other row must match one of dbOps.
                    if (row.Id == 0)
                    {
                        ctx.RoutingOperations.Add(new RoutingOperation
                        {
                            RoutingId = routing.Id,
                            Sequence = row.Sequence,
                            OperationCode = row.OperationCode ?? "",
                            OperationName = row.OperationName ?? "",
                            Description = row.Description,
                            WorkCenterId = row.WorkCenterId,
                            AlternateWorkCenterId = row.AlternateWorkCenterId,
                            SetupTime = row.SetupTime,
                            RunTime = row.RunTime,
                            WaitTime = row.WaitTime,
                            MoveTime = row.MoveTime,
                            QueueTime = row.QueueTime,
                            BatchSize = row.BatchSize,
                            ScrapRate = row.ScrapRate,
                            LaborCost = row.LaborCost,
                            MachineCost = row.MachineCost,
                            OverheadCost = row.OverheadCost,
                            IsSubcontracted = row.IsSubcontracted,
                            SubcontractorId = row.SubcontractorId,
                            RequiresInspection = row.RequiresInspection,
                            Notes = row.Notes,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        });
                    }
                    else
                    {
                        // If a row's Id is not among this routing's stored operations, First
                        // throws, the catch reports it, and nothing is committed.
                        var db = dbOps.First(d => d.Id == row.Id);
                        db.Sequence = row.Sequence;
                        db.OperationCode = row.OperationCode ?? "";
                        db.OperationName = row.OperationName ?? "";
                        db.Description = row.Description;
                        db.WorkCenterId = row.WorkCenterId;
                        db.AlternateWorkCenterId = row.AlternateWorkCenterId;
                        db.SetupTime = row.SetupTime;
                        db.RunTime = row.RunTime;
                        db.WaitTime = row.WaitTime;
                        db.MoveTime = row.MoveTime;
                        db.QueueTime = row.QueueTime;
                        db.BatchSize = row.BatchSize;
                        db.ScrapRate = row.ScrapRate;
                        db.LaborCost = row.LaborCost;
                        db.MachineCost = row.MachineCost;
                        db.OverheadCost = row.OverheadCost;
                        db.IsSubcontracted = row.IsSubcontracted;
                        db.SubcontractorId = row.SubcontractorId;
                        db.RequiresInspection = row.RequiresInspection;
                        db.Notes = row.Notes;
                        db.ModifiedDate = DateTime.Now;
                    }
                }

                // Toplamları hesapla + save
                routing.TotalSetupTime = Operations.Sum(o => o.SetupTime);
                routing.TotalRunTime = Operations.Sum(o => o.RunTime + o.WaitTime + o.MoveTime + o.QueueTime);
                routing.TotalLeadTime = (routing.TotalSetupTime + routing.TotalRunTime) / (8m * 60m);

                await ctx.SaveChangesAsync();
                await tx.CommitAsync();

                // Clearing the snapshot makes HasUnsavedWork false once the commit has succeeded.
                _snapshot = null;
                SetSuccess(yeniKayit ? "Rota oluşturuldu." : "Rota güncellendi.");
                NavigateBackToList();
            }
            finally { await tx.DisposeAsync(); }
        }
        catch (Exception ex) { SetError("Kayıt sırasında hata: " + ex.Message); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void Cancel() => RequestLeave(NavigateBackToList);

    /// <summary>
    /// The call is skipped when no provider was injected or MainViewModel cannot be resolved.
    /// </summary>
    private void NavigateBackToList()
    {
        (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBackToOrNavigate(typeof(RoutingsViewModel));
    }

    // ===== KAYDEDILMEMIS CIKIS UYARISI (INavigationGuard) =====
    // InitializeAsync sonrası CaptureSnapshot() ile baz parmakizi alınır;
    // SaveAsync başarıyla tamamlanınca snapshot sıfırlanır. HasUnsavedWork
    // mevcut parmakizi ile baz parmakizi karşılaştırarak hesaplanır.

    private string? _snapshot;
    /// <summary>
    /// A null snapshot (before initialisation, after a successful save or after leaving without
    /// saving) always reports no unsaved work.
    /// </summary>
    public bool HasUnsavedWork => _snapshot != null && Fingerprint() != _snapshot;
    private void CaptureSnapshot() => _snapshot = Fingerprint();

    /// <summary>
    /// Builds a comparable string from the header fields and each row's own fingerprint; "O"
    /// round-trip formatting keeps dates exact, and empty strings stand in for nulls so null and
    /// empty compare equal.
    /// </summary>
    private string Fingerprint()
    {
        const string ALAN_AYRICI = "||";

        var basCiz = string.Join(ALAN_AYRICI,
            EditingRouting.Code ?? "", EditingRouting.Name ?? "", EditingRouting.Description ?? "",
            EditingRouting.ProductId.ToString(), EditingRouting.Version ?? "",
            EditingRouting.ValidFrom.ToString("O"), (EditingRouting.ValidTo.HasValue ? EditingRouting.ValidTo.Value.ToString("O") : ""),
            EditingRouting.Status.ToString(),
            EditingRouting.BOMId.HasValue ? EditingRouting.BOMId.Value.ToString() : "",
            EditingRouting.Notes ?? "",
            EditingRouting.IsActive.ToString());

        // Row order is part of the string, so reordering rows also counts as a change.
        var opCiz = string.Join("##", Operations.Select(o => o.Fingerprint()));
        return basCiz + "@@" + opCiz;
    }

    /// <summary>
    /// Bound to the confirmation dialog; RequestLeave opens it and each of the three leave commands
    /// closes it.
    /// </summary>
    [ObservableProperty] private bool _isLeaveConfirmOpen;

    /// <summary>
    /// Holds the navigation to run only if the user confirms leaving without saving.
    /// </summary>
    private Action? _pendingLeaveAction;

    public void RequestLeave(Action onConfirmLeave)
    {
        // With nothing unsaved, the action runs at once and no dialog opens.
        if (!HasUnsavedWork) { onConfirmLeave(); return; }
        _pendingLeaveAction = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    [RelayCommand]
    private void LeaveWithoutSave()
    {
        IsLeaveConfirmOpen = false;
        // The snapshot is dropped before the action runs, so the page no longer reports unsaved
        // work while navigating away.
        _snapshot = null;
        var action = _pendingLeaveAction;
        _pendingLeaveAction = null;
        action?.Invoke();
    }

    [RelayCommand]
    private async Task LeaveWithSaveAsync()
    {
        // The pending action is discarded; SaveAsync navigates back itself on success and keeps
        // the page open with an error on failure.
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null;
        await SaveAsync();
    }

    [RelayCommand]
    private void CancelLeave()
    {
        // Dropping the stored action keeps a later confirmation from running a stale navigation.
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null;
    }
}
