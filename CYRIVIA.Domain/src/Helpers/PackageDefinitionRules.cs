/*
 * Checks a product's package definitions before they are saved and computes one definition's total
 * base quantity. Validate gathers every problem as a message in a list instead of throwing, so the
 * caller sees all errors at once. Field, parent, code and result-product checks cover only active,
 * non-deleted rows, but parent lookups and default checks also see inactive rows. ComputeTotalBase
 * reads the parent's stored TotalBaseQuantity rather than recomputing it, so its result depends on
 * that stored value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Ürün başına dinamik (hiyerarşik) ambalaj tanımı yapısal kuralları. SAF (DB yok):
/// kaydetmeden önce çağrılır.
/// </summary>
public static class PackageDefinitionRules
{
    /// <summary>
    /// Ambalaj tanımlarını doğrular; bulunan hataların listesini döner (boş liste = geçerli).
    /// </summary>
    public static List<string> Validate(IReadOnlyCollection<ProductPackageDefinition> defs)
    {
        var hatalar = new List<string>();
        // Only active, non-deleted rows get the per-row checks; deleted or passive rows are never
        // reported here.
        var aktif = defs.Where(d => !d.IsDeleted && d.IsActive).ToList();

        foreach (var d in aktif)
        {
            if (string.IsNullOrWhiteSpace(d.PackageCode))
                hatalar.Add("Ambalaj kodu boş olamaz.");

            if (d.ContentQuantity <= 0)
                hatalar.Add($"{d.PackageCode}: iç miktar 0'dan büyük olmalı.");

            if (d.MaterialQuantity <= 0)
                hatalar.Add($"{d.PackageCode}: malzeme adedi 0'dan büyük olmalı.");

            if (d.ParentPackageDefinitionId != null)
            {
                // The parent is looked up in the full collection, so a passive or deleted parent
                // still counts as found.
                var parent = defs.FirstOrDefault(p => p.Id == d.ParentPackageDefinitionId.Value);
                if (parent == null)
                    hatalar.Add($"{d.PackageCode}: üst ambalaj bulunamadı.");
                else
                {
                    if (parent.Id == d.Id)
                        hatalar.Add($"{d.PackageCode}: üst ambalaj kendisi olamaz.");
                    if (parent.PackageTypeUnitId == d.PackageTypeUnitId)
                        hatalar.Add($"{d.PackageCode}: üst ambalaj aynı türe işaret edemez (palet→koli gibi farklı tür olmalı).");
                    // A chain of at most two levels is allowed: for example, a box whose parent is
                    // a pallet passes, but the pallet itself may not have a parent.
                    if (parent.ParentPackageDefinitionId != null)
                        hatalar.Add($"{d.PackageCode}: 2+ seviyeli zincir desteklenmez (üst ambalajın üstü olamaz).");
                }
            }
        }

        // Kod benzersizliği: ürün içinde aynı paket kodu birden çok kez geçemez.
        var tekrarlar = aktif
            .GroupBy(d => (d.PackageCode ?? string.Empty).Trim().ToUpperInvariant())
            .Where(g => g.Key.Length > 0 && g.Count() > 1);
        // Codes are trimmed and upper-cased before grouping, so "kol1 " and "KOL1" count as a
        // repeat; empty codes are skipped because the per-row check already reports them.
        foreach (var tekrar in tekrarlar)
            hatalar.Add($"Ambalaj kodu tekrarı: {tekrar.Key} (ürün içinde benzersiz olmalı).");

        // Varsayılan tekliği: pasif satır varsayılan olamaz; aynı türde tek varsayılan olur.
        var pasifVarsayilan = defs.Where(d => !d.IsDeleted && !d.IsActive && d.IsDefault);
        foreach (var d in pasifVarsayilan)
            hatalar.Add($"{d.PackageCode}: pasif satır VARSAYILAN olamaz — önce varsayılan işaretini kaldırın.");

        // Default uniqueness also counts passive rows, so a passive default can produce both this
        // message and the one above.
        var ayniTurVarsayilanTekrari = defs
            .Where(d => !d.IsDeleted && d.IsDefault)
            .GroupBy(d => d.PackageTypeUnitId)
            .Where(g => g.Count() > 1);
        // One message per package type with more than one default; the type itself is not named.
        foreach (var g in ayniTurVarsayilanTekrari)
            hatalar.Add($"Aynı ambalaj türünde birden çok VARSAYILAN olamaz.");

        // Sonuç ürünü bağı kuralları.
        foreach (var d in aktif)
        {
            // Any link type other than Yok requires a result product.
            if (d.ResultLinkType != ResultLinkType.Yok && d.ResultProductId == null)
                hatalar.Add($"{d.PackageCode}: bağ türü seçildi ama sonuç ürünü seçilmedi.");

            if (d.ResultProductId != null)
            {
                if (d.ResultQuantity <= 0)
                    hatalar.Add($"{d.PackageCode}: sonuç ürünü adedi 0'dan büyük olmalı.");

                if (d.ResultProductId == d.ProductId)
                    hatalar.Add($"{d.PackageCode}: sonuç ürünü ürünün KENDİSİ olamaz.");

                if (d.PackagingMaterialProductId != null
                    && d.ResultProductId == d.PackagingMaterialProductId)
                    hatalar.Add($"{d.PackageCode}: sonuç ürünü, tüketilen BOŞ ambalaj malzemesi olamaz.");
            }
        }

        // Aynı ürün kartı birden çok ambalajın stok ikizi olamaz.
        foreach (var g in aktif
            .Where(d => d.ResultLinkType == ResultLinkType.StokIkizi && d.ResultProductId != null)
            .GroupBy(d => d.ResultProductId!.Value)
            .Where(g => g.Count() > 1))
        {
            hatalar.Add($"Aynı ürün kartı birden çok ambalajın STOK İKİZİ olamaz ({string.Join(", ", g.Select(x => x.PackageCode))}).");
        }

        // Dairesel sonuç ürünü bağı (A→B ve B→A) yasak.
        foreach (var d in aktif.Where(d => d.ResultProductId != null))
        {
            // Only direct two-way links are caught. If A→B and B→A both exist, each of the two
            // definitions gets its own message, and longer loops are not checked.
            if (aktif.Any(o => o.ProductId == d.ResultProductId && o.ResultProductId == d.ProductId))
                hatalar.Add($"{d.PackageCode}: dairesel sonuç ürünü bağı (A→B ve B→A).");
        }

        // An empty list means the definitions are valid.
        return hatalar;
    }

    /// <summary>
    /// Ambalajın toplam taban (baz) miktarı: üst ambalaj yoksa iç miktar, varsa iç miktar × üstün toplam taban miktarı.
    /// </summary>
    public static decimal ComputeTotalBase(ProductPackageDefinition d, IReadOnlyCollection<ProductPackageDefinition> all)
    {
        // A root package's total is just its own content quantity.
        if (d.ParentPackageDefinitionId == null) return d.ContentQuantity;
        var parent = all.FirstOrDefault(p => p.Id == d.ParentPackageDefinitionId.Value);
        // A parent that cannot be found falls back to the content quantity without an error.
        // Example: content 12 under a parent whose stored total is 40 gives 480.
        return parent == null ? d.ContentQuantity : d.ContentQuantity * parent.TotalBaseQuantity;
    }
}
