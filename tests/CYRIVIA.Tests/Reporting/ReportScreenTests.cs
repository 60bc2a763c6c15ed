/*
 * Checks the stock, sales, production and substitution reports and the executive dashboard by
 * loading their view models over seeded data and comparing the computed figures with sums worked
 * out by hand. SiparislerAsync and UretimEmirleriAsync seed orders and production orders whose
 * dates are offsets from Bugun, so "today", "this month" and date-range filters have fixed
 * expectations. Each test gets a fresh database from KurAsync and runs the screen's load command
 * before reading its totals and rows.
 */
using CYRIVIA.Desktop.ViewModels.Reports;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static CYRIVIA.Tests.Operations.OperationsFixture;
using OrderStatus = CYRIVIA.Domain.Enums.OrderStatus;

namespace CYRIVIA.Tests.Reporting;

/// <summary>
/// Stok, satış ve üretim raporları, ikame raporu ve yönetici özeti, ekranların view model'leri üzerinden.
/// </summary>
public class ReportScreenTests
{
    /// <summary>
    /// Midnight of the day the class is loaded; every seeded date is built from it so the tests
    /// compare against the same "today".
    /// </summary>
    private static readonly DateTime Bugun = DateTime.Today;

    /// <summary>
    /// SO-1 (C1, 1800, sevk edildi) ve SO-2 (C2, 550, teslim edildi) bugün 00:00; SO-3 (C1, 635, taslak)
    /// bugün 09:30; SO-4 (1000) iptal; SO-5 (999) geçen yıl.
    /// </summary>
    private static async Task SiparislerAsync(TestDatabase db, Temel t)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var ulke = new Country { CountryCode = "TR", CountryName = "Türkiye" };
        var c1 = new BusinessPartner { PartnerCode = "120.01", CompanyName = "C1", PartnerType = BusinessPartnerType.Customer, CurrencyId = t.Para };
        var c2 = new BusinessPartner { PartnerCode = "120.02", CompanyName = "C2", PartnerType = BusinessPartnerType.Customer, CurrencyId = t.Para };
        ctx.AddRange(ulke, c1, c2);
        // Saved first so c1 and c2 have ids for the address and the orders.
        await ctx.SaveChangesAsync();
        // Only c1 has an address, and every order uses it as its shipping address whatever its
        // customer is.
        var adres = new Address { EntityType = "BusinessPartner", EntityId = c1.Id, CountryId = ulke.Id, IsShippingAddress = true, AddressLine1 = "Merkez 1" };
        ctx.Add(adres);
        await ctx.SaveChangesAsync();
        // Each order gets the same date as requested delivery date, so a date filter on either
        // field sees the same set.
        SalesOrder Siparis(string no, BusinessPartner m, DateTime tarih, decimal tutar, OrderStatus durum) => new()
        {
            OrderNumber = no, OrderDate = tarih, CustomerId = m.Id, ShippingAddressId = adres.Id, CurrencyId = t.Para,
            RequestedDeliveryDate = tarih, TotalAmount = tutar, Status = durum
        };
        ctx.AddRange(
            Siparis("SO-1", c1, Bugun, 1800m, OrderStatus.Shipped),
            Siparis("SO-2", c2, Bugun, 550m, OrderStatus.Delivered),
            Siparis("SO-3", c1, Bugun.AddHours(9.5), 635m, OrderStatus.Draft),
            Siparis("SO-4", c2, Bugun.AddHours(10), 1000m, OrderStatus.Cancelled),
            Siparis("SO-5", c1, Bugun.AddYears(-1), 999m, OrderStatus.Confirmed));
        await ctx.SaveChangesAsync();
    }

    /// <summary>Bugün planlı iki emir: PO-1 baklava Hat 1'de, PO-2 şeker Hat 2'de.</summary>
    private static async Task<(int Hat1, int Po1)> UretimEmirleriAsync(TestDatabase db, Temel t)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var hat1 = new ProductionLine { LineCode = "L1", LineName = "Hat 1", WarehouseId = t.AnaDepo };
        var hat2 = new ProductionLine { LineCode = "L2", LineName = "Hat 2", WarehouseId = t.AnaDepo };
        ctx.AddRange(hat1, hat2);
        await ctx.SaveChangesAsync();
        // Both orders share the baklava BOM and the same planned quantity and dates, so only line,
        // product and number tell them apart.
        ProductionOrder Emir(string no, int urun, ProductionLine hat) => new()
        {
            OrderNumber = no, OrderType = "Standard", ProductId = urun, BOMId = t.BaklavaBom, PlannedQuantity = 10m, UnitId = t.Kg,
            ProductionLineId = hat.Id, PlannedStartDate = Bugun, PlannedEndDate = Bugun, Status = ProductionStatus.Planned
        };
        var po1 = Emir("PO-1", t.Baklava, hat1);
        ctx.AddRange(po1, Emir("PO-2", t.Seker, hat2));
        await ctx.SaveChangesAsync();
        return (hat1.Id, po1.Id);
    }

    [Fact]
    public async Task InventoryReports_CountTodaysMovements()
    {
        var (db, _, t) = await KurAsync();
        await using var _db = db;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Every movement is a 1 kg receipt into AnaDepo, so counts, not quantities, tell the
            // movements apart.
            InventoryTransaction Hareket(int urun, DateTime tarih) => new()
            {
                TransactionDate = tarih, TransactionType = InventoryTransactionType.Receipt, WarehouseId = t.AnaDepo,
                ProductId = urun, Quantity = 1m, UnitId = t.Kg
            };
            ctx.AddRange(Hareket(t.Un, Bugun), Hareket(t.Un, Bugun.AddHours(10.5)), Hareket(t.Seker, Bugun.AddHours(11)),
                Hareket(t.Baklava, Bugun.AddYears(-1)));
            await ctx.SaveChangesAsync();
        }

        var vm = new InventoryReportsViewModel(db.Factory);
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // Bugünün üç hareketi (un 00:00 ve 10:30, şeker 11:00) iki üründe; geçen yılın hareketi aralık dışında.
        Assert.Equal(3, vm.TotalMovements);
        Assert.Equal(2, vm.TopMovingCount);
    }

    [Fact]
    public async Task SalesReports_LeaveCancelledOrdersOut()
    {
        var (db, _, t) = await KurAsync();
        await using var _db = db;
        await SiparislerAsync(db, t);

        var vm = new SalesReportsViewModel(db.Factory);
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // 1800 + 550 + 635 = 2985 in 3 orders, 995 each on average; SO-4 is cancelled, SO-5 is last year.
        Assert.Equal((2985m, 3, 995m, 2), (vm.TotalSalesAmount, vm.OrderCount, vm.AverageOrderValue, vm.CustomerCount));
        // The order numbers are sorted first, so the check does not depend on the report's row
        // order.
        Assert.Equal(["SO-1", "SO-2", "SO-3"], vm.ReportData.Select(r => r.OrderNumber).Order());
    }

    [Fact]
    public async Task SalesReports_TotalsFollowTheSearchFilter()
    {
        var (db, _, t) = await KurAsync();
        await using var _db = db;
        await SiparislerAsync(db, t);

        // The search text matches customer C2's name, which only SO-2 carries.
        var vm = new SalesReportsViewModel(db.Factory) { SearchText = "C2" };
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // Arama yalnız SO-2'yi (C2, 550) bırakır; özet rakamlar da aynı siparişi sayar.
        Assert.Equal(["SO-2"], vm.ReportData.Select(r => r.OrderNumber));
        // One order of 550 gives an average of 550 / 1 = 550 and one customer.
        Assert.Equal((550m, 1, 550m, 1), (vm.TotalSalesAmount, vm.OrderCount, vm.AverageOrderValue, vm.CustomerCount));
    }

    [Fact]
    public async Task ExecutiveDashboard_ThisMonthAndToday_LeaveCancelledOrdersOut()
    {
        var (db, _, t) = await KurAsync();
        await using var _db = db;
        await SiparislerAsync(db, t);

        var vm = new ExecutiveDashboardViewModel(db.Factory);
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // "Bu Ay": 1800 + 550 + 635 = 2985 in 3 orders; only the draft SO-3 is pending.
        Assert.Equal((2985m, 3, 1), (vm.TotalSales, vm.TotalOrders, vm.PendingOrders));
        // "Bugün" aynı üç siparişi sayar; iptal edilen SO-4 dışarıda kalır.
        Assert.Equal((3, 2985m), (vm.TodayOrders, vm.TodaySales));
    }

    [Fact]
    public async Task ProductionReports_FilterByLineProductAndSearch()
    {
        var (db, _, t) = await KurAsync();
        await using var _db = db;
        var (hat1, _) = await UretimEmirleriAsync(db, t);
        var vm = new ProductionReportsViewModel(db.Factory);
        // Reloads with the current filters and returns the order numbers sorted; filters stay set
        // on the view model between calls, so each is set back to null before the next one is
        // tried.
        async Task<string[]> Liste()
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
            Assert.Null(vm.ErrorMessage);
            return vm.ReportData.Select(r => r.OrderNumber).Order().ToArray();
        }

        Assert.Equal(["PO-1", "PO-2"], await Liste());
        vm.SelectedLineId = hat1;
        Assert.Equal(["PO-1"], await Liste());
        vm.SelectedLineId = null;
        vm.SelectedProductId = t.Seker;
        Assert.Equal(["PO-2"], await Liste());
        vm.SelectedProductId = null;
        // The search text matches PO-1's product, so only PO-1 remains.
        vm.SearchText = "Baklava";
        Assert.Equal(["PO-1"], await Liste());
    }

    [Fact]
    public async Task SubstitutionReport_FiltersOnTheConsumptionDate()
    {
        var (db, _, t) = await KurAsync();
        await using var _db = db;
        var (_, po1) = await UretimEmirleriAsync(db, t);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var un = await ctx.Products.SingleAsync(p => p.Id == t.Un);
            // A second flour product in the same category and brand, to be consumed in place of
            // the BOM's flour.
            var un2 = new Product
            {
                ProductCode = "HM-UN2", ProductName = "Un 2", ProductType = "Hammadde", CategoryId = un.CategoryId, BrandId = un.BrandId,
                BaseUnitId = t.Kg, CurrencyId = t.Para
            };
            var parti = new ProductionBatch { BatchNumber = "P-1", ProductionOrderId = po1, ProductId = t.Baklava, ManufacturingDate = Bugun, PlannedQuantity = 10m, UnitId = t.Kg, Status = "COMPLETED" };
            ctx.AddRange(un2, parti);
            await ctx.SaveChangesAsync();
            var unSatiri = await ctx.BOMDetails.SingleAsync(d => d.BOMId == t.BaklavaBom && d.ComponentProductId == t.Un);
            // Registering it as an alternative on the flour line of the baklava BOM is what makes
            // its consumption count as a substitution.
            ctx.Add(new BOMDetailAlternative { BOMDetailId = unSatiri.Id, AlternativeProductId = un2.Id, Priority = 1 });
            // Geriye tarihli tüketim: 20 gün önce tüketilmiş, bugün kaydedilmiş.
            ctx.Add(new ProductionConsumption
            {
                ProductionOrderId = po1, ProductionBatchId = parti.Id, ComponentProductId = un2.Id, ConsumedLotNumber = "UN2-01",
                ConsumedQuantity = 8m, UnitId = t.Kg, ConsumedDate = Bugun.AddDays(-20)
            });
            await ctx.SaveChangesAsync();
        }

        // The range from 30 to 10 days ago includes the consumption date 20 days ago but not
        // today, when the row was saved, so the row only appears if the report filters on
        // ConsumedDate.
        var vm = new SubstitutionReportViewModel(db.Factory) { Baslangic = Bugun.AddDays(-30), Bitis = Bugun.AddDays(-10) };
        await vm.YukleCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        var satir = Assert.Single(vm.Satirlar);
        Assert.Equal(("Üretim", Bugun.AddDays(-20), "PO-1", 8m), (satir.Kaynak, satir.Tarih, satir.Belge, satir.Miktar));
        // YerineUrun is the BOM component that was replaced and KullanilanUrun is the one actually
        // used, both shown as code and name.
        Assert.Equal(("HM-UN - Un", "HM-UN2 - Un 2"), (satir.YerineUrun, satir.KullanilanUrun));
    }
}
