/*
 * Manages maintenance work orders on the shared CRUD base and adds two status commands. Start and
 * Complete both go through SetStatusAsync. It reads the selected order again in a fresh context,
 * sets the new status, lets the caller's action fill in dates and figures, stamps the change time,
 * saves and reloads the page. New orders get a time-stamped number, Draft status and Corrective
 * type. Saving needs a number and equipment.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Domain.Entities.Maintenance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Maintenance;

/// <summary>Bakım iş emirleri: oluştur, ata, başlat, tamamla.</summary>
public partial class WorkOrdersViewModel : CrudViewModel<WorkOrder>
{
    public override string RequiredPermissionCode => "MNT.WORKORDERS.VIEW";

    /// <summary>
    /// Each access asks EnumHelper for a new list of display items for the type, status and
    /// priority pickers.
    /// </summary>
    public List<EnumDisplayItem<WorkOrderType>> TypeOptions => EnumHelper.GetDisplayItems<WorkOrderType>();
    public List<EnumDisplayItem<WorkOrderStatus>> StatusOptions => EnumHelper.GetDisplayItems<WorkOrderStatus>();
    public List<EnumDisplayItem<WorkOrderPriority>> PriorityOptions => EnumHelper.GetDisplayItems<WorkOrderPriority>();

    [ObservableProperty] private ObservableCollection<Equipment> _equipmentList = new();

    public WorkOrdersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "İş Emirleri", "Bakım iş emri oluştur, ata, takip et", "Wrench")
    {
    }

    protected override async Task LoadDataAsync()
    {
        if (EquipmentList.Count == 0)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            EquipmentList = new ObservableCollection<Equipment>(await context.Equipment.AsNoTracking().Where(e => e.IsActive).OrderBy(e => e.EquipmentCode).ToListAsync());
        }
        await base.LoadDataAsync();
        IsDataInitialized = true;
    }

    [RelayCommand]
    private Task StartWorkOrderAsync() => SetStatusAsync(WorkOrderStatus.InProgress, w => w.ActualStartDate ??= DateTime.Now);

    [RelayCommand]
    private Task CompleteWorkOrderAsync() => SetStatusAsync(WorkOrderStatus.Completed, w =>
    {
        w.ActualEndDate = DateTime.Now;
        // The duration is the whole minutes between start and end, truncated by the int cast, so
        // 95.8 minutes is stored as 95. Without a start time the duration is left as it was.
        if (w.ActualStartDate.HasValue) w.ActualDurationMinutes = (int)(w.ActualEndDate.Value - w.ActualStartDate.Value).TotalMinutes;
        // A missing labor or parts cost counts as zero, so labor 250 with no parts cost gives a
        // total of 250.
        w.TotalCost = (w.ActualLaborCost ?? 0) + (w.ActualPartsCost ?? 0);
    });

    private async Task SetStatusAsync(WorkOrderStatus status, Action<WorkOrder> apply)
    {
        // With no selection nothing happens. Otherwise the order is found by Id, so the change is
        // made on an entity the new context tracks and saves, not on the grid item.
        if (SelectedItem == null) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var wo = await context.WorkOrders.FindAsync(SelectedItem.Id);
            // If the row was deleted meanwhile, FindAsync returns null and the command ends
            // quietly.
            if (wo == null) return;
            wo.Status = status;
            apply(wo);
            wo.ModifiedDate = DateTime.Now;
            await context.SaveChangesAsync();
            // Reloading shows the saved status in the grid. Any failure along the way is shown as
            // an error instead of being thrown.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"İş emri güncellenemedi: {ex.Message}");
        }
    }

    protected override IQueryable<WorkOrder> GetBaseQuery(CyriviaDbContext context)
        => context.WorkOrders.AsNoTracking().Include(w => w.Equipment).Where(w => !w.IsDeleted);

    protected override IQueryable<WorkOrder> ApplySearchFilter(IQueryable<WorkOrder> query, string searchText)
        => query.Where(w => w.WorkOrderNumber.Contains(searchText) || (w.Title != null && w.Title.Contains(searchText))
                            || w.Equipment.EquipmentName.Contains(searchText));

    protected override System.Linq.Expressions.Expression<Func<WorkOrder, object>> GetDefaultOrderExpression() => w => w.WorkOrderNumber;

    /// <summary>
    /// The number is "WO-" followed by the creation time to the second, which is 14 digits.
    /// </summary>
    protected override WorkOrder CreateNewEntity() => new()
    {
        WorkOrderNumber = $"WO-{DateTime.Now:yyyyMMddHHmmss}",
        RequestedDate = DateTime.Now,
        Status = WorkOrderStatus.Draft,
        Type = WorkOrderType.Corrective
    };

    protected override WorkOrder CloneEntity(WorkOrder source) => MdmLookups.ScalarCopy(source);

    protected override bool ValidateEntity(WorkOrder entity)
    {
        if (string.IsNullOrWhiteSpace(entity.WorkOrderNumber) || entity.EquipmentId <= 0)
        {
            SetError("İş emri no ve ekipman zorunludur.");
            return false;
        }
        return true;
    }
}
