/*
 * Turns a saved pallet load plan into a PLT package definition for the plan's product.
 * HazirlaAsync loads the plan, product, units and all package definitions into one context and
 * builds a preview holding either a blocking reason or the values to write. OnizleAsync returns
 * only that preview. UygulaAsync reuses the same tracked entities to create or update the PLT
 * definition, mark the plan applied and run PackageDefinitionLegacySync, all inside one
 * transaction. KoliOlculeriniYazAsync separately writes measured sizes and weight onto a package
 * definition.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Kayıtlı palet yükleme planını ürünün ambalaj tanımlarına uygular: planın koli tanımına bağlı bir PLT tanımı
/// (palet başına koli = planın toplam kolisi) açar ya da aynı yerleşimdeki tanımı günceller, birim dönüşümlerini ve
/// ürün kartının eski paket alanlarını <see cref="PackageDefinitionLegacySync"/> ile yeniden yazar.
/// </summary>
public class PalletLoadPlanApplyService : IPalletLoadPlanApplyService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PalletLoadPlanApplyService(IDbContextFactory<CyriviaDbContext> contextFactory) => _contextFactory = contextFactory;

    /// <summary>
    /// Holds the preview plus the entities it was built from, tracked by the caller's context so
    /// UygulaAsync can change them. Mevcut is the PLT definition to update, or null when a new one
    /// is needed.
    /// </summary>
    private sealed record Hazirlik(PaletPlanUygulamaOnizleme Onizleme, PalletLoadPlan Plan, ProductPackageDefinition? Koli,
        ProductPackageDefinition? Mevcut, List<ProductPackageDefinition> Tanimlar, int PaletBirimId);

    public async Task<Result<PaletPlanUygulamaOnizleme>> OnizleAsync(int planId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var h = await HazirlaAsync(ctx, planId, ct);
        // The context is disposed without saving, so a preview never writes even though
        // HazirlaAsync loads tracked entities.
        return h == null ? Result<PaletPlanUygulamaOnizleme>.Failure("Plan bulunamadı.") : Result<PaletPlanUygulamaOnizleme>.Success(h.Onizleme);
    }

    public async Task<Result<PaletPlanUygulamaSonucu>> UygulaAsync(int planId, bool varsayilanYap, int? userId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var h = await HazirlaAsync(ctx, planId, ct);
        if (h == null) return Result<PaletPlanUygulamaSonucu>.Failure("Plan bulunamadı.");
        // A blocked preview fails with its blocking reason.
        if (!h.Onizleme.Uygulanabilir) return Result<PaletPlanUygulamaSonucu>.Failure(h.Onizleme.Engel ?? "Plan uygulanamıyor.");
        // Koli is non-null here because a preview is only applicable when the case definition was
        // found.
        var (oz, plan, koli) = (h.Onizleme, h.Plan, h.Koli!);

        // Two saves run inside this transaction. If the method returns before commit or throws,
        // the transaction is disposed uncommitted, so neither the new definition nor the plan
        // status persists on its own.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        var palet = h.Mevcut;
        if (palet == null)
        {
            // A new PLT definition hangs under the case definition with a material quantity of 1.
            palet = new ProductPackageDefinition
            {
                ProductId = plan.ProductId, PackageTypeUnitId = h.PaletBirimId, ParentPackageDefinitionId = koli.Id,
                PackageCode = oz.PaletTanimKodu, PackageName = oz.PaletTanimAdi, MaterialQuantity = 1m, CreatedBy = userId,
                Description = $"Palet yükleme planı {plan.PlanCode} ile oluşturuldu",
            };
            ctx.ProductPackageDefinitions.Add(palet);
            // Added to the loaded list so the validation below checks it together with the
            // product's other definitions.
            h.Tanimlar.Add(palet);
        }
        else { palet.ModifiedDate = DateTime.UtcNow; palet.ModifiedBy = userId; }
        // These values are written on both new and existing definitions; e.g. 40 cases of 12 base
        // units give ContentQuantity 40 and TotalBaseQuantity 480.
        palet.ContentQuantity = oz.PaletBasinaKoli;
        palet.TotalBaseQuantity = oz.PaletBasinaTemelBirim;
        palet.Length = plan.PalletLengthCm;
        palet.Width = plan.PalletWidthCm;
        palet.Height = plan.TotalHeightCm;
        palet.GrossWeight = plan.TotalGrossWeightKg;
        palet.TareWeight = plan.PalletTareWeightKg;
        if (varsayilanYap)
        {
            // Default hand-over: any other default PLT definition of the product loses its flag.
            foreach (var d in h.Tanimlar.Where(d => d.IsDefault && d.PackageTypeUnitId == h.PaletBirimId && d != palet)) d.IsDefault = false;
            palet.IsDefault = true;
        }
        // Validation covers all of the product's definitions after the changes; failures are
        // joined with spaces and nothing is saved.
        var hatalar = PackageDefinitionRules.Validate(h.Tanimlar);
        if (hatalar.Count > 0) return Result<PaletPlanUygulamaSonucu>.Failure(string.Join(" ", hatalar));
        // This save gives a new definition its Id, which the plan needs next.
        await ctx.SaveChangesAsync(ct);

        plan.Status = PalletLoadPlanStatus.Uygulandi;
        plan.AppliedPackageDefinitionId = palet.Id;
        plan.AppliedDate = DateTime.UtcNow;
        plan.AppliedByUserId = userId;
        plan.ModifiedDate = DateTime.UtcNow;
        plan.ModifiedBy = userId;
        // Runs after the plan update, against the same context and transaction; its warnings are
        // added to the result.
        var senkron = await PackageDefinitionLegacySync.SyncAsync(ctx, plan.ProductId, ct);
        var sonuc = new PaletPlanUygulamaSonucu { PaletTanimId = palet.Id, YeniTanimAcildi = h.Mevcut == null };
        // Conversions are read only from the context's tracked entities, taking those that point
        // to the PLT definition; a missing description becomes an empty string.
        sonuc.YazilanDonusumler.AddRange(ctx.ProductUnitConversions.Local
            .Where(c => c.PackageDefinitionId == palet.Id).Select(c => c.Description ?? ""));
        if (palet.IsDefault) sonuc.YazilanDonusumler.Add($"Ürün kartı palet başına koli: {oz.PaletBasinaKoli}");
        sonuc.Uyarilar.AddRange(oz.Uyarilar.Concat(senkron.Warnings));
        // The second save writes the plan and sync changes, then the transaction commits.
        await ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return Result<PaletPlanUygulamaSonucu>.Success(sonuc);
    }

    public async Task<Result> KoliOlculeriniYazAsync(int packageDefinitionId, decimal? lengthCm, decimal? widthCm, decimal? heightCm,
        decimal? grossWeightKg, int? userId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // Any non-deleted definition with this id is accepted, whatever its type or active flag.
        var tanim = await ctx.ProductPackageDefinitions.FirstOrDefaultAsync(d => d.Id == packageDefinitionId && !d.IsDeleted, ct);
        if (tanim == null) return Result.Failure("Koli tanımı bulunamadı.");
        // 0 ya da boş ölçü "girilmedi" sayılır; tanımdaki değer korunur.
        if (lengthCm is > 0) tanim.Length = lengthCm;
        if (widthCm is > 0) tanim.Width = widthCm;
        if (heightCm is > 0) tanim.Height = heightCm;
        if (grossWeightKg is > 0) tanim.GrossWeight = grossWeightKg;
        // The modified stamp is set even when none of the values was positive.
        tanim.ModifiedDate = DateTime.UtcNow;
        tanim.ModifiedBy = userId;
        await ctx.SaveChangesAsync(ct);
        return Result.Success();
    }

    private static async Task<Hazirlik?> HazirlaAsync(CyriviaDbContext ctx, int planId, CancellationToken ct)
    {
        // Tracked because UygulaAsync updates the plan's status fields.
        var plan = await ctx.PalletLoadPlans.FirstOrDefaultAsync(p => p.Id == planId && !p.IsDeleted, ct);
        if (plan == null) return null;
        // Read-only; a missing product is reported through the blocking reason.
        var urun = await ctx.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == plan.ProductId, ct);
        var oz = new PaletPlanUygulamaOnizleme { ProductCode = urun?.ProductCode ?? "", ProductName = urun?.ProductName ?? "", PaletBasinaKoli = plan.TotalCases };
        // Base unit code used in the conversion texts; it is empty when no unit matches.
        oz.TemelBirimKodu = await ctx.Units.Where(u => u.Id == (urun == null ? 0 : urun.BaseUnitId)).Select(u => u.UnitCode).FirstOrDefaultAsync(ct) ?? "";
        // This is 0 when no undeleted PLT unit exists, which the check below blocks on.
        var paletBirimId = await ctx.Units.Where(u => u.UnitCode == "PLT" && !u.IsDeleted).Select(u => u.Id).FirstOrDefaultAsync(ct);
        // Tracked and including inactive definitions, because the validation and default hand-over
        // in UygulaAsync work on the whole set.
        var tanimlar = await ctx.ProductPackageDefinitions.Where(d => d.ProductId == plan.ProductId && !d.IsDeleted).ToListAsync(ct);
        // The case definition must be active. An existing PLT definition under it is then chosen
        // by sorting the previously applied id first, since true sorts above false; failing that,
        // one whose content quantity equals the plan's case count is taken.
        var koli = tanimlar.FirstOrDefault(d => d.Id == plan.PackageDefinitionId && d.IsActive);
        // Aynı koliye bağlı, planın önceden uyguladığı ya da aynı palet başına koliyi taşıyan PLT tanımı güncellenir.
        var mevcut = koli == null ? null : tanimlar.Where(d => d.IsActive && d.PackageTypeUnitId == paletBirimId && d.ParentPackageDefinitionId == koli.Id)
            .OrderByDescending(d => d.Id == plan.AppliedPackageDefinitionId)
            .FirstOrDefault(d => d.Id == plan.AppliedPackageDefinitionId || d.ContentQuantity == plan.TotalCases);

        // Reasons are checked in this order and only the first that applies is reported; e.g. a
        // missing product hides a missing PLT unit.
        oz.Engel = urun == null ? "Planın ürünü bulunamadı."
            : plan.PackageDefinitionId == null ? "Planda koli ambalaj tanımı seçili değil — önce ürüne koli tanımı ekleyip planı kaydedin."
            : koli == null ? "Planın koli ambalaj tanımı bulunamadı (silinmiş ya da pasif)."
            : koli.TotalBaseQuantity <= 0 ? $"{koli.PackageCode}: koli içi adet girilmemiş."
            : plan.TotalCases <= 0 ? "Planda palet başına koli hesaplanmamış — yerleşimi hesaplayıp kaydedin."
            : paletBirimId <= 0 ? "PLT birimi tanımlı değil — Ana Veri > Birimler ekranından ekleyin."
            : null;
        oz.Uygulanabilir = oz.Engel == null;
        // A blocked preview leaves the case and pallet fields at their defaults.
        if (!oz.Uygulanabilir) return new Hazirlik(oz, plan, koli, mevcut, tanimlar, paletBirimId);

        oz.KoliTanimId = koli!.Id;
        oz.KoliTanimAdi = koli.PackageName;
        oz.KoliIciTemelBirim = koli.TotalBaseQuantity;
        // Base units per pallet, e.g. 40 cases × 12 = 480.
        oz.PaletBasinaTemelBirim = plan.TotalCases * koli.TotalBaseQuantity;
        oz.YeniTanim = mevcut == null;
        // An existing definition keeps its code and name. A new one gets generated text cut to 50
        // and 150 characters; e.g. case code K12 with 40 cases gives K12-PLT40.
        oz.PaletTanimKodu = mevcut?.PackageCode ?? Kes($"{koli.PackageCode}-PLT{plan.TotalCases}", 50);
        oz.PaletTanimAdi = mevcut?.PackageName ?? Kes($"{oz.ProductName} Palet ({plan.TotalCases} koli)", 150);
        // If another default PLT definition exists, VarsayilanOlacak is false. Whether this
        // definition actually becomes default is decided only by the varsayilanYap argument of
        // UygulaAsync.
        var digerVarsayilan = tanimlar.FirstOrDefault(d => d.IsDefault && d.PackageTypeUnitId == paletBirimId && d != mevcut);
        oz.VarsayilanCakismasi = digerVarsayilan?.PackageName;
        oz.VarsayilanOlacak = digerVarsayilan == null;
        // Suffix marking the lines that take effect only if the default passes to this definition.
        var kosul = digerVarsayilan == null ? "" : " (varsayılan devredilirse)";
        oz.YazilacakDonusumler.Add($"1 PLT = {oz.PaletBasinaTemelBirim:0.###} {oz.TemelBirimKodu}");
        oz.YazilacakDonusumler.Add($"1 PLT = {plan.TotalCases} KOL{kosul}");
        oz.YazilacakDonusumler.Add($"Ürün kartı palet başına koli: {plan.TotalCases}{kosul}");
        // A differing units-per-case value in the plan only produces a warning; the definition's
        // value is used.
        if (plan.UnitsPerCase is > 0 && plan.UnitsPerCase != koli.TotalBaseQuantity)
            oz.Uyarilar.Add($"Planda koli içi {plan.UnitsPerCase:0.###}, koli tanımında {koli.TotalBaseQuantity:0.###} — tanımdaki değer kullanılır.");
        // Applying a plan again is allowed and only produces a warning.
        if (plan.Status == PalletLoadPlanStatus.Uygulandi)
            oz.Uyarilar.Add($"Plan {plan.AppliedDate:dd.MM.yyyy} tarihinde zaten uygulanmış.");
        return new Hazirlik(oz, plan, koli, mevcut, tanimlar, paletBirimId);
    }

    /// <summary>
    /// Truncates to n characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Kes(string s, int n) => s.Length <= n ? s : s[..n];
}
