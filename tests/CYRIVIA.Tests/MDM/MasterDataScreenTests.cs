/*
 * Builds desktop screen view models from a dependency-injection container over a PostgreSQL test
 * database and checks what they load from master data and write back to it. MasaustuAsync
 * registers the view models and the desktop services they pull in. UrunVerisiAsync seeds a
 * currency, category, brand, unit and product, then loads an administrator's permissions into the
 * shared authorization service before any screen opens. Each test seeds its rows through a
 * short-lived context from the factory and drives one screen: product card, product list, customer
 * address form, e-invoice grid, supplier notes or price list detail. It then reads the result
 * through a new context, so it checks what reached the database rather than tracked objects.
 */
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Services.AddressResolution;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Desktop.ViewModels.Customer;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.ViewModels.Supplier;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.MDM;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.MDM;

/// <summary>
/// Ürün kartı, ürün listesinden yeni ürün, müşteri kartının adresi ve tedarikçi notları: ekranların view
/// model'leri, App'in kayıtlarıyla kurulan kapsayıcıdan, PostgreSQL üzerinde.
/// </summary>
public class MasterDataScreenTests
{
    /// <summary>
    /// Creates the test database with the container the screens need. MainViewModel and navigation
    /// are singletons, so a command run on the list and the assertions on main.CurrentViewModel see
    /// the same navigation state. Screen view models are transient, so each GetRequiredService call
    /// yields a new one. The final Configure call sets both URLs of those settings to the same
    /// local value.
    /// </summary>
    private static Task<TestDatabase> MasaustuAsync() => TestDatabase.CreateAsync(s => s
        .AddSingleton<MainViewModel>().AddSingleton<INavigationService, NavigationService>().AddSingleton<ThemeService>()
        .AddScoped<IAuthService, AuthService>().AddSingleton<IAuthorizationService, AuthorizationService>()
        .AddSingleton<IUserMenuFavoritesService, UserMenuFavoritesService>().AddSingleton<INavigationContext, NavigationContext>()
        .AddSingleton<ICustomerDocumentService, CustomerDocumentService>().AddSingleton<ITaxPlateExtractionService, TaxPlateExtractionService>()
        .AddSingleton<IPostalCodeService, PostalCodeService>().AddScoped<ICustomerCodeGenerator, CustomerCodeGenerator>()
        .AddTransient<AddressFormViewModel>().AddTransient<CustomerEditViewModel>()
        .AddTransient<ProductsViewModel>().AddTransient<EditProductViewModel>()
        .Configure<Infrastructure.Services.Gartevia.GarteviaSettings>(g => g.BaseUrl = g.DespatchUrl = "http://localhost/"));

    /// <summary>
    /// Carries the generated ids of the seeded currency, category, brand, unit and product, in the
    /// order UrunVerisiAsync fills them.
    /// </summary>
    private sealed record Temel(int Para, int Kategori, int Marka, int Birim, int Urun);

