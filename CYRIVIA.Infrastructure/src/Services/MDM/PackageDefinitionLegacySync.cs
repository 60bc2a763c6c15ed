using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Ambalaj tanımlarından (ProductPackageDefinition) eski alanları yeniden hesaplar: ürün kartında koli içi adet
/// (PackQuantity), koli içi paket (InnerPackQuantity), palet başına koli (CasesPerPallet), koli brüt ağırlığı
/// (GrossWeight) ve tanımlara bağlı birim dönüşümleri (her tanım için 1 tanım = N temel birim; varsayılan
/// alt-tanımlar için 1 tanım = N üst ambalaj, örn. 1 PLT = 40 KOL). Tanımı olmayan ürüne dokunulmaz.
/// Değişiklikler verilen bağlamda kalır; kaydetmek çağırana aittir.
/// </summary>
public static class PackageDefinitionLegacySync
{
    public static async Task<PackagingSyncResult> SyncAsync(CyriviaDbContext ctx, int productId, CancellationToken ct = default)
    {
        var sonuc = new PackagingSyncResult();
        var urun = await ctx.Products.FirstOrDefaultAsync(p => p.Id == productId, ct);
        if (urun == null) { sonuc.Warnings.Add($"#{productId} — ürün bulunamadı."); return sonuc; }
        var tanimlar = await ctx.ProductPackageDefinitions.Include(d => d.PackageTypeUnit)
            .Where(d => d.ProductId == productId && d.IsActive && !d.IsDeleted).ToListAsync(ct);
        var donusumler = await ctx.ProductUnitConversions
            .Where(c => c.ProductId == productId && c.PackageDefinitionId != null).ToListAsync(ct);
        var birimKodlari = await ctx.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.UnitCode ?? "", ct);

        // Varsayılan önce; aynı türde birden çok tanım varsa en eski.
        ProductPackageDefinition? Sec(string kod) => tanimlar.Where(d => d.PackageTypeUnit?.UnitCode == kod)
            .OrderByDescending(d => d.IsDefault).ThenBy(d => d.Id).FirstOrDefault();
        var koli = Sec("KOL");
        var palet = Sec("PLT");
        if (koli != null)
        {
            if (koli.TotalBaseQuantity == decimal.Truncate(koli.TotalBaseQuantity)) urun.PackQuantity = (int)koli.TotalBaseQuantity;
            else sonuc.Warnings.Add($"{koli.PackageCode}: koli içi {koli.TotalBaseQuantity:0.###} tam sayı değil — ürün kartındaki koli içi adet değiştirilmedi.");
            if (koli.ParentPackageDefinitionId != null) urun.InnerPackQuantity = (int)koli.ContentQuantity;
            if (koli.GrossWeight is > 0) urun.GrossWeight = koli.GrossWeight;
        }
        if (palet != null)
        {
            if (palet.ParentPackageDefinitionId is int ust && ust == koli?.Id) urun.CasesPerPallet = (int)palet.ContentQuantity;
            else if (koli is { TotalBaseQuantity: > 0 } && palet.TotalBaseQuantity % koli.TotalBaseQuantity == 0)
                urun.CasesPerPallet = (int)(palet.TotalBaseQuantity / koli.TotalBaseQuantity);
            else sonuc.Warnings.Add($"{palet.PackageCode}: palet başına koli bulunamadı — ürün kartındaki değer değiştirilmedi.");
        }

        // İstenen dönüşümler: (tanım, kaynak birim, hedef birim, çarpan).
        var istenen = new List<(ProductPackageDefinition Tanim, int Hedef, decimal Carpan)>();
        foreach (var d in tanimlar)
        {
            if (d.TotalBaseQuantity > 0 && d.PackageTypeUnitId != urun.BaseUnitId) istenen.Add((d, urun.BaseUnitId, d.TotalBaseQuantity));
            var ustTanim = tanimlar.FirstOrDefault(p => p.Id == d.ParentPackageDefinitionId);
            if (d.IsDefault && ustTanim != null && ustTanim.PackageTypeUnitId != urun.BaseUnitId && d.ContentQuantity > 0)
                istenen.Add((d, ustTanim.PackageTypeUnitId, d.ContentQuantity));
        }
        foreach (var (d, hedef, carpan) in istenen)
        {
            var c = donusumler.FirstOrDefault(x => x.PackageDefinitionId == d.Id && x.FromUnitId == d.PackageTypeUnitId && x.ToUnitId == hedef);
            if (c == null)
            {
                c = new ProductUnitConversion { ProductId = productId, PackageDefinitionId = d.Id, FromUnitId = d.PackageTypeUnitId, ToUnitId = hedef };
                ctx.ProductUnitConversions.Add(c);
            }
            else { donusumler.Remove(c); c.IsActive = true; c.IsDeleted = false; c.ModifiedDate = DateTime.UtcNow; }
            c.ConversionFactor = carpan;
            c.Description = $"1 {birimKodlari.GetValueOrDefault(d.PackageTypeUnitId)} = {carpan:0.###} {birimKodlari.GetValueOrDefault(hedef)}";
        }
        // Artık karşılığı olmayan (tanımı silinen/pasif, varsayılanlığı devredilen) tanım dönüşümleri kalkar.
        ctx.ProductUnitConversions.RemoveRange(donusumler);
        return sonuc;
    }
}
