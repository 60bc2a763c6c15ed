/*
 * Exercises the dispatch list service against a test database built by the shared TestDatabase
 * helper. Each test seeds two customers' confirmed orders through VeriAsync and builds requests
 * with Istek. It calls the service through a fresh scope from Servis and reads the stored list
 * back with ListeAsync to check its status, item quantities and what is left in the planning pool.
 * Quantities move from order lines into the pool, from the pool onto a list, and back again on
 * update, split, merge, cancel or a stock decision. Two tests use no database: one drives the
 * scenario planner directly and one drives a desktop pool line item.
 */
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Services.Core;
using CYRIVIA.Infrastructure.Services.Sales;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.Sales;

/// <summary>
/// Çıkış (sevk) listesi işleri, App'in kurduğu biçimde PostgreSQL üzerinde: havuzdan liste kurma,
/// kalem ekleme/çıkarma, bölme/birleştirme, onay → hazırlık → irsaliye → yola çıkış → teslim,
/// iptal ve reddedilmesi gereken geçişler.
/// </summary>
public class DispatchListServiceTests
{
    /// <summary>
    /// Satirlar holds order line ids in seeding order: index 0 is A's 10-unit line, 1 is A's 6-unit
    /// line and 2 is B's 8-unit line. The indexes passed to Istek refer to these positions.
    /// </summary>
    private sealed record Veri(int DepoId, int MusteriA, int MusteriB, int[] Satirlar);

    /// <summary>
    /// The extra registrations from ekran run first. The service registrations added after them win
    /// when the same interface is registered twice, because the default container resolves the last
    /// registration. PostConfigure only fills BaseUrl and DespatchUrl when they are empty, so any
    /// configured values are kept.
    /// </summary>
    private static Task<TestDatabase> VeritabaniAsync(Action<IServiceCollection>? ekran = null) => TestDatabase.CreateAsync(s =>
    {
        ekran?.Invoke(s);
        s.AddScoped<Application.Interfaces.System.ICodeSequenceService, CodeSequenceService>();
        s.AddScoped<IDeliveryNoteService, DeliveryNoteService>();
        s.AddScoped<IDispatchListService, DispatchListService>();
        s.PostConfigure<Infrastructure.Services.Gartevia.GarteviaSettings>(g =>
        {
            if (string.IsNullOrEmpty(g.BaseUrl)) g.BaseUrl = "http://localhost/";
            if (string.IsNullOrEmpty(g.DespatchUrl)) g.DespatchUrl = "http://localhost/";
        });
    });

    /// <summary>
    /// Every call opens a new scope and resolves a new service, so one call's scoped objects are
    /// never reused by the next. Each step therefore works only from what earlier steps stored.
    /// </summary>
    private static IDispatchListService Servis(TestDatabase db) =>
        db.Services.CreateScope().ServiceProvider.GetRequiredService<IDispatchListService>();

