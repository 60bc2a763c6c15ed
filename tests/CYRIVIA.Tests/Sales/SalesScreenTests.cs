/*
 * Drives sales screens the way the desktop app wires them. AppKayitlari repeats the app's
 * registrations so view models can be resolved from a test container, and TemelVeriAsync seeds one
 * customer, product, payment term and address. One test reads the order edit view's XAML and
 * checks each binding path against the view model and line properties by reflection. The quotation
 * tests seed a signed-in admin, place the quotation list in the main window and drive invoicing
 * and leaving through MainViewModel. The discount tests poll a self-loading view model, and the
 * last test checks stored line gross amounts through the order service.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services;
using CYRIVIA.Infrastructure.Services.Core;
using CYRIVIA.Infrastructure.Services.MDM;
using CYRIVIA.Infrastructure.Services.Sales;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.Sales;

/// <summary>
/// Satış ekranlarının işleri, ekranın view model'i (ya da komutun çağırdığı servis) üzerinden:
/// sipariş düzenleme görünümü, tekliften fatura, ilk müşteri iskontosu, kayıttan sonra ayrılma ve
/// sipariş satırı brüt tutarı.
/// </summary>
public class SalesScreenTests
{
    /// <summary>
    /// Holds the ids of the seeded customer, product, unit and payment term returned by
    /// TemelVeriAsync.
    /// </summary>
    private sealed record Temel(int Musteri, int Urun, int Birim, int Vade);

    /// <summary>App.xaml.cs'in bu ekranlar için yaptığı kayıtlar.</summary>
    internal static void AppKayitlari(IServiceCollection s)
    {
        s.AddSingleton<INavigationService, NavigationService>();
        s.AddSingleton<ThemeService>();
        s.AddScoped<IAuthService, AuthService>();
        // Authorization is a singleton, so permissions loaded once in TeklifListesiAsync apply to
        // every screen resolved later.
        s.AddSingleton<IAuthorizationService, AuthorizationService>();
        s.AddSingleton<IUserMenuFavoritesService, UserMenuFavoritesService>();
        s.AddScoped<ICustomerCodeGenerator, CustomerCodeGenerator>();
        s.AddScoped<ISalesOrderService, SalesOrderService>();
        s.AddScoped<IDeliveryNoteService, DeliveryNoteService>();
        s.AddScoped<Application.Interfaces.System.ICodeSequenceService, CodeSequenceService>();
        s.AddScoped<ISalesInvoiceService, SalesInvoiceService>();
        s.AddScoped<ICustomerDiscountService, CustomerDiscountService>();
        s.AddScoped<IFefoLotSelectionService, FefoLotSelectionService>();
        s.AddScoped<ICreditService, CreditService>();
        s.AddScoped<IPriceService, PriceService>();
        s.AddScoped<IBarcodeAllocationService, BarcodeAllocationService>();
        s.AddScoped<IGs1DataAuditService, Gs1DataAuditService>();
        s.AddSingleton<MainViewModel>();
        // Screen view models are transient, so each resolve gives a fresh screen.
        s.AddTransient<SalesQuotationsViewModel>();
        s.AddTransient<CreateSalesInvoiceViewModel>();
        s.AddTransient<SalesInvoicesViewModel>();
        // Bu testler e-belge göndermez; Gartevia istemcileri yalnız kurulabilsin diye bu makineyi gösterir.
        s.PostConfigure<Infrastructure.Services.Gartevia.GarteviaSettings>(g =>
        {
            if (string.IsNullOrEmpty(g.BaseUrl)) g.BaseUrl = "http://localhost/";
            if (string.IsNullOrEmpty(g.DespatchUrl)) g.DespatchUrl = "http://localhost/";
        });
    }

    /// <summary>A ürünü (100 TL, %20 KDV), 30 gün vadeli bir müşteri ve sevk adresi.</summary>
    private static async Task<Temel> TemelVeriAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası", IsDefault = true };
        var birim = new Unit { UnitCode = "ADT", UnitName = "Adet" };
        var kdv = new Tax { TaxCode = "KDV20", TaxName = "KDV %20", Rate = 20m };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Kuru Gıda" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        var vade = new PaymentTerm { TermCode = "V30", TermName = "30 Gün", DueDays = 30 };
        var ulke = new Country { CountryCode = "TR", CountryName = "Türkiye" };
        ctx.AddRange(para, birim, kdv, kategori, marka, vade, ulke);
        await ctx.SaveChangesAsync();
        // ListPrice is 100 with 20% tax, the same figures the quotation lines below carry.
        var urun = new Product { ProductCode = "U-A", ProductName = "Ürün A", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, TaxId = kdv.Id, CurrencyId = para.Id, ListPrice = 100m };
        var musteri = new BusinessPartner { PartnerCode = "120.01", CompanyName = "Güneş Market", PartnerType = BusinessPartnerType.Customer, CurrencyId = para.Id };
        ctx.AddRange(urun, musteri);
        await ctx.SaveChangesAsync();
        // A single address serves as shipping, billing and default, so screens that pick any of
        // these find the same one.
        ctx.Add(new Address { EntityType = "BusinessPartner", EntityId = musteri.Id, CountryId = ulke.Id, IsShippingAddress = true, IsBillingAddress = true, IsDefault = true, AddressLine1 = "Sanayi Cad. 1" });
        await ctx.SaveChangesAsync();
        return new Temel(musteri.Id, urun.Id, birim.Id, vade.Id);
    }

    [Fact]
    public void EditSalesOrderView_binds_existing_members_of_the_order_and_its_lines()
    {
        // Walks up from the test output folder until it finds a folder containing CYRIVIA.Desktop,
        // so the XAML is read from source.
        var dizin = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dizin.FullName, "CYRIVIA.Desktop"))) dizin = dizin.Parent!;
        var xaml = File.ReadAllText(Path.Combine(dizin.FullName, "CYRIVIA.Desktop/src/Views/Sales/EditSalesOrderView.xaml"));
        // Singleline lets the pattern span lines. Being greedy, it takes everything from the first
        // column block start to the last end tag.
        var kolonlar = Regex.Match(xaml, "<DataGrid.Columns>.*</DataGrid.Columns>", RegexOptions.Singleline).Value;
        // Captures binding paths written as {Binding X}, {Binding Path=X} or <Binding Path="X">,
        // with the path in group 1 or 2. For example, {Binding Path=SelectedCustomer.CompanyName}
        // yields SelectedCustomer.CompanyName.
        static List<string> Yollar(string metin) => Regex.Matches(metin, @"\{Binding (?:Path=)?([\w.]+)|<Binding Path=""([\w.]+)""")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        // Only the first path segment is checked, and only public instance properties count.
        // SelectedCustomer.CompanyName passes if SelectedCustomer exists, and commands must be
        // properties to pass.
        static bool Var(Type tip, string yol) =>
            tip.GetMember(yol.Split('.')[0], MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance).Length > 0;

        // Izgaranın dışı view model'e, hücreler satıra (SalesOrderDetail) bağlanır; "DataContext." view model'e döner.
        var ekran = Yollar(xaml.Replace(kolonlar, ""));
        // A bare DataContext path is dropped because it names no member.
        var hucreler = Yollar(kolonlar).Where(y => y != "DataContext").ToList();
        Assert.All(ekran, y => Assert.True(Var(typeof(EditSalesOrderViewModel), y), y));
        // Cell paths prefixed with DataContext. are checked on the view model after the prefix is
        // removed. All other cell paths must exist on SalesOrderDetail.
        Assert.All(hucreler, y => Assert.True(y.StartsWith("DataContext.")
            ? Var(typeof(EditSalesOrderViewModel), y["DataContext.".Length..]) : Var(typeof(SalesOrderDetail), y), y));
        // Every listed name must be bound somewhere, so removing one of these bindings fails the
        // test even though the reflection checks would still pass.
        Assert.Subset(ekran.ToHashSet(), new HashSet<string>
        {
            "SelectedCustomer", "SelectedBranch", "OrderDate", "RequestedDeliveryDate", "SelectedPaymentTerm", "EditingDetails",
            "SaveCommand", "AddDetailCommand", "RemoveDetailCommand", "CreateDeliveryNoteCommand", "CreateInvoiceCommand",
            "DuplicateOrderCommand", "SaveSevkHedefiCommand",
        });
        Assert.Subset(hucreler.ToHashSet(), new HashSet<string> { "ProductId", "CaseQuantity", "ExtraQuantity", "PackageDefinitionId" });
    }

    /// <summary>Yönetici oturumu, teklif listesi ana pencerede; kabul edilmiş (3 x A) ve taslak birer teklif.</summary>
    private static async Task<(TestDatabase Db, MainViewModel Main, SalesQuotationsViewModel Liste, int Kabul, int Taslak)> TeklifListesiAsync()
    {
        // The database is returned to the caller undisposed, and each test takes ownership of it
        // with await using.
        var db = await TestDatabase.CreateAsync(AppKayitlari);
        var t = await TemelVeriAsync(db);
        int kabul, taslak, kullanici;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var rol = new Role { RoleCode = "ADMIN", RoleName = "Yönetici" };
            var user = new User { Username = "yonetici", FirstName = "Yönetici" };
            ctx.AddRange(rol, user);
            await ctx.SaveChangesAsync();
            // The user gets the admin role through UserRole before permissions are loaded for that
            // user.
            ctx.Add(new UserRole { UserId = user.Id, RoleId = rol.Id, ValidFrom = DateTime.Today });
            SalesQuotation Teklif(string no, QuotationStatus durum) => new()
            {
                QuotationNumber = no, QuotationDate = DateTime.Today, CustomerId = t.Musteri, PaymentTermId = t.Vade, Status = durum,
                Details = { new SalesQuotationDetail { LineNumber = 1, ProductId = t.Urun, UnitId = t.Birim, Quantity = 3m, UnitPrice = 100m, TaxRate = 20m } },
            };
            // Both quotations carry 3 units at 100 with 20% tax; only their status differs.
            var (k, d) = (Teklif("TKL-1", QuotationStatus.Accepted), Teklif("TKL-2", QuotationStatus.Draft));
            ctx.AddRange(k, d);
            await ctx.SaveChangesAsync();
            (kabul, taslak, kullanici) = (k.Id, d.Id, user.Id);
        }
        // Permissions are loaded for the seeded user before any screen is shown.
        await db.Services.GetRequiredService<IAuthorizationService>().LoadPermissionsAsync(kullanici);
        var main = db.Services.GetRequiredService<MainViewModel>();
        var liste = db.Services.GetRequiredService<SalesQuotationsViewModel>();
        // Data is loaded before the list is shown, so Quotations is filled when tests select from
        // it.
        await liste.LoadDataCommand.ExecuteAsync(null);
        // ShowPageAsync must return true, making the list the top-level page that later navigation
        // goes back to.
        Assert.True(await main.ShowPageAsync(liste, isSubPage: false));
        return (db, main, liste, kabul, taslak);
    }

    private static async Task<CreateSalesInvoiceViewModel> FaturalaAsync(MainViewModel main, SalesQuotationsViewModel liste, int teklif)
    {
        // Single throws if the quotation is missing from the loaded list.
        liste.SelectedQuotation = liste.Quotations.Single(q => q.Id == teklif);
        await liste.CreateInvoiceCommand.ExecuteAsync(null);
        // The command is expected to navigate, replacing the main window's current view model with
        // the invoice form.
        return Assert.IsType<CreateSalesInvoiceViewModel>(main.CurrentViewModel);
    }

    [Fact]
    public async Task QuotationList_opens_accepted_quotation_as_new_invoice()
    {
        var (db, main, liste, kabul, taslak) = await TeklifListesiAsync();
        await using var _ = db;

        // A draft quotation cannot be invoiced: the page stays on the list and HasError is set.
        liste.SelectedQuotation = liste.Quotations.Single(q => q.Id == taslak);
        await liste.CreateInvoiceCommand.ExecuteAsync(null);
        Assert.Same(liste, main.CurrentViewModel);
        Assert.True(liste.HasError);

        var form = await FaturalaAsync(main, liste, kabul);
        Assert.Equal("Güneş Market", form.SelectedCustomer?.CompanyName);
        Assert.Equal("30 Gün", form.SelectedPaymentTerm?.TermName);
        // Lines without a product are ignored, and exactly one line with a product must remain.
        var satir = Assert.Single(form.InvoiceLines, l => l.ProductId > 0);
        // Quantity, price and tax rate carry over from the quotation as 3, 100 and 20.
        Assert.Equal((3m, 100m, 20m), (satir.Quantity, satir.UnitPrice, satir.TaxRate));
    }

    [Fact]
    public async Task Leaving_a_form_asks_only_while_its_work_is_unsaved()
    {
        var (db, main, liste, kabul, _) = await TeklifListesiAsync();
        await using var __ = db;
        var form = await FaturalaAsync(main, liste, kabul);

        // The form holds lines copied from the quotation, so going back opens the leave
        // confirmation and the form stays current.
        main.GoBack();
        Assert.True(form.IsLeaveConfirmOpen);
        Assert.Same(form, main.CurrentViewModel);
        // Closing the prompt keeps the form as the current page.
        form.CancelLeaveCommand.Execute(null);

        // Başarılı kayıt satırları boşaltır (kaydın kendisi MessageBox'a dokunur, burada çalışmaz).
        form.InvoiceLines.Clear();
        // With no lines there is nothing unsaved, so going back returns straight to the list.
        main.GoBack();
        Assert.False(form.IsLeaveConfirmOpen);
        Assert.Same(liste, main.CurrentViewModel);
    }

    [Fact]
    public async Task CustomerDiscounts_first_discount_for_the_customer_a_partner_screen_opened()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TemelVeriAsync(db);
        // The customer arrives through NavigationContext, as when the screen is opened from a
        // partner screen.
        var vm = new CustomerDiscountsViewModel(db.Factory, new NavigationContext { CustomerId = t.Musteri });
        // Ekran yüklemeyi kendisi başlatır.
        for (var i = 0; i < 500 && !vm.IsDataInitialized; i++) await Task.Delay(20);

        // The opened customer is preselected even though it has no discounts yet, and it is listed
        // with a total of 0.
        Assert.Equal(t.Musteri, vm.SelectedCustomerGroup?.CustomerId);
        Assert.Contains(vm.CustomerGroups, g => g.CustomerId == t.Musteri && g.TotalCount == 0);
        // The first editing tier's 10% is expected to be saved as Discount1Percentage on a GENERAL
        // discount.
        vm.NewDiscountCommand.Execute(null);
        vm.EditingTiers[0].DiscountPercentage = 10m;
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // SingleAsync also proves that exactly one discount row was written.
        var iskonto = await ctx.Set<CustomerDiscount>().SingleAsync();
        Assert.Equal((t.Musteri, CustomerDiscountType.GENERAL, 10m), (iskonto.CustomerId, iskonto.DiscountType, iskonto.Discount1Percentage));
    }

    [Fact]
    public async Task CustomerDiscounts_edit_saves_onto_the_discount_opened_even_after_another_row_is_selected()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TemelVeriAsync(db);
        int urunIsk, genelIsk;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            CustomerDiscount Iskonto(CustomerDiscountType tip, int? urun, decimal oran) => new()
                { CustomerId = t.Musteri, DiscountType = tip, ProductId = urun, Discount1Percentage = oran, ExpiryDate = DateTime.Today.AddYears(1) };
            // Seeds a 5% product discount and a 3% general discount for the same customer.
            var (u, g) = (Iskonto(CustomerDiscountType.PRODUCT, t.Urun, 5m), Iskonto(CustomerDiscountType.GENERAL, null, 3m));
            ctx.AddRange(u, g);
            await ctx.SaveChangesAsync();
            (urunIsk, genelIsk) = (u.Id, g.Id);
        }
        var vm = new CustomerDiscountsViewModel(db.Factory, new NavigationContext { CustomerId = t.Musteri });
        // Waits up to 10 s for the view model's own load to list both discounts.
        for (var i = 0; i < 500 && vm.CustomerDiscounts.Count < 2; i++) await Task.Delay(20);

        vm.SelectedDiscount = vm.CustomerDiscounts.Single(d => d.Id == urunIsk);
        // Opens the product discount for editing and changes its first tier to 8%.
        await vm.EditDiscountCommand.ExecuteAsync(null);
        vm.EditingTiers[0].DiscountPercentage = 8m;
        // Düzenleme paneli açıkken listede başka satır seçilir.
        vm.SelectedDiscount = vm.CustomerDiscounts.Single(d => d.Id == genelIsk);
        // Save must write to the discount that was opened, not to SelectedDiscount, which now
        // points at the general one.
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        await using var oku = await db.Factory.CreateDbContextAsync();
        var kayitlar = await oku.Set<CustomerDiscount>().ToDictionaryAsync(d => d.Id, d => (d.DiscountType, d.Discount1Percentage));
        Assert.Equal((CustomerDiscountType.PRODUCT, 8m), kayitlar[urunIsk]);
        // The general discount keeps its 3%, showing the edit did not go to the newly selected
        // row.
        Assert.Equal((CustomerDiscountType.GENERAL, 3m), kayitlar[genelIsk]);
    }

    [Fact]
    public async Task SalesOrder_lines_store_their_gross_amount()
    {
        await using var db = await TestDatabase.CreateAsync(AppKayitlari);
        var t = await TemelVeriAsync(db);
        // The service is resolved from a scope, so it gets the same registrations the app uses.
        var orders = db.Services.CreateScope().ServiceProvider.GetRequiredService<ISalesOrderService>();

        var sonuc = await orders.CreateOrderAsync(new CreateSalesOrderDto
        {
            CustomerId = t.Musteri, CurrencyId = 1, RequestedDeliveryDate = DateTime.Today.AddDays(1), PricesAreAuthoritative = true,
            Details =
            {
                new CreateSalesOrderDetailDto { LineNumber = 1, ProductId = t.Urun, UnitId = t.Birim, OrderedQuantity = 1m, UnitPrice = 100m, TaxRate = 20m },
                new CreateSalesOrderDetailDto { LineNumber = 2, ProductId = t.Urun, UnitId = t.Birim, OrderedQuantity = 4m, UnitPrice = 50m, TaxRate = 10m },
            },
        });

        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var brutler = await ctx.Set<SalesOrderDetail>().OrderBy(d => d.LineNumber).Select(d => d.LineTotalWithTax).ToListAsync();
        // Gross is quantity × price plus the line's own tax rate: 1 × 100 × 1.20 = 120 and 4 × 50
        // × 1.10 = 220. The second line uses 10% even though the product's tax is 20%.
        Assert.Equal([120m, 220m], brutler);
        // The order total is the sum of the gross line amounts, 120 + 220 = 340.
        Assert.Equal(340m, sonuc.Data!.TotalAmount);
    }
}
