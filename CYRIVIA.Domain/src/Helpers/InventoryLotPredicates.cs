using System;
using System.Linq.Expressions;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Lot erişilebilirliği — tek doğruluk kaynağı. Her koşul üç biçimde verilir:
/// (1) EF sorguları için `Expression&lt;Func&lt;InventoryLot,bool&gt;&gt;`, (2) bellek içi predicate ve
/// (3) aynı koşulun SQL parça metni.
/// </summary>
public static class InventoryLotPredicates
{
    /// <summary>Raftaki stok: aktif, silinmemiş ve miktarı sıfırdan büyük lot.</summary>
    public static Expression<Func<InventoryLot, bool>> RaftaDuruyor =>
        l => l.IsActive && !l.IsDeleted && l.Quantity > 0;

    /// <summary>
    /// Must stay identical to RaftaDuruyor and RaftaDuruyorSql; the three forms are expected to
    /// give the same answer for the same lot.
    /// </summary>
    public static bool RaftaDuruyorMu(InventoryLot l) => l.IsActive && !l.IsDeleted && l.Quantity > 0;

    /// <summary>`RaftaDuruyor` koşulunun SQL parça metni (alias: tablo takma adı).</summary>
    public static string RaftaDuruyorSql(string alias)
        => $"{alias}.IsActive = 1 AND {alias}.IsDeleted = 0 AND {alias}.Quantity > 0";

    /// <summary>Satılabilir lot: aktif, silinmemiş, kullanılabilir miktarı sıfırdan büyük ve kalite onaylı.</summary>
    public static Expression<Func<InventoryLot, bool>> Satilabilir =>
        l => l.IsActive && !l.IsDeleted
             && l.AvailableQuantity > 0
             && l.QualityStatus == QualityStatus.Approved;

    /// <summary>
    /// Checks AvailableQuantity, not Quantity, so a lot on the shelf with everything reserved is
    /// not sellable.
    /// </summary>
    public static bool SatilabilirMi(InventoryLot l)
        => l.IsActive && !l.IsDeleted
           && l.AvailableQuantity > 0
           && l.QualityStatus == QualityStatus.Approved;

    /// <summary>`Satilabilir` koşulunun SQL parça metni (alias: tablo takma adı).</summary>
    public static string SatilabilirSql(string alias)
        => $"{alias}.IsActive = 1 AND {alias}.IsDeleted = 0 AND {alias}.AvailableQuantity > 0 "
           + $"AND {alias}.QualityStatus = {(int)QualityStatus.Approved}";
}
