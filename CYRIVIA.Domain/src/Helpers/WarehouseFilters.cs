/*
 * Warehouse classification rules, given as plain predicates for in-memory objects and as
 * expression trees for IQueryable queries. Each expression repeats the logic of its predicate, so
 * a change to one must be copied to the other.
 */
using System.Linq.Expressions;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Helpers;

public static class WarehouseFilters
{
    public static bool IsProductionIntermediate(Warehouse w) =>
        w.IsVirtual || w.WarehouseType == WarehouseType.Production || w.WarehouseType == WarehouseType.SemiFinished;

    /// <summary>
    /// Same type test as IsProductionIntermediate but also requires IsActive; neither checks
    /// IsDeleted.
    /// </summary>
    public static Expression<Func<Warehouse, bool>> ActiveProductionIntermediate() =>
        w => w.IsActive && (w.IsVirtual || w.WarehouseType == WarehouseType.Production || w.WarehouseType == WarehouseType.SemiFinished);

    /// <summary>
    /// Virtual warehouses are excluded even when typed FinishedGoods.
    /// </summary>
    public static bool IsFinishedGoods(Warehouse w) =>
        !w.IsVirtual && w.WarehouseType == WarehouseType.FinishedGoods;

    /// <summary>
    /// Eligibility is an exclusion list: any warehouse type not named here counts as eligible once
    /// active, not deleted and not virtual.
    /// </summary>
    public static bool SatisaUygun(Warehouse w) =>
        w.IsActive && !w.IsDeleted && !w.IsVirtual &&
        w.WarehouseType != WarehouseType.Production &&
        w.WarehouseType != WarehouseType.SemiFinished &&
        w.WarehouseType != WarehouseType.Quarantine &&
        w.WarehouseType != WarehouseType.Scrap &&
        w.WarehouseType != WarehouseType.Transit;

    public static Expression<Func<Warehouse, bool>> SatisaUygunExpr() =>
        w => w.IsActive && !w.IsDeleted && !w.IsVirtual &&
             w.WarehouseType != WarehouseType.Production &&
             w.WarehouseType != WarehouseType.SemiFinished &&
             w.WarehouseType != WarehouseType.Quarantine &&
             w.WarehouseType != WarehouseType.Scrap &&
             w.WarehouseType != WarehouseType.Transit;
}
