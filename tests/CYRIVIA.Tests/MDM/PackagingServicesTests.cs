/*
 * Exercises three packaging services against PostgreSQL. A sync writes package definitions onto
 * the product card's older numeric fields and into per-definition unit conversions. A copy step
 * moves a product's packaging rows to a duplicate. A pallet load plan is previewed and then
 * applied as a pallet package definition. Every test seeds the same product with a default 24-unit
 * carton, resolves services from a scope and reads results back through fresh contexts.
 */
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.MDM;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.MDM;

/// <summary>
/// Ambalaj tanımı → ürün kartı eski alanları / birim dönüşümleri senkronu, ürün kopyasında paket kayıtları ve
/// palet yükleme planının uygulanması, PostgreSQL üzerinde; servisler AddInfrastructure kapsayıcısından.
/// </summary>
public class PackagingServicesTests
{
    /// <summary>
    /// Holds the ids of the seeded product, the AD, KOL and PLT units, the carton definition and
    /// the pallet type.
    /// </summary>
    private sealed record Temel(int Urun, int Ad, int Kol, int Plt, int Koli, int PaletTipi);

    private static async Task<Temel> TemelVeriAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
        var ad = new Unit { UnitCode = "AD", UnitName = "Adet" };
        var kol = new Unit { UnitCode = "KOL", UnitName = "Koli" };
        var plt = new Unit { UnitCode = "PLT", UnitName = "Palet" };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Kuru Gıda" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        var tip = new PalletType { PalletTypeCode = "EURO", PalletTypeName = "Euro", LengthCm = 120, WidthCm = 80, DeckHeightCm = 14.4m, TareWeightKg = 25 };
        ctx.AddRange(para, ad, kol, plt, kategori, marka, tip);
        await ctx.SaveChangesAsync();
        // The product starts with PackQuantity 6 and CasesPerPallet 50. These disagree with the
        // definitions, so any value a sync or an apply writes shows up in the assertions.
        var urun = new Product { ProductCode = "U-1", ProductName = "Makarna", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = ad.Id, CurrencyId = para.Id, PackQuantity = 6, CasesPerPallet = 50 };
        ctx.Add(urun);
        await ctx.SaveChangesAsync();
        // The carton holds 24 base units directly, so ContentQuantity and TotalBaseQuantity are
        // both 24. It is the default definition and carries the 12.5 gross weight.
        var koli = new ProductPackageDefinition { ProductId = urun.Id, PackageTypeUnitId = kol.Id, PackageCode = "U-1-KOL", PackageName = "Koli", ContentQuantity = 24, TotalBaseQuantity = 24, GrossWeight = 12.5m, IsDefault = true };
        ctx.Add(koli);
        await ctx.SaveChangesAsync();
        return new Temel(urun.Id, ad.Id, kol.Id, plt.Id, koli.Id, tip.Id);
    }

    /// <summary>
    /// Saves a plan for a total carton count at 8 cartons per layer, so 40 cartons make 5 layers
    /// and 32 make 4. A null carton definition gives a plan without one. Six hex characters from a
    /// new Guid keep the plan codes distinct.
    /// </summary>
    private static async Task<int> PlanAsync(TestDatabase db, Temel t, int toplamKoli, int? koliTanimi)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var plan = new PalletLoadPlan
        {
            PlanCode = "PLP-" + Guid.NewGuid().ToString("N")[..6], PlanName = "Plan", ProductId = t.Urun, PackageDefinitionId = koliTanimi,
            PalletTypeId = t.PaletTipi, CartonLengthCm = 40, CartonWidthCm = 30, CartonHeightCm = 25, UnitsPerCase = 24,
            PalletLengthCm = 120, PalletWidthCm = 80, PalletTareWeightKg = 25, CasesPerLayer = 8, LayerCount = toplamKoli / 8,
            TotalCases = toplamKoli, TotalHeightCm = 164.4m, TotalGrossWeightKg = 525,
        };
        ctx.Add(plan);
        await ctx.SaveChangesAsync();
        return plan.Id;
    }

    /// <summary>
    /// Reads the product's conversions as (definition, from, to, factor) tuples, with a missing
    /// definition id shown as 0. The list is sorted so it can be compared whole.
    /// </summary>
    private static async Task<List<(int Tanim, int Kaynak, int Hedef, decimal Carpan)>> DonusumlerAsync(TestDatabase db, int urun)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        return (await ctx.ProductUnitConversions.Where(c => c.ProductId == urun).ToListAsync())
            .Select(c => (c.PackageDefinitionId ?? 0, c.FromUnitId, c.ToUnitId, c.ConversionFactor)).OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Runs the sync in its own scope and checks the warning count, which is zero unless the test
    /// expects otherwise.
    /// </summary>
    private static async Task SenkronAsync(TestDatabase db, int urun, int beklenenUyari = 0)
    {
        using var scope = db.Services.CreateScope();
        var sonuc = await scope.ServiceProvider.GetRequiredService<IProductPackagingSyncService>().SyncLegacyFieldsAsync(urun);
        Assert.Equal(beklenenUyari, sonuc.Warnings.Count);
    }

    [Fact]
    public async Task Senkron_ambalaj_tanimindan_urun_kartini_ve_donusumleri_yazar()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TemelVeriAsync(db);
        int palet;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // The pallet has the carton as its parent, so 40 cartons of 24 give 960 base units; it
            // is also flagged default.
            var p = new ProductPackageDefinition { ProductId = t.Urun, PackageTypeUnitId = t.Plt, ParentPackageDefinitionId = t.Koli, PackageCode = "U-1-PLT", PackageName = "Palet", ContentQuantity = 40, TotalBaseQuantity = 960, IsDefault = true };
            ctx.Add(p);
            await ctx.SaveChangesAsync();
            palet = p.Id;
        }

        await SenkronAsync(db, t.Urun);
        // Running the sync twice must still leave exactly the conversion list asserted below.
        await SenkronAsync(db, t.Urun); // ikinci senkron kopya yazmaz

        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var u = await ctx.Products.SingleAsync(p => p.Id == t.Urun);
            // The card now shows 24 units per carton and 40 cartons per pallet, taken from the
            // definitions, plus the carton's 12.5 gross weight.
            Assert.Equal((24, 40, 12.5m), (u.PackQuantity, u.CasesPerPallet, u.GrossWeight));
        }
        // The carton gives KOL to AD at 24. The pallet gives both PLT to AD at 960 and PLT to KOL
        // at 40.
        Assert.Equal(new[] { (t.Koli, t.Kol, t.Ad, 24m), (palet, t.Plt, t.Ad, 960m), (palet, t.Plt, t.Kol, 40m) }.OrderBy(x => x).ToList(), await DonusumlerAsync(db, t.Urun));

        // Silinen tanımın dönüşümleri kalkar; ürün kartındaki palet başına koli olduğu gibi kalır.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            await ctx.ProductPackageDefinitions.Where(d => d.Id == palet).ExecuteUpdateAsync(s => s.SetProperty(d => d.IsDeleted, true));
        await SenkronAsync(db, t.Urun);
        // Only the carton's conversion is left after the deleted definition's rows are removed.
        Assert.Equal(new[] { (t.Koli, t.Kol, t.Ad, 24m) }, await DonusumlerAsync(db, t.Urun));
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            Assert.Equal(40, (await ctx.Products.SingleAsync(p => p.Id == t.Urun)).CasesPerPallet);
    }

    [Fact]
    public async Task Senkron_kesirli_koli_icini_tam_sayi_alana_yazmaz_ve_uyarir()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TemelVeriAsync(db);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            await ctx.ProductPackageDefinitions.Where(d => d.Id == t.Koli).ExecuteUpdateAsync(s => s.SetProperty(d => d.TotalBaseQuantity, 2.5m));
        await SenkronAsync(db, t.Urun, beklenenUyari: 1);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            Assert.Equal(6, (await ctx.Products.SingleAsync(p => p.Id == t.Urun)).PackQuantity);
        // The conversion still takes the exact decimal factor 2.5.
        Assert.Equal(2.5m, (await DonusumlerAsync(db, t.Urun)).Single().Carpan);
    }

    [Fact]
    public async Task Kopya_urune_paket_kayitlari_aktarilir()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TemelVeriAsync(db);
        int yeni;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var kaynak = await ctx.Products.AsNoTracking().SingleAsync(p => p.Id == t.Urun);
            var kopya = new Product { ProductCode = "U-1_KOPYA", ProductName = "Makarna (Kopya)", CategoryId = kaynak.CategoryId, BrandId = kaynak.BrandId, BaseUnitId = kaynak.BaseUnitId, CurrencyId = kaynak.CurrencyId };
            ctx.Add(kopya);
            // This packaging row belongs only to the source product; the copy starts with none.
            ctx.Add(new ProductPackaging { ProductId = t.Urun, PackagingCode = "KOLI", PackagingName = "Koli", Level = PackagingLevel.Case, QuantityPerParent = 4, TotalBaseQuantity = 24, Length = 40 });
            await ctx.SaveChangesAsync();
            yeni = kopya.Id;
        }

        using var scope = db.Services.CreateScope();
        // Copies the source product's child rows to the new product id.
        await scope.ServiceProvider.GetRequiredService<IProductPackagingSyncService>().DuplicateProductChildrenAsync(t.Urun, yeni);

        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var kopyalar = await ctx.ProductPackagings.Where(p => p.ProductId == yeni).ToListAsync();
            // The copy keeps the code, the total base quantity and the length.
            Assert.Equal(("KOLI", 24, 40m), (kopyalar.Single().PackagingCode, kopyalar.Single().TotalBaseQuantity, kopyalar.Single().Length!.Value));
            // The source still has its single row, so the row was copied, not moved.
            Assert.Equal(1, await ctx.ProductPackagings.CountAsync(p => p.ProductId == t.Urun));
        }
    }

    [Fact]
    public async Task Palet_plani_onizlenir_sonra_uygulanir_ve_palet_tanimi_acilir()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TemelVeriAsync(db);
        // This plan is for 40 cartons in 5 layers and is tied to the seeded carton definition.
        var planId = await PlanAsync(db, t, 40, t.Koli);
        using var scope = db.Services.CreateScope();
        var servis = scope.ServiceProvider.GetRequiredService<IPalletLoadPlanApplyService>();

        // The preview reports what applying would do. Its blocker text Engel serves as the assert
        // message if the plan cannot be applied.
        var oz = (await servis.OnizleAsync(planId)).Data!;
        Assert.True(oz.Uygulanabilir, oz.Engel);
        Assert.True(oz.YeniTanim && oz.VarsayilanOlacak && oz.VarsayilanCakismasi == null);
        // 24 base units per carton times 40 cartons per pallet gives 960, expressed in the base
        // unit AD.
        Assert.Equal((24m, 40, 960m, "AD"), (oz.KoliIciTemelBirim, oz.PaletBasinaKoli, oz.PaletBasinaTemelBirim, oz.TemelBirimKodu));
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            Assert.Equal(1, await ctx.ProductPackageDefinitions.CountAsync()); // önizleme yazmaz

        // Applies with true as the second argument and user id 7, which is later stored as the
        // applying user.
        var sonuc = await servis.UygulaAsync(planId, true, 7);
        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        Assert.True(sonuc.Data!.YeniTanimAcildi);
        // The summary lists 1 PLT = 40 KOL among the conversions written.
        Assert.Contains("1 PLT = 40 KOL", sonuc.Data.YazilanDonusumler);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var palet = await ctx.ProductPackageDefinitions.SingleAsync(d => d.Id == sonuc.Data.PaletTanimId);
            // The new pallet definition sits on the carton, holds 40 cartons or 960 base units,
            // and is default.
            Assert.Equal((t.Plt, (int?)t.Koli, 40m, 960m, true), (palet.PackageTypeUnitId, palet.ParentPackageDefinitionId, palet.ContentQuantity, palet.TotalBaseQuantity, palet.IsDefault));
            var plan = await ctx.PalletLoadPlans.SingleAsync(p => p.Id == planId);
            // The plan is marked applied and records both the definition it created and the user.
            Assert.Equal((PalletLoadPlanStatus.Uygulandi, (int?)palet.Id, (int?)7), (plan.Status, plan.AppliedPackageDefinitionId, plan.AppliedByUserId));
            // CasesPerPallet moves from the seeded 50 to the plan's 40.
            Assert.Equal(40, (await ctx.Products.SingleAsync(p => p.Id == t.Urun)).CasesPerPallet);
        }
        Assert.Contains((sonuc.Data.PaletTanimId, t.Plt, t.Kol, 40m), await DonusumlerAsync(db, t.Urun));

        // Aynı plan yeniden uygulanınca aynı tanım güncellenir, ikinci tanım açılmaz.
        var tekrar = await servis.UygulaAsync(planId, true, 7);
        // The second apply reuses the recorded definition and opens no new one.
        Assert.Equal((false, sonuc.Data.PaletTanimId), (tekrar.Data!.YeniTanimAcildi, tekrar.Data.PaletTanimId));
        // Three conversions remain: carton to AD, pallet to AD and pallet to KOL, with no
        // duplicates from the repeat.
        Assert.Equal(3, (await DonusumlerAsync(db, t.Urun)).Count);
    }

    [Fact]
    public async Task Varsayilan_devredilmezse_yalniz_adet_palet_donusumu_yazilir()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TemelVeriAsync(db);
        using var scope = db.Services.CreateScope();
        var servis = scope.ServiceProvider.GetRequiredService<IPalletLoadPlanApplyService>();
        // The first plan is applied with true, so its pallet definition becomes the default.
        var ilk = (await servis.UygulaAsync(await PlanAsync(db, t, 40, t.Koli), true, null)).Data!.PaletTanimId;

        // The second plan is for 32 cartons, and 32 × 24 gives 768 base units per pallet.
        var ikinciPlan = await PlanAsync(db, t, 32, t.Koli);
        var oz = (await servis.OnizleAsync(ikinciPlan)).Data!;
        Assert.Equal((true, false), (oz.YeniTanim, oz.VarsayilanOlacak));
        // The preview reports a clash with the existing default pallet definition.
        Assert.NotNull(oz.VarsayilanCakismasi);
        // Applied with false, so the first definition stays default.
        var ikinci = (await servis.UygulaAsync(ikinciPlan, false, null)).Data!.PaletTanimId;

        var donusumler = await DonusumlerAsync(db, t.Urun);
        Assert.Contains((ikinci, t.Plt, t.Ad, 768m), donusumler);
        // The non-default definition gets only the PLT to AD conversion, with no PLT to KOL.
        Assert.DoesNotContain(donusumler, d => d.Tanim == ikinci && d.Hedef == t.Kol);
        // The first plan's PLT to KOL conversion at 40 is untouched.
        Assert.Contains((ilk, t.Plt, t.Kol, 40m), donusumler);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The card keeps the default's 40, not the second plan's 32.
        Assert.Equal(40, (await ctx.Products.SingleAsync(p => p.Id == t.Urun)).CasesPerPallet);
        Assert.False((await ctx.ProductPackageDefinitions.SingleAsync(d => d.Id == ikinci)).IsDefault);
    }

    [Fact]
    public async Task Koli_tanimi_olmayan_plan_uygulanamaz_ve_bos_olcu_tanimi_ezmez()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TemelVeriAsync(db);
        using var scope = db.Services.CreateScope();
        var servis = scope.ServiceProvider.GetRequiredService<IPalletLoadPlanApplyService>();
        // This plan has no carton definition.
        var plan = await PlanAsync(db, t, 40, null);
        var oz = (await servis.OnizleAsync(plan)).Data!;
        // Without a carton definition the plan is not applicable, and Engel gives the reason.
        Assert.False(oz.Uygulanabilir);
        Assert.NotNull(oz.Engel);
        // Applying is refused as well.
        Assert.False((await servis.UygulaAsync(plan, true, null)).IsSuccess);
        // An id with no matching plan makes the preview fail.
        Assert.False((await servis.OnizleAsync(plan + 1000)).IsSuccess);

        // Writes length 40, width 0 and height 25 to the carton, with null for the gross weight.
        Assert.True((await servis.KoliOlculeriniYazAsync(t.Koli, 40, 0, 25, null, 3)).IsSuccess);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var koli = await ctx.ProductPackageDefinitions.SingleAsync(d => d.Id == t.Koli);
        // The zero width ends up as null, and the null weight argument leaves the seeded 12.5 in
        // place.
        Assert.Equal((40m, (decimal?)null, 25m, 12.5m), (koli.Length!.Value, koli.Width, koli.Height!.Value, koli.GrossWeight!.Value));
    }
}