    /// <summary>
    /// Seeds in two saves because the product needs the lookups' generated ids. The first save
    /// assigns Id to the currency, category, brand and unit. The second inserts the product
    /// together with a user, a role and the link between them. Returns the ids the tests compare
    /// against.
    /// </summary>
    private static async Task<Temel> UrunVerisiAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // IsDefault makes this the currency a new product card preselects, which the list test
        // checks against t.Para.
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası", IsDefault = true };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Kuru Gıda" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        var birim = new Unit { UnitCode = "AD", UnitName = "Adet" };
        ctx.AddRange(para, kategori, marka, birim);
        await ctx.SaveChangesAsync();
        var urun = new Product { ProductCode = "U-1", ProductName = "Makarna", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, CurrencyId = para.Id };
        ctx.Add(urun);
        // Sayfa izni istenirse de açılsın: oturum yönetici rolüyle.
        var yonetici = new User { Username = "yonetici", PasswordHash = "-", FirstName = "Ali", LastName = "Kaya" };
        ctx.Add(new UserRole { User = yonetici, Role = new Role { RoleCode = "ADMIN", RoleName = "Yönetici" }, ValidFrom = DateTime.Today });
        await ctx.SaveChangesAsync();
        // Runs after the second save, once yonetici.Id exists. The permissions land in the
        // singleton authorization service, so every view model resolved afterwards from
        // db.Services works under the administrator role.
        await db.Services.GetRequiredService<IAuthorizationService>().LoadPermissionsAsync(yonetici.Id);
        return new Temel(para.Id, kategori.Id, marka.Id, birim.Id, urun.Id);
    }

    [Fact]
    public async Task Product_card_from_detail_edit_loads_lookups_and_product()
    {
        await using var db = await MasaustuAsync();
        var t = await UrunVerisiAsync(db);

        // Ürün detayındaki "Düzenle" gibi: kart kapsayıcıdan alınır ve ürünü yükler.
        var kart = db.Services.GetRequiredService<EditProductViewModel>();
        // InitializeForEditAsync fills the category, unit and brand lookups and selects the stored
        // product's entries in them. Each Selected* id must therefore equal the seeded one, and no
        // error message may be set.
        await kart.InitializeForEditAsync(t.Urun);
        Assert.Null(kart.ErrorMessage);
        Assert.Equal(t.Kategori, kart.SelectedCategory?.Id);
        Assert.Equal(t.Birim, kart.SelectedUnit?.Id);
        Assert.Equal(t.Marka, kart.SelectedBrand?.Id);
        Assert.Equal(("U-1", "Makarna"), (kart.ProductCode, kart.ProductName));
    }

    [Fact]
    public async Task Product_list_opens_new_and_duplicate_product_cards()
    {
        await using var db = await MasaustuAsync();
        var t = await UrunVerisiAsync(db);
        var main = db.Services.GetRequiredService<MainViewModel>();
        var liste = db.Services.GetRequiredService<ProductsViewModel>();
        // Shows the list as a top-level page first, so the card opened by a command replaces it as
        // CurrentViewModel on the same MainViewModel.
        await main.ShowPageAsync(liste, isSubPage: false);

        // The new-product command navigates instead of returning the card. The card is picked up
        // from main.CurrentViewModel and must be in new-record mode, with the default currency
        // selected and the seeded unit in its unit list.
        await liste.NewProductCommand.ExecuteAsync(null);

        var kart = Assert.IsType<EditProductViewModel>(main.CurrentViewModel);
        Assert.True(kart.IsNewRecord);
        Assert.Equal(t.Para, kart.SelectedCurrency?.Id);
        Assert.Contains(kart.Units, u => u.Id == t.Birim);


        // Seçili ürünün kopyası: aynı kart, kopya modunda, kaynağın alternatifi olarak.
        await main.ShowPageAsync(liste, isSubPage: false);
        // Only Id is filled on the selection, yet the card still shows the stored name with a
        // suffix, so the duplicate path reloads the source product from the database by that id.
        liste.SelectedProduct = new CYRIVIA.Application.DTOs.ProductDto { Id = t.Urun };
        await liste.DuplicateProductCommand.ExecuteAsync(null);
        var kopya = Assert.IsType<EditProductViewModel>(main.CurrentViewModel);
        Assert.True(kopya.IsNewRecord && kopya.IsDuplicateMode);
        // From the stored name Makarna the copy becomes Makarna (Kopya), and MasterProductId keeps
        // the source product's id.
        Assert.Equal(("Makarna (Kopya)", t.Urun), (kopya.ProductName, kopya.MasterProductId));
    }

    [Fact]
    public async Task Customer_edit_loads_its_stored_address_into_the_form_and_stores_its_changes()
    {
        await using var db = await MasaustuAsync();
        int musteri, il, ilce, besiktasId;
        // Rows are saved in dependency order so each insert can use ids the previous save
        // produced: country and currency, then city, then districts and the partner, then the
        // address. The address is tied to the partner by the EntityType string and EntityId pair.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
            var tr = new Country { CountryCode = "TR", CountryName = "Türkiye" };
            ctx.AddRange(para, tr);
            await ctx.SaveChangesAsync();
            var istanbul = new City { CountryId = tr.Id, CityCode = "34", CityName = "İstanbul" };
            ctx.Add(istanbul);
            await ctx.SaveChangesAsync();
            var kadikoy = new District { CityId = istanbul.Id, DistrictName = "Kadıköy" };
            var besiktas = new District { CityId = istanbul.Id, DistrictName = "Beşiktaş" };
            var bp = new BusinessPartner { PartnerCode = "120.34.0001", CompanyName = "Güneş Market", PartnerType = BusinessPartnerType.Customer, CurrencyId = para.Id };
            ctx.AddRange(kadikoy, besiktas, bp);
            await ctx.SaveChangesAsync();
            ctx.Add(new Address { EntityType = "BusinessPartner", EntityId = bp.Id, AddressType = "MERKEZ", CityId = istanbul.Id, DistrictId = kadikoy.Id, CountryId = tr.Id, Neighborhood = "Moda" });
            await ctx.SaveChangesAsync();
            (musteri, il, ilce, besiktasId) = (bp.Id, istanbul.Id, kadikoy.Id, besiktas.Id);
        }

        var kart = db.Services.GetRequiredService<CustomerEditViewModel>();
        // Loading the customer also loads its stored MERKEZ address into AddressForm, selecting
        // its city and district.
        await kart.InitializeAsync(musteri);

        Assert.Equal(il, kart.AddressForm.SelectedCity?.Id);
        Assert.Equal(ilce, kart.AddressForm.SelectedDistrict?.Id);
        // Kadıköy was inserted first yet is listed second, because the form orders the selected
        // city's districts by name. Both districts of that city are listed.
        Assert.Equal(new[] { "Beşiktaş", "Kadıköy" }, kart.AddressForm.Districts.Select(d => d.DistrictName));
        Assert.True(kart.AddressForm.Validate(out _));

        // Kaydet yeni müşteride MessageBox'a dokunur, burada çalışmaz: düzenlemede adresi yazan çağrısı aynı argümanlarla.
        kart.AddressForm.SelectedDistrict = kart.AddressForm.Districts.Single(d => d.Id == besiktasId);
        kart.AddressForm.Neighborhood = "Levent Mah.";
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // StoreAsync receives only the context and the owner key (entity type, id, address
            // type). The test saves the context afterwards, which is when the change reaches the
            // database.
            await kart.AddressForm.StoreAsync(ctx, "BusinessPartner", musteri, "MERKEZ");
            await ctx.SaveChangesAsync();
        }
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        // SingleAsync fails if a second row exists, so this proves the stored address was updated
        // in place and not added alongside.
        var adres = await kontrol.Addresses.SingleAsync();
        Assert.Equal((besiktasId, "Levent Mah."), (adres.DistrictId, adres.Neighborhood));
    }

    [Fact]
    public async Task Customer_edit_without_address_offers_cities_and_stores_a_new_merkez_address()
    {
        await using var db = await MasaustuAsync();
        // Built as an object graph: one save inserts district, city, country, partner and currency
        // and writes the generated ids back. That is why kadikoy.CityId and bp.Id are usable after
        // it.
        var kadikoy = new District { DistrictName = "Kadıköy", City = new City { CityCode = "34", CityName = "İstanbul", Country = new Country { CountryCode = "TR", CountryName = "Türkiye" } } };
        var bp = new BusinessPartner { PartnerCode = "120.34.0002", CompanyName = "Ay Market", PartnerType = BusinessPartnerType.Customer, Currency = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" } };
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            ctx.AddRange(kadikoy, bp);
            await ctx.SaveChangesAsync();
        }

        // Adres satırı olmayan müşteri: kart illeri yine sunar; seçilen adres kayıtta yeni MERKEZ adresi olur.
        var kart = db.Services.GetRequiredService<CustomerEditViewModel>();
        await kart.InitializeAsync(bp.Id);
        // Only one city exists, so Assert.Single both checks that the form offers cities for a
        // customer without an address and picks that city.
        kart.AddressForm.SelectedCity = Assert.Single(kart.AddressForm.Cities);
        // The district is the seeded instance, not one taken from the form's Districts list. The
        // stored row is checked against its Id and CityId.
        kart.AddressForm.SelectedDistrict = kadikoy;
        kart.AddressForm.Neighborhood = "Moda";
        Assert.True(kart.AddressForm.Validate(out _));
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            await kart.AddressForm.StoreAsync(ctx, "BusinessPartner", bp.Id, "MERKEZ");
            await ctx.SaveChangesAsync();
        }
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        var adres = await kontrol.Addresses.SingleAsync();
        // With no row before, StoreAsync created one owned by the partner, with address type
        // MERKEZ and the chosen city and district.
        Assert.Equal((bp.Id, "MERKEZ", kadikoy.CityId, kadikoy.Id), (adres.EntityId, adres.AddressType, adres.CityId, adres.DistrictId));
    }

    [Fact]
    public async Task Customer_einvoice_grid_counts_the_customers_profiles()
    {
        await using var db = await MasaustuAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var bp = new BusinessPartner { PartnerCode = "120.34.0003", CompanyName = "Deniz Market", PartnerType = BusinessPartnerType.Customer, IsEInvoiceUser = true,
                Currency = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" } };
            // Two profiles, one marked default, so the grid's single customer row should report a
            // ProfileCount of 2.
            bp.EInvoiceProfiles.Add(new BusinessPartnerEInvoiceProfile { Alias = "urn:mail:defaultpk@deniz.com", IsDefault = true, RegisterDate = DateTime.Today });
            bp.EInvoiceProfiles.Add(new BusinessPartnerEInvoiceProfile { Alias = "urn:mail:faturapk@deniz.com", RegisterDate = DateTime.Today });
            ctx.Add(bp);
            await ctx.SaveChangesAsync();
        }

        // Constructed directly with the factory, a fresh NavigationContext and the container,
        // instead of being resolved from the container.
        var vm = new CustomerEInvoiceViewModel(db.Factory, new NavigationContext(), db.Services);
        await vm.LoadDataAsync();

        Assert.Null(vm.ErrorMessage);
        Assert.Equal(2, Assert.Single(vm.Items).ProfileCount);
    }

    [Fact]
    public async Task Supplier_notes_picker_lists_suppliers_and_new_note_takes_the_selected_one()
    {
        await using var db = await MasaustuAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
            ctx.Add(para);
            await ctx.SaveChangesAsync();
            // One partner of each type: Supplier and Both belong in the supplier picker, Customer
            // does not.
            ctx.AddRange(
                new BusinessPartner { PartnerCode = "320.01", CompanyName = "Un Fabrikası", PartnerType = BusinessPartnerType.Supplier, CurrencyId = para.Id },
                new BusinessPartner { PartnerCode = "320.02", CompanyName = "Ambalaj Ltd", PartnerType = BusinessPartnerType.Both, CurrencyId = para.Id },
                new BusinessPartner { PartnerCode = "120.01", CompanyName = "Bakkal", PartnerType = BusinessPartnerType.Customer, CurrencyId = para.Id });
            await ctx.SaveChangesAsync();
        }

        var vm = new SupplierNotesViewModel(db.Factory, new NavigationContext(), db.Services);
        await vm.LoadDataCommand.ExecuteAsync(null);

        // The picker lists the Both and Supplier partners ordered by company name and leaves out
        // the customer.
        Assert.Equal(new[] { "Ambalaj Ltd", "Un Fabrikası" }, vm.FilteredSuppliers.Select(s => s.CompanyName));
        // Index 1 is the pure supplier. The loop after it waits until LoadDataCommand is idle in
        // case the selection started another load, so the new note is not created while data is
        // being reloaded.
        vm.SelectedSupplier = vm.FilteredSuppliers[1];
        while (vm.LoadDataCommand.IsRunning) await Task.Delay(50);
        // NewNoteCommand enters editing mode with an entity whose SupplierId comes from the
        // selected supplier.
        vm.NewNoteCommand.Execute(null);
        Assert.Null(vm.ErrorMessage);
        Assert.True(vm.IsEditing);
        Assert.Equal(vm.SelectedSupplier.Id, vm.EditingEntity.SupplierId);
    }

    [Fact]
    public async Task Supplier_note_edit_keeps_the_stored_fields_the_form_does_not_hold()
    {
        await using var db = await MasaustuAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
            ctx.Add(para);
            await ctx.SaveChangesAsync();
            var tedarikci = new BusinessPartner { PartnerCode = "320.01", CompanyName = "Un Fabrikası", PartnerType = BusinessPartnerType.Supplier, CurrencyId = para.Id };
            // Supplier and note are inserted together through the navigation. CreatedBy 7 is set
            // here, while CreatedDate is left to be filled on save and is read back below for
            // comparison.
            ctx.Add(new SupplierNote { Supplier = tedarikci, Subject = "Fiyat", Content = "Eski liste", CreatedBy = 7 });
            await ctx.SaveChangesAsync();
        }
        DateTime olusturma;
        // Reads CreatedDate as the database stores it, so the comparison after the edit is against
        // the stored value.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            olusturma = (await ctx.SupplierNotes.SingleAsync()).CreatedDate;

        var vm = new SupplierNotesViewModel(db.Factory, new NavigationContext(), db.Services);
        await vm.LoadDataCommand.ExecuteAsync(null);
        vm.SelectedNote = Assert.Single(vm.Notes);
        // After EditNoteCommand, EditingEntity holds the note being edited; only Content is
        // changed before saving.
        vm.EditNoteCommand.Execute(null);
        vm.EditingEntity.Content = "Yeni liste";
        await vm.SaveNoteCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        await using var oku = await db.Factory.CreateDbContextAsync();
        var not = await oku.SupplierNotes.SingleAsync();
        // The save keeps CreatedBy and CreatedDate as stored even though the form does not carry
        // them, and the new Content is stored.
        Assert.Equal(("Yeni liste", (int?)7, olusturma), (not.Content, not.CreatedBy, not.CreatedDate));
    }

    [Fact]
    public async Task Price_list_line_without_its_own_tax_shows_the_products_tax()
    {
        await using var db = await MasaustuAsync();
        var t = await UrunVerisiAsync(db);
        int listeId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var kdv = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10 };
            ctx.Add(kdv);
            await ctx.SaveChangesAsync();
            (await ctx.Products.SingleAsync(p => p.Id == t.Urun)).TaxId = kdv.Id;
            // The product's TaxId assignment just above is still tracked and is saved with the
            // price list. The list's only line has unit price 100 and no tax of its own.
            var liste = new PriceList { Code = "L1", Name = "Liste", CurrencyId = t.Para, EffectiveDate = DateTime.Today };
            liste.Items.Add(new PriceListItem { ProductId = t.Urun, UnitPrice = 100 });
            ctx.Add(liste);
            await ctx.SaveChangesAsync();
            listeId = liste.Id;
        }

        var vm = new PriceListDetailViewModel(db.Factory);
        await vm.InitializeAsync(listeId);
        var kalem = Assert.Single(vm.Items);
        // The line falls back to the product's 10 percent tax: TaxRate is 10, and on the unit
        // price of 100, KdvTutar is 100 × 10 / 100 = 10.
        Assert.Equal((10m, 10m), (kalem.TaxRate, kalem.KdvTutar));
    }
}
