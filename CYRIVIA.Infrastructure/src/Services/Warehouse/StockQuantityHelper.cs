using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>Lot miktarlarını ortak bir birime çevirme yardımcıları.</summary>
public static class StockQuantityHelper
{
    /// <summary>
    /// Lot biriminde tutulan miktarın hedef birimdeki karşılığı (ürün dönüşümleriyle). Hedef birim
    /// yoksa veya dönüşüm bilinmiyorsa miktar olduğu gibi döner.
    /// </summary>
    public static decimal ElimizdekiDegerBirim(int unitId, decimal quantity, IEnumerable<ProductUnitConversion> conversions,
        IEnumerable<Unit> units, int? targetUnitId)
    {
        if (targetUnitId is not int hedef || hedef == unitId || quantity == 0m)
            return quantity;
        return UnitConversionHelper.Convert(quantity, unitId, hedef, conversions, units) is decimal d && d > 0m ? d : quantity;
    }
}
