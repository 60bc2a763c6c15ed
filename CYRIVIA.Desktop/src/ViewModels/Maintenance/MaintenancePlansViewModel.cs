/*
 * Lists maintenance plans through the shared CRUD base and adds only what plans need. It keeps an
 * active-equipment list for picking, and a query that loads each plan with its equipment and
 * detail lines and leaves out soft-deleted plans. Search matches equipment code or name, and a
 * plan must name its equipment. The equipment list is read on the first load and kept for later
 * reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Domain.Entities.Maintenance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Maintenance;

/// <summary>Periyodik ve koruyucu bakım planları (ekipman başına plan).</summary>
public partial class MaintenancePlansViewModel : CrudViewModel<MaintenancePlan>
{
    public override string RequiredPermissionCode => "MNT.PLANS.VIEW";

    [ObservableProperty] private ObservableCollection<Equipment> _equipmentList = new();

    public MaintenancePlansViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Bakım Planları", "Periyodik ve koruyucu bakım planları", "CalendarClock")
    {
    }

    protected override async Task LoadDataAsync()
    {
        // Equipment is fetched only while the list is empty, so later reloads reuse it and do not
        // pick up equipment added or deactivated in the meantime.
        if (EquipmentList.Count == 0)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            EquipmentList = new ObservableCollection<Equipment>(await context.Equipment.AsNoTracking().Where(e => e.IsActive).OrderBy(e => e.EquipmentCode).ToListAsync());
        }
        await base.LoadDataAsync();
        IsDataInitialized = true;
    }

    protected override IQueryable<MaintenancePlan> GetBaseQuery(CyriviaDbContext context)
        => context.MaintenancePlans.AsNoTracking().Include(p => p.Equipment).Include(p => p.Details).Where(p => !p.IsDeleted);

    protected override IQueryable<MaintenancePlan> ApplySearchFilter(IQueryable<MaintenancePlan> query, string searchText)
        => query.Where(p => p.Equipment.EquipmentCode.Contains(searchText) || p.Equipment.EquipmentName.Contains(searchText));

    protected override System.Linq.Expressions.Expression<Func<MaintenancePlan, object>> GetDefaultOrderExpression() => p => p.EquipmentId;

    protected override MaintenancePlan CreateNewEntity() => new();

    protected override MaintenancePlan CloneEntity(MaintenancePlan source) => MdmLookups.ScalarCopy(source);

    protected override bool ValidateEntity(MaintenancePlan entity)
    {
        // Zero or a negative id means no equipment was picked, and the save is refused with an
        // error message.
        if (entity.EquipmentId <= 0)
        {
            SetError("Ekipman seçilmeli.");
            return false;
        }
        return true;
    }
}