    // İki müşteri, iki onaylı sipariş: A'da iki satır (10 + 6), B'de bir satır (8).
    private static async Task<Veri> VeriAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
        var birim = new Unit { UnitCode = "ADT", UnitName = "Adet" };
        var kdv = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10m };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Kuru Gıda" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        var ulke = new Country { CountryCode = "TR", CountryName = "Türkiye" };
        ctx.AddRange(para, birim, kdv, kategori, marka, ulke);
        // Master records are saved before products, partners and orders are built, because those
        // read the generated Id values as foreign keys. The later SaveChangesAsync calls follow
        // the same rule.
        await ctx.SaveChangesAsync();
        // Both products share the same master data and differ only in code, so lines are told
        // apart by their order line id, not by product.
        Product Urun(string kod) => new() { ProductCode = kod, ProductName = kod, CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, TaxId = kdv.Id, CurrencyId = para.Id, PackQuantity = 2, GrossWeight = 5m };
        var u1 = Urun("U-1"); var u2 = Urun("U-2");
        var a = new BusinessPartner { PartnerCode = "120.01", CompanyName = "Alıcı A", CurrencyId = para.Id };
        var b = new BusinessPartner { PartnerCode = "120.02", CompanyName = "Alıcı B", CurrencyId = para.Id };
        var depo = new Domain.Entities.MDM.Warehouse { WarehouseCode = "D1", WarehouseName = "Ana Depo" };
        ctx.AddRange(u1, u2, a, b, depo);
        await ctx.SaveChangesAsync();
        var adresA = new Address { EntityType = "BusinessPartner", EntityId = a.Id, CountryId = ulke.Id, IsShippingAddress = true, AddressLine1 = "A Cad. 1" };
        var adresB = new Address { EntityType = "BusinessPartner", EntityId = b.Id, CountryId = ulke.Id, IsShippingAddress = true, AddressLine1 = "B Cad. 2" };
        ctx.AddRange(adresA, adresB);
        await ctx.SaveChangesAsync();
        SalesOrder Siparis(string no, BusinessPartner m, Address adr, params (Product U, decimal Q)[] s)
        {
            // Both orders are saved as Confirmed in the one warehouse. The pool query in
            // CreateFromPool filters by that warehouse and expects to find both of them.
            var o = new SalesOrder { OrderNumber = no, OrderDate = DateTime.Today, CustomerId = m.Id, ShippingAddressId = adr.Id, WarehouseId = depo.Id, CurrencyId = para.Id, RequestedDeliveryDate = DateTime.Today.AddDays(1), Status = OrderStatus.Confirmed };
            foreach (var (u, q) in s) o.Details.Add(new SalesOrderDetail { LineNumber = o.Details.Count + 1, ProductId = u.Id, UnitId = birim.Id, OrderedQuantity = q, UnitPrice = 10m });
            return o;
        }
        var sa = Siparis("SIP-1", a, adresA, (u1, 10m), (u2, 6m));
        var sb = Siparis("SIP-2", b, adresB, (u1, 8m));
        ctx.AddRange(sa, sb);
        await ctx.SaveChangesAsync();
        // Concat keeps SIP-1's lines before SIP-2's, which fixes the index order that Istek relies
        // on.
        return new Veri(depo.Id, a.Id, b.Id, sa.Details.Concat(sb.Details).Select(d => d.Id).ToArray());
    }

    /// <summary>
    /// Each tuple is an index into Satirlar plus a quantity in units, so (0, 4m) plans 4 of A's
    /// 10-unit line. With no tuples, the request has an empty Lines list, which CreateFromPool
    /// expects the service to refuse.
    /// </summary>
    private static CreateDispatchListDto Istek(Veri v, params (int Satir, decimal Q)[] s) => new()
    {
        WarehouseId = v.DepoId, VehiclePlate = "34 ABC 12", DriverName = "Şoför",
        Lines = s.Select(x => new CreateDispatchLineDto { SalesOrderDetailId = v.Satirlar[x.Satir], Quantity = x.Q }).ToList(),
    };

    private static async Task<DispatchList> ListeAsync(TestDatabase db, int id)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // Reads through a new untracked context, so the result reflects what the service
        // committed. Items are loaded as stored, so tests that care about removed items filter
        // IsDeleted themselves.
        return await ctx.DispatchLists.Include(d => d.Items).AsNoTracking().FirstAsync(d => d.Id == id);
    }

    [Fact]
    public void ScenarioPlanner_SplitLine_PlansNoMoreThanTheLineHas()
    {
        // 9 units at 2 a case make 5 cases; by weight each vehicle takes 3, so the line is split 3 + 2.
        var satir = new DispatchScenarioPlanner.LineInput { SalesOrderDetailId = 1, SalesOrderId = 1, CustomerId = 1, StopKey = "1-1",
            PlannableQuantity = 9m, PlannableCases = 5, UnitsPerCase = 2, WeightKgPerCase = 10m };
        // Each vehicle has a capacity of 30 kg. At 10 kg a case, one vehicle carries 30 / 10 = 3
        // cases, so the 5 cases cannot fit on one vehicle and must be split.
        var araclar = new[] { 1, 2 }.Select(i => new DispatchScenarioPlanner.VehicleInput { Id = i, Plate = $"34 AB {i}", CapacityKg = 30m }).ToList();

        var senaryolar = DispatchScenarioPlanner.Build(new[] { satir }, araclar);

        // Three scenarios are expected, and every one of them must split the line in the same way.
        Assert.Equal(3, senaryolar.Count);
        foreach (var parcalar in senaryolar.Select(s => s.Lists.SelectMany(l => l.Lines).ToList()))
        {
            Assert.Equal(new[] { 3, 2 }, parcalar.Select(p => p.Cases));
            // The second part is 3 units, not 2 cases × 2 = 4. After 6 units go on the first
            // vehicle, only 9 - 6 = 3 remain, so the last part is capped at what the line still
            // has.
            Assert.Equal(new[] { 6m, 3m }, parcalar.Select(p => p.Quantity));
        }
    }

    [Fact]
    public async Task CreateFromPool_ReservesPlannedQuantity()
    {
        await using var db = await VeritabaniAsync();
        var v = await VeriAsync(db);
        var svc = Servis(db);

        // Before any list exists, the pool shows both orders and all three lines of the warehouse.
        var havuz = (await svc.GetPoolAsync(new DispatchPoolFilterDto { WarehouseId = v.DepoId })).Data!;
        Assert.Equal(2, havuz.Orders.Count);
        Assert.Equal(3, havuz.Totals.LineCount);

        // Plans 4 of A's first line and all 8 of B's line. Both go onto a single draft list,
        // giving two items from two orders.
        var olusan = await svc.CreateAsync(Istek(v, (0, 4m), (2, 8m)), 1, "test");
        Assert.True(olusan.IsSuccess, olusan.ErrorMessage);
        var ozet = Assert.Single(olusan.Data!.Created);
        Assert.Equal((int)DispatchListStatus.Draft, ozet.StatusValue);
        Assert.Equal(2, ozet.ItemCount);
        Assert.Equal(2, ozet.OrderCount);

        // Planlanan miktar havuzdan düşer: B'nin tek satırı tükendi, A'nın ilk satırında 6 kaldı.
        havuz = (await Servis(db).GetPoolAsync(new DispatchPoolFilterDto { WarehouseId = v.DepoId })).Data!;
        var satir = havuz.Orders.SelectMany(o => o.Lines).Single(l => l.SalesOrderDetailId == v.Satirlar[0]);
        Assert.Equal(6m, satir.PlannableQuantity);
        Assert.DoesNotContain(havuz.Orders, o => o.CustomerId == v.MusteriB);

        // Planlanabilir miktarı aşan ve satırsız istek reddedilir.
        Assert.False((await Servis(db).CreateAsync(Istek(v, (0, 7m)), 1, "test")).IsSuccess);
        Assert.False((await Servis(db).CreateAsync(Istek(v), 1, "test")).IsSuccess);
    }

    [Fact]
    public async Task Update_AddsAndRemovesItems_SplitAndMergeMoveThem()
    {
        await using var db = await VeritabaniAsync();
        var v = await VeriAsync(db);
        // Starts with both of A's lines at their full quantities, 10 and 6.
        var id = (await Servis(db).CreateAsync(Istek(v, (0, 10m), (1, 6m)), 1, "test")).Data!.Created[0].Id;

        // Satır 1 çıkar, B'nin satırı eklenir, satır 0'ın miktarı değişir.
        var guncel = await Servis(db).UpdateAsync(new UpdateDispatchListDto
        {
            DispatchListId = id, WarehouseId = v.DepoId, VehiclePlate = "34 XYZ 99",
            Lines = { new() { SalesOrderDetailId = v.Satirlar[0], Quantity = 5m }, new() { SalesOrderDetailId = v.Satirlar[2], Quantity = 8m } },
        }, 1, "test");
        Assert.True(guncel.IsSuccess, guncel.ErrorMessage);
        var liste = await ListeAsync(db, id);
        // Only rows not marked IsDeleted are counted, because removed items may remain stored with
        // that flag. A's first line at 5 and B's line at 8 are expected to remain.
        var aktif = liste.Items.Where(i => !i.IsDeleted).ToList();
        Assert.Equal(2, aktif.Count);
        Assert.Equal(5m, aktif.Single(i => i.SalesOrderDetailId == v.Satirlar[0]).OrderedQuantity);
        Assert.Contains(aktif, i => i.CustomerId == v.MusteriB);
        // The same update call also changes header fields such as the vehicle plate.
        Assert.Equal("34 XYZ 99", liste.VehiclePlate);

        // B'nin kalemi yeni listeye ayrıştırılır, sonra geri birleştirilir.
        var bKalem = aktif.Single(i => i.CustomerId == v.MusteriB);
        // Moves 3 of B's 8 units onto a new list. That list takes its header only from
        // NewListHeader.
        var bol = await Servis(db).SplitAsync(new SplitDispatchListDto
        {
            SourceDispatchListId = id, NewListHeader = new CreateDispatchListDto { VehiclePlate = "06 B 1" },
            Lines = { new SplitLineDto { SourceItemId = bKalem.Id, Quantity = 3m } },
        }, 1, "test");
        Assert.True(bol.IsSuccess, bol.ErrorMessage);
        // The source item keeps its id and is reduced to 8 - 3 = 5.
        Assert.Equal(5m, (await ListeAsync(db, id)).Items.Single(i => i.Id == bKalem.Id).OrderedQuantity);
        var birles = await Servis(db).MergeAsync(new MergeDispatchListsDto { TargetDispatchListId = id, SourceDispatchListIds = { bol.Data!.Target.Id } }, 1, "test");
        Assert.True(birles.IsSuccess, birles.ErrorMessage);
        // Merging back adds the 3 units onto the same source item, giving 5 + 3 = 8, rather than
        // creating a second item for the line.
        Assert.Equal(8m, (await ListeAsync(db, id)).Items.Single(i => i.Id == bKalem.Id).OrderedQuantity);
        // The list created by the split has nothing left after the merge, and the test expects it
        // to be cancelled.
        Assert.Equal(DispatchListStatus.Cancelled, (await ListeAsync(db, bol.Data.Target.Id)).Status);
    }

    [Fact]
    public async Task Merge_SourceWithUnmovableLine_StaysOpenWithThatLine()
    {
        await using var db = await VeritabaniAsync();
        var v = await VeriAsync(db);
        // The target list holds A's first line only.
        var hedef = (await Servis(db).CreateAsync(Istek(v, (0, 10m)), 1, "test")).Data!.Created[0].Id;
        // The source list holds A's second line and B's line.
        var kaynak = (await Servis(db).CreateAsync(Istek(v, (1, 6m), (2, 8m)), 1, "test")).Data!.Created[0].Id;
        // B'nin kalemi hazırlığa girmiş: taşınamaz.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var kalem = await ctx.Set<DispatchListItem>().SingleAsync(i => i.DispatchListId == kaynak && i.SalesOrderDetailId == v.Satirlar[2]);
            // The status is changed directly in the database, bypassing the service, to put one
            // item past the point where it can be moved.
            kalem.ItemStatus = DispatchItemStatus.Preparing;
            await ctx.SaveChangesAsync();
        }

        var birles = await Servis(db).MergeAsync(new MergeDispatchListsDto { TargetDispatchListId = hedef, SourceDispatchListIds = { kaynak } }, 1, "test");

        // The merge still succeeds as a whole: the movable item goes to the target and the blocked
        // one stays behind.
        Assert.True(birles.IsSuccess, birles.ErrorMessage);
        var kalan = await ListeAsync(db, kaynak);
        // Because one item remains, the source list is not cancelled, unlike the emptied list in
        // the previous test.
        Assert.NotEqual(DispatchListStatus.Cancelled, kalan.Status);
        Assert.Equal(v.Satirlar[2], Assert.Single(kalan.Items, i => !i.IsDeleted).SalesOrderDetailId);
    }

    [Fact]
    public async Task Lifecycle_ConfirmPrepareDeliveryNotesLoadShipDeliver()
    {
        await using var db = await VeritabaniAsync();
        var v = await VeriAsync(db);
        // All three lines go on one list, covering both customers.
        var id = (await Servis(db).CreateAsync(Istek(v, (0, 10m), (1, 6m), (2, 8m)), 1, "test")).Data!.Created[0].Id;

        Assert.True((await Servis(db).ConfirmAsync(id, 1)).IsSuccess);
        // Right after confirmation, none of the three items counts as prepared.
        Assert.Equal(3, await Servis(db).HazirlanmayanKalemSayAsync(id));
        // With eksikleTamamla set, the list reaches PrepareComplete and no item is left
        // unprepared. With taslakKes set, the same call also cuts draft delivery notes.
        var hazirlik = await Servis(db).CompletePreparationAsync(id, eksikleTamamla: true, taslakKes: true, 1, "depo");
        Assert.True(hazirlik.IsSuccess, hazirlik.ErrorMessage);
        Assert.Equal((int)DispatchListStatus.PrepareComplete, hazirlik.Data!.YeniDurum);
        Assert.Equal(0, await Servis(db).HazirlanmayanKalemSayAsync(id));

        // Müşteri başına bir taslak irsaliye; kalemler irsaliye satırına bağlanır.
        Assert.Equal(2, hazirlik.Data.Kesim!.CreatedCount);
        var ozetler = (await Servis(db).CikisIrsaliyeOzetleriAsync(id)).Data!;
        Assert.Equal(2, ozetler.Count);
        // A's total is its two lines, 10 + 6 = 16. B's draft holds its single 8-unit line.
        Assert.Equal(16m, ozetler.Single(o => o.MusteriId == v.MusteriA).ToplamMiktar);
        // Every item, including B's, must be linked to a delivery note line.
        Assert.All((await ListeAsync(db, id)).Items, i => Assert.NotNull(i.DeliveryNoteDetailId));

        // Yükleme kontrolü: A'nın ikinci kalemi 4 yüklenir; taslak irsaliye satırı sayıma hizalanır.
        var kontrol = (await Servis(db).GetLoadCheckAsync(id)).Data!;
        Assert.Equal(3, kontrol.Items.Count);
        // Only A's second line was planned at 6, so this picks it uniquely. The later i ==
        // eksikKalem comparison is by reference, which works because both values come from the
        // same kontrol list.
        var eksikKalem = kontrol.Items.Single(i => i.PlannedQuantity == 6m);
        // Every other item is confirmed at its prepared quantity, so only one count differs from
        // the plan.
        var sayim = await Servis(db).ConfirmLoadCheckAsync(new ConfirmLoadCheckDto
        {
            DispatchListId = id,
            Items = kontrol.Items.Select(i => new ConfirmLoadCheckItemDto { ItemId = i.ItemId, LoadedQuantity = i == eksikKalem ? 4m : i.PreparedQuantity }).ToList(),
        }, 1, "yükleme");
        Assert.True(sayim.IsSuccess, sayim.ErrorMessage);
        Assert.Equal(4m, sayim.Data!.Items.Single(i => i.ItemId == eksikKalem.ItemId).LoadedQuantity);
        // A's draft total follows the count: 10 + 4 = 14 instead of 16.
        Assert.Equal(14m, (await Servis(db).CikisIrsaliyeOzetleriAsync(id)).Data!.Single(o => o.MusteriId == v.MusteriA).ToplamMiktar);

        // Shipping and delivery both succeed from the loaded state reached above.
        // RefusedTransitions shows that both are refused on a draft.
        Assert.True((await Servis(db).MarkShippedAsync(id, 1)).IsSuccess);
        Assert.True((await Servis(db).MarkDeliveredAsync(id, 1)).IsSuccess);
        var son = await ListeAsync(db, id);
        Assert.Equal(DispatchListStatus.Delivered, son.Status);
        // Every item reaches Delivered, not only the list header.
        Assert.All(son.Items, i => Assert.Equal(DispatchItemStatus.Delivered, i.ItemStatus));
    }

    [Fact]
    public async Task PreparedList_IsOfferedByDeliveryNoteForm_ThatSavesItsLotsAndShipsIt()
    {
        // Uses the app's screen registrations so the desktop delivery-note form can be built from
        // the container. The dispatch registrations added after them take precedence for shared
        // interfaces.
        await using var db = await VeritabaniAsync(SalesScreenTests.AppKayitlari);
        var v = await VeriAsync(db);
        var id = (await Servis(db).CreateAsync(Istek(v, (0, 10m), (1, 6m), (2, 8m)), 1, "test")).Data!.Created[0].Id;
        Assert.True((await Servis(db).ConfirmAsync(id, 1)).IsSuccess);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Lot numbers are derived from each item's quantity (LOT-10, LOT-6, LOT-8), so the
            // saved note lines can be matched back to their items in the last assertion.
            foreach (var k in ctx.DispatchListItems.Where(i => i.DispatchListId == id)) k.LotNumber = $"LOT-{k.OrderedQuantity:0}";
            await ctx.SaveChangesAsync();
        }
        // taslakKes is false, so no draft notes exist and the note is created only by the form
        // below.
        Assert.True((await Servis(db).CompletePreparationAsync(id, eksikleTamamla: true, taslakKes: false, 1, "depo")).IsSuccess);
        Assert.Equal(DispatchListStatus.PrepareComplete, (await ListeAsync(db, id)).Status);

        // İrsaliye → Yeni → "Çıkış Listesinden": hazırlığı biten liste sunulur, lotlarıyla yüklenir ve kaydedilir.
        var form = ActivatorUtilities.CreateInstance<Desktop.ViewModels.Sales.CreateDeliveryNoteViewModel>(db.Services.CreateScope().ServiceProvider);
        await form.InitializeAsync(null);
        form.CreationMode = "CIKIS_LISTESI";
        // The lists arrive asynchronously, so the test polls for up to 500 × 20 ms = 10 s until
        // any dispatch list appears.
        for (var i = 0; i < 500 && form.DispatchLists.Count == 0; i++) await Task.Delay(20);
        form.SelectedDispatchList = Assert.Single(form.DispatchLists, d => d.Id == id);
        // After the list is selected, the test waits until all three items have arrived as
        // delivery lines, with the same 10 s limit.
        for (var i = 0; i < 500 && form.DeliveryLines.Count < 3; i++) await Task.Delay(20);
        await form.BuildPreviewCommand.ExecuteAsync(null);
        // The preview is built before saving, in the same order a user runs the commands.
        await form.SaveDeliveryNoteCommand.ExecuteAsync(null);

        Assert.Null(form.ErrorMessage);
        // Saving the note moves the dispatch list itself to Shipped.
        Assert.Equal(DispatchListStatus.Shipped, (await ListeAsync(db, id)).Status);
        await using var oku = await db.Factory.CreateDbContextAsync();
        var satirlar = await oku.Set<DeliveryNoteDetail>().Select(d => new { d.LotNumber, d.QuantityShipped }).ToListAsync();
        // Each saved note line is formatted as lot:quantity and then sorted, so the check does not
        // depend on the order in which rows come back. Both the lot and the shipped quantity must
        // match the item they came from.
        Assert.Equal(["LOT-10:10", "LOT-6:6", "LOT-8:8"], satirlar.Select(s => $"{s.LotNumber}:{s.QuantityShipped:0}").Order());
    }

    [Fact]
    public async Task ShortPicking_GoesToStockDecision_ThatClosesTheOrderShortfall()
    {
        await using var db = await VeritabaniAsync();
        var v = await VeriAsync(db);
        // Plans A's 10-unit line and B's 8-unit line.
        var id = (await Servis(db).CreateAsync(Istek(v, (0, 10m), (2, 8m)), 1, "test")).Data!.Created[0].Id;
        Assert.True((await Servis(db).ConfirmAsync(id, 1)).IsSuccess);
        // Depo A'nın kaleminden 6 toplar, B'ninkinden hiç toplayamaz.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var a = await ctx.DispatchListItems.SingleAsync(i => i.DispatchListId == id && i.SalesOrderDetailId == v.Satirlar[0]);
            // Only A's item is given a prepared quantity, 6 of 10. B's item is left untouched.
            a.PreparedQuantity = 6m;
            await ctx.SaveChangesAsync();
        }

        // Eksikler tamamlanmadan bitirilen hazırlık stok kararına düşer; toplanan kısım taslağa kesilir.
        var hazirlik = await Servis(db).CompletePreparationAsync(id, eksikleTamamla: false, taslakKes: true, 1, "depo");
        // Without filling shortfalls, the list stops in StockCorrectionPending instead of
        // PrepareComplete.
        Assert.Equal((int)DispatchListStatus.StockCorrectionPending, hazirlik.Data!.YeniDurum);
        // Both items are short: A by 10 - 6 = 4, and B by all 8.
        Assert.Equal(2, hazirlik.Data.EksikKalem);
        // Only A picked anything, so only one customer gets a draft note.
        Assert.Equal(1, hazirlik.Data.Kesim!.CreatedCount);

        // An unrecognised decision string is refused.
        Assert.False((await Servis(db).ApplyStockDecisionAsync(new DispatchStockDecisionDto { DispatchListId = id, Decision = "bilinmeyen" }, 1, "depo")).IsSuccess);
        // SIPARISI_GUNCELLE reduces the plan to what was picked. The list moves on to Loading, A's
        // item drops to 6, and B's unpicked item is cancelled.
        var karar = await Servis(db).ApplyStockDecisionAsync(new DispatchStockDecisionDto { DispatchListId = id, Decision = "SIPARISI_GUNCELLE", Note = "stok yok" }, 1, "depo");
        Assert.True(karar.IsSuccess, karar.ErrorMessage);
        var liste = await ListeAsync(db, id);
        Assert.Equal(DispatchListStatus.Loading, liste.Status);
        Assert.Equal(6m, liste.Items.Single(i => i.SalesOrderDetailId == v.Satirlar[0]).OrderedQuantity);
        Assert.Equal(DispatchItemStatus.Cancelled, liste.Items.Single(i => i.SalesOrderDetailId == v.Satirlar[2]).ItemStatus);
        // The sales order line is read back separately to show that the reduction to 6 also
        // reaches the order, not only the dispatch item.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            Assert.Equal(6m, (await ctx.Set<SalesOrderDetail>().SingleAsync(d => d.Id == v.Satirlar[0])).OrderedQuantity);
        // Karar bir kez uygulanır.
        Assert.False((await Servis(db).ApplyStockDecisionAsync(new DispatchStockDecisionDto { DispatchListId = id, Decision = "BEKLET" }, 1, "depo")).IsSuccess);
    }

    [Fact]
    public void PoolLine_loaded_from_the_editor_reports_the_edited_quantity()
    {
        // 12'li koli, 5 koli planlanabilir: 25 ve 30 adet ikisi de 3 koli eder.
        var satir = new Desktop.ViewModels.Sales.PoolLineItem(new DispatchPoolLineDto { UnitsPerCase = 12, PlannableCases = 5, PlannableQuantity = 60m });
        var gorulen = new List<decimal>();
        // Records every AssignedQuantity the item reports through AtamaDegisti.
        satir.AtamaDegisti = s => gorulen.Add(s.AssignedQuantity);

        satir.DuzenlemedenYukle(25m);
        satir.DuzenlemedenYukle(30m);

        // Both edits are reported with the units as typed, even though they round to the same 3
        // cases (3 × 12 = 36 units). The second load is neither skipped nor rounded to whole
        // cases.
        Assert.Equal([25m, 30m], gorulen);
    }

    [Fact]
    public async Task RefusedTransitions_AndCancel()
    {
        await using var db = await VeritabaniAsync();
        var v = await VeriAsync(db);
        // Creates a draft list with A's 10-unit line and B's 8-unit line.
        var id = (await Servis(db).CreateAsync(Istek(v, (0, 10m), (2, 8m)), 1, "test")).Data!.Created[0].Id;

        // Taslak liste yola çıkamaz, teslim edilemez, hazırlığı bitirilemez, stok kararı almaz.
        Assert.False((await Servis(db).MarkShippedAsync(id, 1)).IsSuccess);
        Assert.False((await Servis(db).MarkDeliveredAsync(id, 1)).IsSuccess);
        Assert.False((await Servis(db).CompletePreparationAsync(id, true, false, 1, "depo")).IsSuccess);
        // Creating delivery notes is refused for a draft as well.
        Assert.False((await Servis(db).CreateDeliveryNotesAsync(new CreateDispatchDeliveryNotesDto { DispatchListId = id }, 1, "depo")).IsSuccess);

        Assert.True((await Servis(db).ConfirmAsync(id, 1)).IsSuccess);
        // Confirming a second time is refused, because the first call already moved the list out
        // of Draft.
        Assert.False((await Servis(db).ConfirmAsync(id, 1)).IsSuccess);

        // İptal edilen liste kalemleri iptal eder ve havuza geri bırakır; tekrar iptal/onay yok.
        Assert.True((await Servis(db).CancelAsync(id, 1)).IsSuccess);
        Assert.Equal(DispatchListStatus.Cancelled, (await ListeAsync(db, id)).Status);
        Assert.False((await Servis(db).CancelAsync(id, 1)).IsSuccess);
        Assert.False((await Servis(db).ConfirmAsync(id, 1)).IsSuccess);
        // No warehouse filter is set here, so the pool is read across all warehouses.
        var havuz = (await Servis(db).GetPoolAsync(new DispatchPoolFilterDto())).Data!;
        // Cancellation released all 10 units of A's first line, back to the seeded quantity.
        Assert.Equal(10m, havuz.Orders.SelectMany(o => o.Lines).Single(l => l.SalesOrderDetailId == v.Satirlar[0]).PlannableQuantity);

        // Yola çıkmış liste iptal edilemez, rotası değişmez.
        var ikinci = (await Servis(db).CreateAsync(Istek(v, (2, 8m)), 1, "test")).Data!.Created[0].Id;
        Assert.True((await Servis(db).ConfirmAsync(ikinci, 1)).IsSuccess);
        Assert.True((await Servis(db).CompletePreparationAsync(ikinci, true, false, 1, "depo")).IsSuccess);
        Assert.True((await Servis(db).MarkShippedAsync(ikinci, 1)).IsSuccess);
        // Once the list has shipped, cancellation is refused.
        Assert.False((await Servis(db).CancelAsync(ikinci, 1)).IsSuccess);
        // Once the list has shipped, its route cannot be changed either.
        Assert.False((await Servis(db).SetRouteAsync(ikinci, new DispatchRouteDto { DistanceKm = 12m })).IsSuccess);
    }
}
