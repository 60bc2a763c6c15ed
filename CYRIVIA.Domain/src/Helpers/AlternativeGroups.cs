using System.Linq.Expressions;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Ürün alternatif grubu: ana ürün (MasterProductId boş) ile ona bağlı ürünler bir gruptur.
/// Grup anahtarı ana ürünün Id'sidir; ana ürünü olmayan ürün kendi grubunun anahtarıdır.
/// </summary>
public static class AlternativeGroups
{
    public static int GrupAnahtari(int? masterProductId, int productId) => masterProductId ?? productId;

    /// <summary>Grup anahtarı verilen anahtarlardan biri olan ürünler (veritabanında çalışır).</summary>
    public static Expression<Func<Product, bool>> AyniGrupta(IReadOnlyCollection<int> anahtarlar) =>
        p => anahtarlar.Contains(p.MasterProductId ?? p.Id);
}
