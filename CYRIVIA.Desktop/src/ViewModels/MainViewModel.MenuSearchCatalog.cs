/*
 * Fills MainViewModel's menu search catalogue with one MenuItemInfo per reachable screen. Each
 * entry carries a display name, a description, space-separated search keywords, a section label, a
 * permission code and the action that navigates to the screen. The ordered list keeps the entries
 * section by section. The list is then indexed by Key into _menuItemsByKey so an entry can be
 * found directly. Some entries, such as Dashboard, Messages and VPN İstemci Yönetimi, carry an
 * empty RequiredPermissionCode.
 */
using CYRIVIA.Desktop.Models;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Accounting;
using CYRIVIA.Desktop.ViewModels.CRM;
using CYRIVIA.Desktop.ViewModels.Communication;
using CYRIVIA.Desktop.ViewModels.Customer;
using CYRIVIA.Desktop.ViewModels.Document;
using CYRIVIA.Desktop.ViewModels.Finance;
using CYRIVIA.Desktop.ViewModels.HR;
using CYRIVIA.Desktop.ViewModels.Integration;
using CYRIVIA.Desktop.ViewModels.Logistics;
using CYRIVIA.Desktop.ViewModels.Maintenance;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.ViewModels.Notification;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Desktop.ViewModels.Project;
using CYRIVIA.Desktop.ViewModels.Purchasing;
using CYRIVIA.Desktop.ViewModels.Quality;
using CYRIVIA.Desktop.ViewModels.Reports;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Desktop.ViewModels.Supplier;
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Builds the menu search catalogue in two steps: first the full list of entries, then a lookup
    /// of those entries by Key. The lookup is built from the list, so it has to be built after the
    /// list is assigned. Calling this method again replaces both with fresh instances, so earlier
    /// references to either collection stop reflecting the catalogue. The final ToDictionary throws
    /// ArgumentException if two entries share a Key, so one duplicate Key stops the whole catalogue
    /// from being built.
    /// </summary>
    private void InitializeMenuSearch()
    {
        // The same Name recurs across sections: Teklifler appears under SATIN ALMA and SATIŞ, and
        // Banka Hesapları under MÜŞTERİLER, SATICILAR and FİNANS, so only Key tells these entries
        // apart. Most NavigateAction values are method groups. The asynchronous ones are wrapped
        // in lambdas that discard the returned Task, so the action returns before navigation
        // finishes. Several MDM entries repeat the permission string their view model declares,
        // such as MDM.BARCODES.VIEW and MDM.TAXES.VIEW, so changing only one side makes the two
        // disagree.
        _allMenuItems = new List<MenuItemInfo>
        {
            // GENEL
            new() {
                // Key comes from nameof on the target view model type, so renaming that class also
                // updates the key at compile time. It also means each view model type can back
                // only one entry; a second entry for the same type would produce a duplicate Key,
                // and the dictionary build at the end would throw.
                Key = nameof(DashboardViewModel), Name = "Dashboard",
                Description = "Ana gösterge paneli, özet kartlar ve hızlı erişim",
                Keywords = "dashboard anasayfa gösterge panel özet home ana ekran kpi",
                Section = "Genel", RequiredPermissionCode = "",
                NavigateAction = NavigateToDashboard
            },
            new() {
                Key = nameof(ProcessGuideViewModel), Name = "Süreç Rehberi",
                Description = "İş akışları ve modül kullanım rehberi (yardım)",
                Keywords = "süreç rehber yardım help akış kılavuz process guide onboarding nasıl",
                Section = "Genel", RequiredPermissionCode = "",
                NavigateAction = NavigateToProcessGuide
            },
            // SİSTEM YÖNETİMİ
            new() {
                Key = nameof(UsersViewModel), Name = "Kullanıcılar",
                Description = "Kullanıcı hesapları, giriş ve rol atamaları",
                Keywords = "kullanıcı user account hesap oturum login şifre parola personel giriş",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.USERS.VIEW",
                NavigateAction = NavigateToUsers
            },
            new() {
                Key = nameof(RolesViewModel), Name = "Roller",
                Description = "Kullanıcı rolleri ve yetki grupları",
                Keywords = "rol role yetki izin permission grup güvenlik authorization",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.ROLES.VIEW",
                NavigateAction = NavigateToRoles
            },
            new() {
                Key = nameof(CompaniesViewModel), Name = "Firmalar",
                Description = "Firma / şirket tanımları ve kurumsal bilgiler",
                Keywords = "firma şirket company organizasyon kurum vkn tüzel",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.COMPANIES.VIEW",
                NavigateAction = NavigateToCompanies
            },
            new() {
                Key = nameof(SystemSettingsViewModel), Name = "Sistem Ayarları",
                Description = "Genel sistem ve uygulama ayarları",
                Keywords = "ayar sistem settings konfigürasyon config parametre yapılandırma",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.SETTINGS.VIEW",
                NavigateAction = NavigateToSystemSettings
            },
            new() {
                Key = nameof(BranchesViewModel), Name = "Şubeler",
                Description = "Firma şubeleri ve lokasyon tanımları",
                Keywords = "şube branch lokasyon location bölge mağaza tesis",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.BRANCHES.VIEW",
                NavigateAction = NavigateToBranches
            },
            new() {
                Key = nameof(PermissionsViewModel), Name = "İzinler",
                Description = "Yetki / izin kodları tanımları",
                Keywords = "izin permission yetki kod erişim access güvenlik",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.PERMISSIONS.VIEW",
                NavigateAction = NavigateToPermissions
            },
            new() {
                Key = nameof(AuditLogsViewModel), Name = "İşlem Günlüğü",
                Description = "Tüm kullanıcıların yaptığı işlemler — kim, ne zaman, hangi belgede",
                Keywords = "işlem günlüğü denetim log audit kayıt izleme trail geçmiş history operasyon",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.AUDIT.VIEW",
                NavigateAction = NavigateToAuditLogs
            },
            new() {
                Key = nameof(CodeSequencesViewModel), Name = "Kod Sıraları",
                Description = "Belge numara / kod dizileri tanımları",
                Keywords = "kod sıra sequence numara numaratör otomatik seri belge no",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.CODESEQ.VIEW",
                NavigateAction = NavigateToCodeSequences
            },
            new() {
                Key = nameof(DocumentTypesViewModel), Name = "Belge Tipleri",
                Description = "Belge tipi tanımları ve şablonları",
                Keywords = "belge tip document type evrak şablon kategori",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.DOCTYPES.VIEW",
                NavigateAction = NavigateToDocumentTypes
            },
            new() {
                Key = nameof(DataMigrationViewModel), Name = "Veri Göçü (VALRETOR)",
                Description = "VALRETOR2013 veri aktarımı ve göç işlemleri",
                Keywords = "veri göç migration valretor aktarım import taşıma legacy",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.MIGRATION.VIEW",
                NavigateAction = NavigateToDataMigration
            },
            new() {
                Key = nameof(DataResetViewModel), Name = "Hareket Verilerini Sıfırla",
                Description = "Hareket verisini sil + bakiyeleri sıfırla (tanımlar korunur)",
                Keywords = "sıfırla reset temizlik hareket bakiye test devir clear truncate muhasebe silme",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "",
                NavigateAction = NavigateToDataReset
            },
            new() {
                Key = nameof(MenuManagementViewModel), Name = "Menü Yönetimi",
                Description = "Sidebar menü ve modül görünürlük yönetimi",
                Keywords = "menü menu navigasyon sidebar modül görünürlük yönetim",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.MENUS.VIEW",
                NavigateAction = NavigateToMenuManagement
            },
            new() {
                Key = nameof(VersionUpdateViewModel), Name = "Versiyon Güncelleme",
                Description = "Yazılım güncelleme ve sürüm yönetimi",
                Keywords = "versiyon version güncelleme update sürüm yükseltme upgrade",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.SETTINGS.VIEW",
                NavigateAction = NavigateToVersionUpdate
            },
            new() {
                Key = nameof(ClientsViewModel), Name = "Clientlar",
                Description = "Uygulamayı çalıştırmış bilgisayar ve terminal envanteri",
                Keywords = "client bilgisayar makine cihaz terminal pc çevrimiçi online sürüm versiyon ip envanter",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.CLIENTS.VIEW",
                NavigateAction = NavigateToClients
            },
            new() {
                Key = nameof(SunucuYonetimiViewModel), Name = "Sunucu Yönetimi",
                Description = "Sunucu durumu, konteynerler, PostgreSQL ve yedekler",
                Keywords = "sunucu server yönetim docker konteyner postgresql pg yedek backup disk cpu ram uptime restart",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "SYS.SERVER.VIEW",
                NavigateAction = NavigateToSunucuYonetimi
            },
            new() {
                Key = nameof(VpnYonetimiViewModel), Name = "VPN İstemci Yönetimi",
                Description = "WireGuard uzak erişim profilleri — oluştur, paylaş (QR/dosya), iptal",
                Keywords = "vpn wireguard uzak erişim tünel profil peer istemci client anahtar key conf qr paylaş bağlantı remote",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "",
                NavigateAction = NavigateToVpnYonetimi
            },
            new() {
                Key = nameof(AddressResolutionViewModel), Name = "Adres Çözümleme",
                Description = "Ham adresleri alanlara ayrıştırır, eksik/yanlış il-ilçe bilgisini tespit eder (önizlemeli, toplu)",
                Keywords = "adres çözümle ayrıştır parse mahalle sokak cadde ilçe il tespit eksik yanlış " +
                           "tutarsız posta kodu pk toplu bulk göç migration ham address resolve düzelt " +
                           "temizle onar geocoding",
                Section = "SİSTEM YÖNETİMİ", RequiredPermissionCode = "",
                NavigateAction = NavigateToAddressResolution
            },

            // ANA VERİ
            new() {
                Key = nameof(ProductsViewModel), Name = "Ürünler",
                Description = "Ürün kartları, stok tanımları ve özellikler",
                Keywords = "ürün product stok malzeme hammadde mamul mal kart item sku",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToProducts
            },
            new() {
                Key = nameof(PackageDefinitionWizardViewModel), Name = "Ambalaj Tanım Sihirbazı",
                Description = "Paketlenen mamulleri boş koli ürün kartıyla eşleştirir (koli stoğunun düşülmesi için gerekli)",
                Keywords = "ambalaj koli paket tanım sihirbaz eşleştirme carton package kutu poşet malzeme",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToPackageDefinitionWizard
            },
            new() {
                Key = nameof(PalletLoadPlannerViewModel), Name = "Palet Yükleme Planlayıcı",
                Description = "Koli ölçüsü ve palet tipine göre yerleşim (Ti×Hi), 3B görünüm ve otomatik birim dönüşümü",
                Keywords = "palet pallet yükleme yerleşim istif koli katman ti hi 3b 3d planlayıcı taşma döndürme yatırma birim dönüşüm",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToPalletLoadPlanner
            },
            new() {
                Key = nameof(PalletLoadPlansViewModel), Name = "Palet Yükleme Planları",
                Description = "Kaydedilmiş palet yerleşim çalışmaları — kaldığı yerden devam edilir",
                Keywords = "palet plan liste kayıtlı yerleşim çalışma taslak yükleme",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToPalletLoadPlans
            },
            new() {
                Key = nameof(PalletTypesViewModel), Name = "Palet Tipleri",
                Description = "Palet ölçüleri, darası ve taşıma sınırları (EUR 80×120, standart 100×120, özel)",
                Keywords = "palet tip ölçü euro epal 80x120 100x120 dara taşıma kapasite plastik ahşap",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToPalletTypes
            },
            new() {
                Key = nameof(ProductBarcodesViewModel), Name = "Barkodlar",
                Description = "Ürün barkodları ve barkod tanımları",
                Keywords = "barkod barcode ean gtin etiket kod ürün",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.BARCODES.VIEW",
                NavigateAction = NavigateToProductBarcodes
            },
            new() {
                Key = nameof(BarcodePrefixesViewModel), Name = "GS1 Prefixler",
                Description = "GS1 firma prefix tanımları (barkod üretimi)",
                Keywords = "gs1 prefix barkod firma önek ean üretim numara",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.GS1.MANAGE",
                NavigateAction = NavigateToBarcodePrefixes
            },
            new() {
                Key = nameof(BrandBarcodeConfigViewModel), Name = "Barkod Üretimi",
                Description = "Marka bazlı barkod üretim yapılandırması ve sıra sayacı hizalama",
                Keywords = "barkod üretim generate marka konfigürasyon barcode üret oluştur sayaç sıra hizala sıfırla",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.GS1.MANAGE",
                NavigateAction = NavigateToBrandBarcodeConfig
            },
            new() {
                Key = nameof(BarcodeAuditViewModel), Name = "Barkod Denetimi",
                Description = "Bozuk/çakışan barkodları bulur ve toplu onarır",
                Keywords = "denetim audit barkod gs1 gtin bozuk hatalı çakışma tekrar mükerrer " +
                           "check digit itf onar temizle kontrol doğrula",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.BARCODES.MANAGE",
                NavigateAction = NavigateToBarcodeAudit
            },
            new() {
                Key = nameof(ProductPackagingViewModel), Name = "Paketleme",
                Description = "Ürün paketleme ve ambalaj tanımları",
                Keywords = "paketleme ambalaj packaging koli paket kutu birim",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToProductPackaging
            },
            new() {
                Key = nameof(ProductUnitConversionsViewModel), Name = "Birim Dönüşümleri",
                Description = "Ürün birim dönüşüm oranları (adet/koli/kg)",
                Keywords = "birim dönüşüm unit conversion oran çevrim kg adet koli paket",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToProductUnitConversions
            },
            new() {
                Key = nameof(ProductOPPViewModel), Name = "Üretim Prosedürleri",
                Description = "Ürün üretim prosedürleri (OPP)",
                Keywords = "üretim prosedür opp reçete talimat işlem üretim adımı",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToProductOPP
            },
            new() {
                Key = nameof(ProductCostsViewModel), Name = "Maliyetler",
                Description = "Ürün maliyet kartları ve maliyet takibi",
                Keywords = "maliyet cost fiyat ürün gider birim maliyeti",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToProductCosts
            },
            new() {
                Key = nameof(ProductCategoriesViewModel), Name = "Kategoriler",
                Description = "Ürün kategorileri ve sınıflandırma",
                Keywords = "kategori category grup sınıf sınıflandırma tür",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.CATEGORIES.VIEW",
                NavigateAction = NavigateToProductCategories
            },
            new() {
                Key = nameof(BrandsViewModel), Name = "Markalar",
                Description = "Marka tanımları",
                Keywords = "marka brand üretici imalatçı logo",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.BRANDS.VIEW",
                NavigateAction = NavigateToBrands
            },
            new() {
                Key = nameof(PriceListsViewModel), Name = "Fiyat Listeleri",
                Description = "Satış ve alış fiyat listeleri",
                Keywords = "fiyat liste price tarife satış alış toptan perakende kdv",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRICELISTS.VIEW",
                NavigateAction = NavigateToPriceLists
            },
            new() {
                Key = nameof(ProductListManagementViewModel), Name = "Ürün Listeleri",
                Description = "Ürün liste yönetimi ve toplu düzenleme",
                Keywords = "ürün liste yönetim product list toplu grup",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToProductListManagement
            },
            new() {
                Key = nameof(UnitsViewModel), Name = "Birimler",
                Description = "Ölçü birimleri ve dönüşüm oranları",
                Keywords = "birim unit ölçü kg adet paket litre metre uom",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.UNITS.VIEW",
                NavigateAction = NavigateToUnits
            },
            new() {
                Key = nameof(BanksViewModel), Name = "Bankalar",
                Description = "Banka tanımları, SWIFT ve kurumsal bilgiler",
                Keywords = "banka bank swift ziraat garanti akbank yapıkredi halkbank vakıfbank kurum",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.BANKS.VIEW",
                NavigateAction = NavigateToBanks
            },
            new() {
                Key = nameof(CurrenciesViewModel), Name = "Para Birimleri",
                Description = "Para birimleri ve döviz tanımları",
                Keywords = "para birim currency döviz kur tl usd eur try",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.CURRENCIES.VIEW",
                NavigateAction = NavigateToCurrencies
            },
            new() {
                Key = nameof(CountriesViewModel), Name = "Ülkeler",
                Description = "Ülke tanımları",
                Keywords = "ülke country coğrafya devlet uyruk",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.GEOGRAPHY.VIEW",
                NavigateAction = NavigateToCountries
            },
            new() {
                Key = nameof(CitiesViewModel), Name = "Şehirler",
                Description = "İl / şehir tanımları",
                Keywords = "şehir il city ankara istanbul plaka coğrafya",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.GEOGRAPHY.VIEW",
                NavigateAction = NavigateToCities
            },
            new() {
                Key = nameof(DistrictsViewModel), Name = "İlçeler",
                Description = "İlçe tanımları",
                Keywords = "ilçe district semt bölge coğrafya",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.GEOGRAPHY.VIEW",
                NavigateAction = NavigateToDistricts
            },
            new() {
                Key = nameof(TaxesViewModel), Name = "Vergiler",
                Description = "Vergi oranları ve KDV grupları",
                Keywords = "vergi tax kdv oran otv stopaj tevkifat grup",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.TAXES.VIEW",
                NavigateAction = NavigateToTaxes
            },
            new() {
                Key = nameof(PaymentTermsViewModel), Name = "Ödeme Vadeleri",
                Description = "Ödeme vade ve koşul tanımları",
                Keywords = "ödeme vade payment term koşul gün taksit vadeli peşin",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PAYMENTTERMS.VIEW",
                NavigateAction = NavigateToPaymentTerms
            },
            new() {
                Key = nameof(AccountingGroupsViewModel), Name = "Muhasebe Grupları",
                Description = "Muhasebe entegrasyon grupları",
                Keywords = "muhasebe grup accounting group entegrasyon hesap eşleştirme",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.ACCGROUPS.VIEW",
                NavigateAction = NavigateToAccountingGroups
            },
            new() {
                Key = nameof(GeneralLedgerAccountsViewModel), Name = "Hesap Planı (TDHP)",
                Description = "Tek düzen hesap planı (genel muhasebe hesapları)",
                Keywords = "hesap plan tdhp genel ledger chart account tek düzen kebir",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.ACCGROUPS.VIEW",
                NavigateAction = NavigateToGeneralLedgerAccounts
            },
            new() {
                Key = nameof(AllergensViewModel), Name = "Alerjenler (AB 14)",
                Description = "AB 14 zorunlu alerjen tanımları",
                Keywords = "alerjen allergen ab14 gıda gluten laktoz etiket",
                Section = "ANA VERİ", RequiredPermissionCode = "MDM.PRODUCTS.VIEW",
                NavigateAction = NavigateToAllergens
            },

            // İNSAN KAYNAKLARI
            new() {
                Key = nameof(EmployeesViewModel), Name = "Personel",
                Description = "Personel kartları ve özlük bilgileri",
                Keywords = "personel employee çalışan işçi özlük kadro sicil ik",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.EMPLOYEES.VIEW",
                NavigateAction = NavigateToEmployees
            },
            new() {
                Key = nameof(DepartmentsViewModel), Name = "Departmanlar",
                Description = "Departman ve birim tanımları",
                Keywords = "departman department birim bölüm organizasyon şef",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.DEPARTMENTS.VIEW",
                NavigateAction = NavigateToDepartments
            },
            new() {
                Key = nameof(AttendanceViewModel), Name = "Devam/Devamsızlık",
                Description = "Personel devam ve devamsızlık takibi",
                Keywords = "devam devamsızlık attendance yoklama giriş çıkış puantaj",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.ATTENDANCE.VIEW",
                NavigateAction = NavigateToAttendance
            },
            new() {
                Key = nameof(ShiftScheduleViewModel), Name = "Vardiya Planlama",
                Description = "Vardiya çizelgesi ve planlama",
                Keywords = "vardiya shift plan çizelge mesai rotasyon schedule",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.SHIFTS.SCHEDULE",
                NavigateAction = NavigateToShiftSchedule
            },
            new() {
                Key = nameof(ShiftDefinitionsViewModel), Name = "Vardiya Tanımları",
                Description = "Vardiya tanımları (başlangıç/bitiş saatleri, mola — PDKS geç kalma hesabı buradan beslenir)",
                Keywords = "vardiya tanım shift definition saat mesai mola pdks",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.SHIFTS.SCHEDULE",
                NavigateAction = NavigateToShiftDefinitions
            },
            new() {
                Key = nameof(PublicHolidaysViewModel), Name = "Resmî Tatiller",
                Description = "Resmî tatil takvimi (POS valörü ve vardiya hesapları buradan beslenir)",
                Keywords = "tatil resmi bayram ramazan kurban yılbaşı takvim valör holiday",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.HOLIDAYS.MANAGE",
                NavigateAction = NavigateToPublicHolidays
            },
            new() {
                Key = nameof(PayrollViewModel), Name = "Bordro",
                Description = "Personel bordro ve maaş hesaplaması",
                Keywords = "bordro payroll maaş ücret sgk kesinti hesap",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.PAYROLL.VIEW",
                NavigateAction = NavigateToPayroll
            },
            new() {
                Key = nameof(LeaveManagementViewModel), Name = "İzin Yönetimi",
                Description = "Yıllık izin ve devamsızlık talepleri",
                Keywords = "izin leave yıllık tatil rapor talep onay",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.LEAVE.VIEW",
                NavigateAction = NavigateToLeaveManagement
            },
            new() {
                Key = nameof(PdksAttendanceViewModel), Name = "PDKS Puantaj",
                Description = "PDKS cihaz kayıtlarından aylık/haftalık puantaj",
                Keywords = "pdks puantaj parmak izi kart giriş çıkış devam sgk aphb mesai",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.PDKS.VIEW",
                NavigateAction = NavigateToPdksAttendance
            },
            new() {
                Key = nameof(PdksManagementViewModel), Name = "PDKS Yönetimi",
                Description = "PDKS bağlantısı, personel eşleştirme ve senkronizasyon",
                Keywords = "pdks yönetim bağlantı eşleştirme senkronizasyon cihaz log doğrulama",
                Section = "İNSAN KAYNAKLARI", RequiredPermissionCode = "HR.PDKS.MANAGE",
                NavigateAction = NavigateToPdksManagement
            },

            // MÜŞTERİLER
            new() {
                Key = nameof(CustomersViewModel), Name = "Müşteriler",
                Description = "Müşteri kartları ve iletişim bilgileri",
                Keywords = "müşteri customer cari alıcı bayi client hesap",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.CUSTOMERS.VIEW",
                NavigateAction = NavigateToCustomers
            },
            new() {
                Key = nameof(CustomerBranchesViewModel), Name = "Şubeler",
                Description = "Müşteri şubeleri ve teslimat noktaları",
                Keywords = "müşteri şube branch teslimat nokta mağaza lokasyon",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.BRANCHES.VIEW",
                NavigateAction = NavigateToCustomerBranches
            },
            new() {
                Key = nameof(CustomerCodeManagementViewModel), Name = "Kod Yönetimi",
                Description = "Müşteri kod ve numaralandırma yönetimi",
                Keywords = "müşteri kod code numara cari kodu yönetim eşleştirme",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.CUSTOMERS.VIEW",
                NavigateAction = NavigateToCustomerCodeManagement
            },
            new() {
                Key = nameof(CustomerContactsViewModel), Name = "Kontaklar",
                Description = "Müşteri iletişim kişileri (kontaklar)",
                Keywords = "kontak contact iletişim kişi yetkili telefon müşteri",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.CONTACTS.VIEW",
                NavigateAction = NavigateToCustomerContacts
            },
            new() {
                Key = nameof(CustomerCreditViewModel), Name = "Kredi Limitleri",
                Description = "Müşteri kredi limiti ve risk takibi",
                Keywords = "kredi limit risk müşteri borç bakiye limit takip",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.CREDIT.VIEW",
                NavigateAction = NavigateToCustomerCredit
            },
            new() {
                Key = nameof(CustomerNotesViewModel), Name = "Notlar & İletişim",
                Description = "Müşteri notları ve iletişim geçmişi",
                Keywords = "not note iletişim görüşme müşteri hatırlatma",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.NOTES.VIEW",
                NavigateAction = NavigateToCustomerNotes
            },
            new() {
                Key = nameof(CustomerAddressesViewModel), Name = "Adresler",
                Description = "Müşteri adresleri (fatura / teslimat)",
                Keywords = "adres address teslimat fatura müşteri sevk lokasyon",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.ADDRESSES.VIEW",
                NavigateAction = NavigateToCustomerAddresses
            },
            new() {
                Key = nameof(CustomerEInvoiceViewModel), Name = "E-Fatura Ayarları",
                Description = "Müşteri e-fatura / e-arşiv mükellefiyet bilgileri",
                Keywords = "efatura e-fatura earşiv e-arşiv gib mükellef müşteri ayar",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.EINVOICE.VIEW",
                NavigateAction = NavigateToCustomerEInvoice
            },
            new() {
                Key = nameof(CustomerDiscountsViewModel), Name = "Müşteri İskontoları",
                Description = "Müşteriye özel iskonto tanımları",
                Keywords = "iskonto discount indirim müşteri kampanya oran",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "SALES.DISCOUNTS.VIEW",
                NavigateAction = NavigateToCustomerDiscounts
            },
            new() {
                Key = nameof(CustomerBankAccountsViewModel), Name = "Banka Hesapları",
                Description = "Müşteri banka hesapları ve IBAN bilgileri",
                Keywords = "banka hesap iban müşteri customer bank account",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.CUSTOMERS.VIEW",
                NavigateAction = NavigateToCustomerBankAccounts
            },
            new() {
                Key = nameof(DeliveryZonesViewModel), Name = "Teslimat Bölgeleri",
                Description = "Teslimat bölgeleri ve dağıtım alanları",
                Keywords = "teslimat bölge delivery zone sevk dağıtım rota alan",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "MDM.GEOGRAPHY.VIEW",
                NavigateAction = NavigateToDeliveryZones
            },
            new() {
                Key = nameof(ProductListsViewModel), Name = "Tanımlı Ürünler",
                Description = "Müşteriye tanımlı ürün listeleri",
                Keywords = "tanımlı ürün müşteri liste product list özel sipariş",
                Section = "MÜŞTERİLER", RequiredPermissionCode = "CUST.PRODUCTLISTS.VIEW",
                NavigateAction = NavigateToProductLists
            },

            // CRM
            new() {
                Key = nameof(LeadsViewModel), Name = "Leads",
                Description = "Potansiyel müşteri adayları (lead)",
                Keywords = "lead aday potansiyel müşteri fırsat crm satış",
                Section = "CRM", RequiredPermissionCode = "CRM.LEADS.VIEW",
                NavigateAction = NavigateToLeads
            },
            new() {
                Key = nameof(OpportunitiesViewModel), Name = "Fırsatlar",
                Description = "Satış fırsatları ve pipeline takibi",
                Keywords = "fırsat opportunity satış pipeline crm teklif potansiyel",
                Section = "CRM", RequiredPermissionCode = "CRM.OPPORTUNITIES.VIEW",
                NavigateAction = NavigateToOpportunities
            },
            new() {
                Key = nameof(CampaignsViewModel), Name = "Kampanyalar",
                Description = "Pazarlama kampanyaları ve promosyonlar",
                Keywords = "kampanya campaign pazarlama promosyon crm reklam duyuru",
                Section = "CRM", RequiredPermissionCode = "CRM.CAMPAIGNS.VIEW",
                NavigateAction = NavigateToCampaigns
            },
            new() {
                Key = nameof(ActivitiesViewModel), Name = "Aktiviteler",
                Description = "CRM aktiviteleri, görüşme ve görev takibi",
                Keywords = "aktivite activity görüşme görev toplantı arama crm takvim",
                Section = "CRM", RequiredPermissionCode = "CRM.ACTIVITIES.VIEW",
                NavigateAction = NavigateToActivities
            },

            // PROJE
            new() {
                Key = nameof(ProjectsViewModel), Name = "Projeler",
                Description = "Proje kartları ve proje yönetimi",
                Keywords = "proje project yönetim iş bütçe planlama",
                Section = "PROJE", RequiredPermissionCode = "PROJ.PROJECTS.VIEW",
                NavigateAction = NavigateToProjects
            },
            new() {
                Key = nameof(ProjectTasksViewModel), Name = "Görevler",
                Description = "Proje görevleri ve iş takibi",
                Keywords = "görev task proje iş atama takip todo aşama",
                Section = "PROJE", RequiredPermissionCode = "PROJ.TASKS.VIEW",
                NavigateAction = NavigateToProjectTasks
            },

            // SATICILAR
            new() {
                Key = nameof(SuppliersViewModel), Name = "Satıcılar",
                Description = "Satıcı / tedarikçi kartları ve bilgileri",
                Keywords = "satıcı tedarikçi supplier vendor cari alış firma",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.SUPPLIERS.VIEW",
                NavigateAction = NavigateToSuppliers
            },
            new() {
                Key = nameof(SupplierEvaluationsViewModel), Name = "Değerlendirme",
                Description = "Satıcı değerlendirme ve puanlama",
                Keywords = "değerlendirme evaluation satıcı puan skor kalite tedarikçi",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.EVALUATIONS.VIEW",
                NavigateAction = NavigateToSupplierEvaluations
            },
            new() {
                Key = nameof(SupplierPerformanceViewModel), Name = "Performans",
                Description = "Satıcı performans analizi ve raporları",
                Keywords = "performans performance satıcı analiz teslim kalite tedarikçi",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.SUPPLIERS.VIEW",
                NavigateAction = NavigateToSupplierPerformance
            },
            new() {
                Key = nameof(SupplierContactsViewModel), Name = "Kontaklar",
                Description = "Satıcı iletişim kişileri (kontaklar)",
                Keywords = "kontak contact satıcı iletişim kişi yetkili telefon tedarikçi",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.CONTACTS.VIEW",
                NavigateAction = NavigateToSupplierContacts
            },
            new() {
                Key = nameof(SupplierAddressesViewModel), Name = "Adresler",
                Description = "Satıcı adresleri",
                Keywords = "adres address satıcı tedarikçi lokasyon fatura sevk",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.SUPPLIERS.VIEW",
                NavigateAction = NavigateToSupplierAddresses
            },
            new() {
                Key = nameof(SupplierNotesViewModel), Name = "Notlar",
                Description = "Satıcı notları ve görüşme geçmişi",
                Keywords = "not note satıcı iletişim görüşme tedarikçi hatırlatma",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.SUPPLIERS.VIEW",
                NavigateAction = NavigateToSupplierNotes
            },
            new() {
                Key = nameof(SupplierEInvoiceViewModel), Name = "E-Fatura",
                Description = "Satıcı e-fatura mükellefiyet bilgileri",
                Keywords = "efatura e-fatura satıcı gib mükellef tedarikçi ayar",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.SUPPLIERS.VIEW",
                NavigateAction = NavigateToSupplierEInvoice
            },
            new() {
                Key = nameof(SupplierCreditViewModel), Name = "Kredi/Vade",
                Description = "Satıcı kredi limiti ve vade bilgileri",
                Keywords = "kredi vade satıcı limit borç ödeme tedarikçi",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.SUPPLIERS.VIEW",
                NavigateAction = NavigateToSupplierCredit
            },
            new() {
                Key = nameof(SupplierBankAccountsViewModel), Name = "Banka Hesapları",
                Description = "Satıcı banka hesapları ve IBAN bilgileri",
                Keywords = "banka hesap iban satıcı supplier bank account tedarikçi",
                Section = "SATICILAR", RequiredPermissionCode = "SUPP.SUPPLIERS.VIEW",
                NavigateAction = NavigateToSupplierBankAccounts
            },

            // STOK YÖNETİMİ
            new() {
                Key = nameof(InventoryLotsViewModel), Name = "Stok Durumu",
                Description = "Anlık stok / lot durumu ve envanter",
                Keywords = "stok durum envanter inventory lot bakiye miktar depo mevcut",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.LOTS.VIEW",
                NavigateAction = NavigateToInventory
            },
            new() {
                Key = nameof(WarehousesViewModel), Name = "Depolar",
                Description = "Depo tanımları ve depo yönetimi",
                Keywords = "depo warehouse ambar antrepo stok lokasyon",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.WAREHOUSES.VIEW",
                NavigateAction = NavigateToWarehouses
            },
            new() {
                Key = nameof(WarehouseLocationsViewModel), Name = "Depo Lokasyonları",
                Description = "Depo içi raf / göz lokasyon tanımları",
                Keywords = "depo lokasyon raf göz location bölme koridor adres",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.LOCATIONS.VIEW",
                NavigateAction = NavigateToWarehouseLocations
            },
            new() {
                Key = nameof(InventoryTransactionsViewModel), Name = "Stok Hareketleri",
                Description = "Stok giriş / çıkış ve envanter hareketleri",
                Keywords = "stok hareket inventory giriş çıkış transaction envanter fiş",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.TRANSACTIONS.VIEW",
                NavigateAction = NavigateToInventoryTransactions
            },
            new() {
                Key = nameof(StockTransfersViewModel), Name = "Transfer",
                Description = "Depolar arası stok transferi",
                Keywords = "transfer stok depo nakil sevk aktarım hareket",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.TRANSFERS.VIEW",
                NavigateAction = NavigateToStockTransfers
            },
            new() {
                Key = nameof(DispatchPreparationViewModel), Name = "Depo Hazırlık",
                Description = "Sevkiyat için depo hazırlık ve toplama",
                Keywords = "depo hazırlık toplama picking sevkiyat dispatch hazırla koli",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "SALES.DISPATCH.PREPARE",
                NavigateAction = NavigateToDispatchPreparation
            },
            new() {
                Key = nameof(StockCountsViewModel), Name = "Stok Sayımları",
                Description = "Stok sayım ve envanter fişleri",
                Keywords = "stok sayım count envanter fiili fark düzeltme depo",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.COUNTS.VIEW",
                NavigateAction = NavigateToStockCounts
            },
            new() {
                Key = nameof(LotManagementViewModel), Name = "Lot/SKT Yönetimi",
                Description = "Lot ve son kullanma tarihi yönetimi",
                Keywords = "lot skt parti son kullanma tarih izlenebilirlik seri batch",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.LOTS.VIEW",
                NavigateAction = NavigateToLotManagement
            },
            new() {
                Key = nameof(ShelfLifeViewModel), Name = "SKT Takip (FEFO)",
                Description = "Raf ömrü ve SKT takibi (FEFO)",
                Keywords = "skt fefo raf ömrü son kullanma tarih shelf life takip",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.SHELFLIFE.VIEW",
                NavigateAction = NavigateToShelfLife
            },
            new() {
                Key = nameof(BarcodeOperationsViewModel), Name = "Barkod İşlemleri",
                Description = "Barkod okutma ve stok barkod işlemleri",
                Keywords = "barkod işlem barcode okutma tarama el terminali stok",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.BARCODE.VIEW",
                NavigateAction = NavigateToBarcodeOperations
            },
            new() {
                Key = nameof(ProductionReceivingViewModel), Name = "Üretimden Mal Kabul",
                Description = "Üretimden gelen mamul mal kabul",
                Keywords = "üretim mal kabul mamul receiving giriş depo stok teslim",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.PRODRECEIVE.VIEW",
                NavigateAction = NavigateToProductionReceiving
            },
            new() {
                Key = nameof(ProductionTransferRequestsViewModel), Name = "Üretim Transfer Talepleri",
                Description = "Üretime malzeme talepleri — depo hazırlama/sevk kuyruğu",
                Keywords = "üretim transfer talep malzeme hazırlık depo sevk production request hammadde",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.TRANSFERS.VIEW",
                NavigateAction = NavigateToProductionTransferRequests
            },
            new() {
                Key = nameof(IadeMalKabuluViewModel), Name = "İade Mal Kabulü",
                Description = "İade edilen ürünlerin kalite kontrolü (karantina → satılabilir)",
                Keywords = "iade mal kabul kalite kontrol karantina satılabilir hasarlı return quality müşteri stok",
                Section = "STOK YÖNETİMİ", RequiredPermissionCode = "WH.LOTS.VIEW",
                NavigateAction = NavigateToIadeMalKabulu
            },

            // SATIN ALMA
            new() {
                Key = nameof(PurchaseRequisitionsViewModel), Name = "Talepler",
                Description = "Satın alma talepleri (requisition)",
                Keywords = "talep requisition satın alma ihtiyaç istek onay",
                Section = "SATIN ALMA", RequiredPermissionCode = "PURCH.REQUISITIONS.VIEW",
                NavigateAction = NavigateToPurchaseRequests
            },
            new() {
                Key = nameof(PurchaseQuotationsViewModel), Name = "Teklifler",
                Description = "Satın alma teklifleri — manuel giriş, karşılaştırma, seçim (SA-F3)",
                Keywords = "teklif quotation fiyat karşılaştırma tedarikçi pazarlık iskonto",
                Section = "SATIN ALMA", RequiredPermissionCode = "PURCH.QUOTATIONS.VIEW",
                NavigateAction = () => { _ = NavigateToPurchaseQuotationsAsync(); }
            },
            new() {
                Key = nameof(PurchaseOrdersViewModel), Name = "Siparişler",
                Description = "Satın alma siparişleri ve takibi",
                Keywords = "sipariş order satın alma tedarik po purchase satıcı",
                Section = "SATIN ALMA", RequiredPermissionCode = "PURCH.ORDERS.VIEW",
                NavigateAction = NavigateToPurchaseOrders
            },
            new() {
                Key = nameof(GoodsReceiptsViewModel), Name = "Mal Kabul",
                Description = "Mal kabul ve teslim alma işlemleri",
                Keywords = "mal kabul goods receipt teslim giriş irsaliye depo alış",
                Section = "SATIN ALMA", RequiredPermissionCode = "PURCH.RECEIPTS.VIEW",
                NavigateAction = NavigateToGoodsReceipts
            },
            new() {
                Key = nameof(PurchaseInvoicesViewModel), Name = "Faturalar",
                Description = "Satıcı / alış faturaları ve gider belgeleri (İade dahil tüm tipler)",
                Keywords = "fatura invoice alış satıcı gider belge purchase efatura iade return",
                Section = "SATIN ALMA", RequiredPermissionCode = "PURCH.INVOICES.VIEW",
                NavigateAction = NavigateToPurchaseInvoices
            },

            // SATIŞ
            new() {
                Key = nameof(SalesQuotationsViewModel), Name = "Teklifler",
                Description = "Satış teklifleri ve fiyat teklifleri",
                Keywords = "teklif quotation offer satış fiyat proforma teklif",
                Section = "SATIŞ", RequiredPermissionCode = "SALES.QUOTATIONS.VIEW",
                NavigateAction = NavigateToSalesQuotations
            },
            new() {
                Key = nameof(SalesOrdersViewModel), Name = "Siparişler",
                Description = "Satış siparişleri ve müşteri talepleri",
                Keywords = "sipariş order satış müşteri talep so satış siparişi",
                Section = "SATIŞ", RequiredPermissionCode = "SALES.ORDERS.VIEW",
                NavigateAction = NavigateToSalesOrders
            },
            new() {
                Key = nameof(DispatchListsViewModel), Name = "Çıkış Listeleri",
                Description = "Depo çıkış listeleri ve sevk hazırlığı",
                Keywords = "çıkış liste dispatch sevk depo hazırlık toplama sevkiyat",
                Section = "SATIŞ", RequiredPermissionCode = "SALES.DISPATCH.VIEW",
                NavigateAction = NavigateToDispatchLists
            },
            new() {
                Key = nameof(DeliveryNotesViewModel), Name = "İrsaliyeler",
                Description = "Satış irsaliyeleri ve sevk belgeleri",
                Keywords = "irsaliye delivery note sevk teslimat çıkış belge waybill",
                Section = "SATIŞ", RequiredPermissionCode = "SALES.DELIVERIES.VIEW",
                NavigateAction = NavigateToDeliveryNotes
            },
            new() {
                Key = nameof(SalesInvoicesViewModel), Name = "Faturalar",
                Description = "Satış faturaları ve gelir belgeleri (İade dahil tüm tipler)",
                Keywords = "fatura invoice satış gelir efatura earşiv müşteri belge iade return",
                Section = "SATIŞ", RequiredPermissionCode = "SALES.INVOICES.VIEW",
                NavigateAction = NavigateToSalesInvoices
            },

            // LOJİSTİK
            new() {
                Key = nameof(VehiclesViewModel), Name = "Araçlar",
                Description = "Araç / filo tanımları ve takibi",
                Keywords = "araç vehicle filo kamyon plaka nakliye lojistik",
                Section = "LOJİSTİK", RequiredPermissionCode = "LOG.VEHICLES.VIEW",
                NavigateAction = NavigateToVehicles
            },
            new() {
                Key = nameof(DriversViewModel), Name = "Şoförler",
                Description = "Şoför tanımları ve bilgileri",
                Keywords = "şoför driver sürücü nakliye araç lojistik personel",
                Section = "LOJİSTİK", RequiredPermissionCode = "LOG.DRIVERS.VIEW",
                NavigateAction = NavigateToDrivers
            },

            // ÜRETİM
            new() {
                Key = nameof(BillOfMaterialsViewModel), Name = "Reçeteler",
                Description = "Ürün reçeteleri (BOM) ve bileşenler",
                Keywords = "reçete bom bill of materials ürün ağacı bileşen malzeme formül",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.BOM.VIEW",
                NavigateAction = NavigateToBillOfMaterials
            },
            new() {
                Key = nameof(ProductionOrdersViewModel), Name = "Üretim Emirleri",
                Description = "Üretim emirleri ve iş emri takibi",
                Keywords = "üretim emir production order iş emri imalat planlama mamul",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.ORDERS.VIEW",
                NavigateAction = NavigateToProductionOrders
            },
            new() {
                Key = nameof(PackagingOrdersViewModel), Name = "Paketleme Emirleri",
                Description = "Paketleme / ambalaj üretim emirleri",
                Keywords = "paketleme emir packaging order ambalaj koli imalat üretim",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.PACKAGING.VIEW",
                NavigateAction = NavigateToPackagingOrders
            },
            new() {
                Key = nameof(ProductionCostRatesViewModel), Name = "Maliyet Katsayıları",
                Description = "Üretim maliyet katsayıları ve oranları",
                Keywords = "maliyet katsayı oran üretim cost rate işçilik genel gider",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.PLANS.VIEW",
                NavigateAction = NavigateToProductionCostRates
            },
            new() {
                Key = nameof(ProductionGroupsViewModel), Name = "Üretim Grupları",
                Description = "Üretim grubu tanımları",
                Keywords = "üretim grup production group hat vardiya kategori",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.GROUPS.VIEW",
                NavigateAction = NavigateToProductionGroups
            },
            new() {
                Key = nameof(ProductionPlanViewModel), Name = "Planlama",
                Description = "Üretim planlama ve çizelgeleme",
                Keywords = "planlama plan production planning çizelge kapasite mrp takvim",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.PLANS.VIEW",
                NavigateAction = NavigateToProductionPlan
            },
            new() {
                Key = nameof(WorkCentersViewModel), Name = "İş Merkezleri",
                Description = "İş merkezi tanımları ve kapasiteleri",
                Keywords = "iş merkezi work center kapasite makine istasyon üretim",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.WORKCENTERS.VIEW",
                NavigateAction = NavigateToWorkCenters
            },
            new() {
                Key = nameof(ProductionLinesViewModel), Name = "Üretim Hatları",
                Description = "Üretim hattı tanımları",
                Keywords = "üretim hat production line bant istasyon imalat",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.LINES.VIEW",
                NavigateAction = NavigateToProductionLines
            },
            new() {
                Key = nameof(ProductionBatchesViewModel), Name = "Üretim Partileri",
                Description = "Üretim parti / batch takibi",
                Keywords = "üretim parti batch lot izlenebilirlik seri mamul",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.BATCHES.VIEW",
                NavigateAction = NavigateToProductionBatches
            },
            new() {
                Key = nameof(ProductionTrackingViewModel), Name = "Takip & Devir",
                Description = "Üretim takip ve vardiya devir işlemleri",
                Keywords = "takip devir üretim tracking vardiya devir teslim ilerleme",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.ORDERS.VIEW",
                NavigateAction = NavigateToProductionTracking
            },
            new() {
                Key = nameof(ShiftControlPanelViewModel), Name = "Vardiya Kontrol Paneli",
                Description = "Gün + vardiya bazlı üretim/paketleme ve CCP takibi",
                Keywords = "vardiya kontrol panel ccp haccp ölçüm gecikmiş saatlik takip",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.ORDERS.VIEW",
                NavigateAction = NavigateToShiftControlPanel
            },
            new() {
                Key = nameof(PlanMaterialRequirementsViewModel), Name = "Plan Malzeme İhtiyacı",
                Description = "Plan kalemlerinin çok seviyeli malzeme ihtiyacı ve stok yeterliliği",
                Keywords = "plan malzeme ihtiyaç mrp reçete patlatma hammadde eksik stok yeterlilik",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.PLANS.VIEW",
                NavigateAction = NavigateToPlanMaterialRequirements
            },
            new() {
                Key = nameof(RoutingsViewModel), Name = "Rotalar",
                Description = "Üretim rota ve operasyon tanımları",
                Keywords = "rota routing operasyon iş adımı üretim akış rota",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.ROUTINGS.VIEW",
                NavigateAction = NavigateToRoutings
            },
            new() {
                Key = nameof(OEEDashboardViewModel), Name = "OEE Dashboard",
                Description = "OEE ekipman verimliliği gösterge paneli",
                Keywords = "oee dashboard verimlilik ekipman performans kalite kullanılabilirlik",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.OEE.VIEW",
                NavigateAction = NavigateToOEEDashboard
            },
            new() {
                Key = nameof(OEERecordsViewModel), Name = "OEE Kayıtları",
                Description = "OEE ölçüm kayıtları ve duruş verileri",
                Keywords = "oee kayıt duruş verimlilik ölçüm ekipman fire performans",
                Section = "ÜRETİM", RequiredPermissionCode = "PROD.OEE.VIEW",
                NavigateAction = NavigateToOEERecords
            },

            // KALİTE
            new() {
                Key = nameof(QualityInspectionsViewModel), Name = "Kalite Kontrol",
                Description = "Kalite kontrol ve muayene işlemleri",
                Keywords = "kalite kontrol quality inspection muayene test kabul red",
                Section = "KALİTE", RequiredPermissionCode = "QC.INSPECTIONS.VIEW",
                NavigateAction = NavigateToQualityControl
            },
            new() {
                Key = nameof(NonConformancesViewModel), Name = "Uygunsuzluklar",
                Description = "Uygunsuzluk (non-conformance) kayıtları",
                Keywords = "uygunsuzluk non conformance ncr kalite hata red düzeltici",
                Section = "KALİTE", RequiredPermissionCode = "QC.NONCONFORMANCE.VIEW",
                NavigateAction = NavigateToNonConformances
            },
            new() {
                Key = nameof(InspectionOrdersViewModel), Name = "Muayene Emirleri",
                Description = "Kalite muayene emirleri ve planlaması",
                Keywords = "muayene emir inspection order kalite test numune kontrol",
                Section = "KALİTE", RequiredPermissionCode = "QC.ORDERS.VIEW",
                NavigateAction = NavigateToInspectionOrders
            },
            new() {
                Key = nameof(InspectionPlansViewModel), Name = "Kalite Planları",
                Description = "Ürün/kategori bazlı muayene parametre şablonları (hammadde analiz limitleri)",
                Keywords = "kalite plan muayene parametre şablon limit min max hammadde analiz spesifikasyon " +
                    "süt yağ asitlik inspection plan",
                Section = "KALİTE", RequiredPermissionCode = "QC.PLANS.VIEW",
                NavigateAction = NavigateToInspectionPlans
            },
            new() {
                Key = nameof(QualityCallsViewModel), Name = "Kalite Çağrıları",
                Description = "Sahadan gelen kalite kontrol çağrı kuyruğu (Üstlen / Tamamla)",
                Keywords = "kalite çağrı çağır quality call kuyruk üstlen tamamla acil bildirim üretim mal kabul",
                Section = "KALİTE", RequiredPermissionCode = "QC.CALLS.VIEW",
                NavigateAction = NavigateToQualityCalls
            },
            new() {
                Key = nameof(CreateGoodsReceiptViewModel), Name = "Gelen Mal Kalite Kontrol",
                Description = "Gelen mal kalite kontrollü mal kabul",
                Keywords = "gelen mal kalite kontrol mal kabul giriş muayene tedarik",
                Section = "KALİTE", RequiredPermissionCode = "QC.ORDERS.VIEW",
                NavigateAction = () => { _ = NavigateToCreateGoodsReceiptAsync(); }
            },
            new() {
                Key = nameof(CertificatesViewModel), Name = "Sertifikalar",
                Description = "Kalite ve ürün sertifikaları",
                Keywords = "sertifika certificate belge analiz coa helal iso kalite",
                Section = "KALİTE", RequiredPermissionCode = "QC.CERTIFICATES.VIEW",
                NavigateAction = NavigateToCertificates
            },
            new() {
                Key = nameof(RecallViewModel), Name = "Geri Çağırma / İzlenebilirlik",
                Description = "Ürün geri çağırma ve lot izlenebilirliği",
                Keywords = "geri çağırma recall izlenebilirlik traceability lot parti takip",
                Section = "KALİTE", RequiredPermissionCode = "QC.RECALL.VIEW",
                NavigateAction = NavigateToRecall
            },
            new() {
                Key = nameof(ProductionQualityViewModel), Name = "Üretim Kalite Kontrol",
                Description = "Üretim aşaması kalite kontrolleri",
                Keywords = "üretim kalite kontrol proses inline muayene imalat test",
                Section = "KALİTE", RequiredPermissionCode = "QC.INSPECTIONS.VIEW",
                NavigateAction = NavigateToProductionQuality
            },
            new() {
                Key = nameof(PackagingQualityViewModel), Name = "Paketleme Kalite (Şahit Numune)",
                Description = "Paketleme kalite ve şahit numune kayıtları",
                Keywords = "paketleme kalite şahit numune retention sample kontrol ambalaj",
                Section = "KALİTE", RequiredPermissionCode = "QC.INSPECTIONS.VIEW",
                NavigateAction = NavigateToPackagingQuality
            },

            // BAKIM
            new() {
                Key = nameof(EquipmentViewModel), Name = "Ekipmanlar",
                Description = "Ekipman / makine tanımları ve envanteri",
                Keywords = "ekipman equipment makine cihaz demirbaş bakım varlık",
                Section = "BAKIM", RequiredPermissionCode = "MNT.EQUIPMENT.VIEW",
                NavigateAction = NavigateToEquipment
            },
            new() {
                Key = nameof(MaintenancePlansViewModel), Name = "Bakım Planları",
                Description = "Periyodik bakım planları ve programları",
                Keywords = "bakım plan maintenance periyodik önleyici program takvim",
                Section = "BAKIM", RequiredPermissionCode = "MNT.PLANS.VIEW",
                NavigateAction = NavigateToMaintenancePlansList
            },
            new() {
                Key = nameof(WorkOrdersViewModel), Name = "İş Emirleri",
                Description = "Bakım iş emirleri ve arıza kayıtları",
                Keywords = "iş emri work order bakım arıza onarım tamir talep",
                Section = "BAKIM", RequiredPermissionCode = "MNT.WORKORDERS.VIEW",
                NavigateAction = NavigateToWorkOrders
            },

            // FİNANS
            new() {
                Key = nameof(BankAccountsViewModel), Name = "Banka Hesapları",
                Description = "Banka hesapları, IBAN ve bakiye takibi",
                Keywords = "banka hesap bank account iban bakiye 102 finans",
                Section = "FİNANS", RequiredPermissionCode = "FIN.BANK.VIEW",
                NavigateAction = NavigateToBankAccounts
            },
            new() {
                Key = nameof(CustomerTransactionsViewModel), Name = "Müşteri Cari",
                Description = "Müşteri cari hesap hareketleri (120)",
                Keywords = "müşteri cari current account 120 borç alacak bakiye hareket",
                Section = "FİNANS", RequiredPermissionCode = "FIN.CUSTTRANS.VIEW",
                NavigateAction = NavigateToCustomerTransactions
            },
            new() {
                Key = nameof(CustomerStatementViewModel), Name = "Müşteri Ekstre",
                Description = "Müşteri cari ekstresi ve hesap özeti",
                Keywords = "müşteri ekstre statement cari hesap özeti borç alacak dökum",
                Section = "FİNANS", RequiredPermissionCode = "FIN.CUSTTRANS.VIEW",
                NavigateAction = NavigateToCustomerStatement
            },
            new() {
                Key = nameof(SupplierTransactionsViewModel), Name = "Satıcı Cari",
                Description = "Satıcı cari hesap hareketleri (320)",
                Keywords = "satıcı cari current account 320 borç alacak bakiye tedarikçi hareket",
                Section = "FİNANS", RequiredPermissionCode = "FIN.SUPPTRANS.VIEW",
                NavigateAction = NavigateToSupplierTransactions
            },
            new() {
                Key = nameof(SupplierStatementViewModel), Name = "Satıcı Ekstre",
                Description = "Satıcı cari ekstresi ve hesap özeti",
                Keywords = "satıcı ekstre statement cari hesap özeti tedarikçi dökum",
                Section = "FİNANS", RequiredPermissionCode = "FIN.SUPPTRANS.VIEW",
                NavigateAction = NavigateToSupplierStatement
            },
            new() {
                Key = nameof(CashFlowViewModel), Name = "Nakit Akışı",
                Description = "Nakit akış tablosu ve likidite takibi",
                Keywords = "nakit akış cash flow likidite tahsilat ödeme projeksiyon",
                Section = "FİNANS", RequiredPermissionCode = "FIN.CASH.VIEW",
                NavigateAction = NavigateToCashFlow
            },
            new() {
                Key = nameof(ExchangeRatesViewModel), Name = "Döviz Kurları",
                Description = "Döviz kurları ve kur takibi",
                Keywords = "döviz kur exchange rate tcmb usd eur parite güncel",
                Section = "FİNANS", RequiredPermissionCode = "FIN.CASH.VIEW",
                NavigateAction = NavigateToExchangeRates
            },

            // TAHSİLAT VE ÖDEMELER
            new() {
                Key = nameof(ExpenseVouchersListViewModel), Name = "Gider Fişi",
                Description = "Faturasız gider fişi ve masraf kayıtları",
                Keywords = "gider fiş expense voucher masraf harcama ödeme faturasız 7xx",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.EXPENSE.VIEW",
                NavigateAction = NavigateToExpenseVouchers
            },
            new() {
                Key = nameof(CreatePaymentReceiptViewModel), Name = "Yeni Tahsilat Makbuzu",
                Description = "Yeni tahsilat / tediye makbuzu oluştur",
                Keywords = "tahsilat tediye makbuz receipt yeni nakit ödeme kasa banka",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.RECEIPTS.VIEW",
                NavigateAction = () => NavigateToCreatePaymentReceiptForm(
                    CYRIVIA.Domain.Entities.Finance.PaymentReceiptType.Collection, null)
            },
            new() {
                Key = nameof(PaymentReceiptsViewModel), Name = "Tahsilat / Tediye Makbuzları",
                Description = "Tahsilat ve tediye makbuzları listesi",
                Keywords = "tahsilat tediye makbuz receipt payment liste nakit ödeme kasa",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.RECEIPTS.VIEW",
                NavigateAction = NavigateToPaymentReceipts
            },
            new() {
                Key = nameof(PendingPosReceiptsViewModel), Name = "Bekleyen POS Tahsilatları",
                Description = "Bekleyen POS tahsilatları (blokaj/valör 108)",
                Keywords = "pos tahsilat bekleyen blokaj valör kredi kartı 108 komisyon banka",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.RECEIPTS.VIEW",
                NavigateAction = () => NavigateToPendingPosReceiptsForm()
            },
            new() {
                Key = nameof(CashRegisterViewModel), Name = "Kasa",
                Description = "Kasa hesap hareketleri ve nakit takibi",
                Keywords = "kasa cash register nakit 100 tahsilat tediye para",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.CASHREGISTER.VIEW",
                NavigateAction = NavigateToCashRegister
            },
            new() {
                Key = nameof(CashStatementViewModel), Name = "Kasa Ekstresi",
                Description = "Kasa alt defteri: devir, yürüyen bakiye, dönem toplamı ve GL 100 karşılaştırması",
                Keywords = "kasa ekstre statement devir yürüyen bakiye dönem toplam nakit 100 mutabakat defteri kebir döküm",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.CASHREGISTER.VIEW",
                NavigateAction = NavigateToCashStatement
            },
            new() {
                Key = nameof(TransfersViewModel), Name = "Hesaplar Arası Virman",
                Description = "Kasa / banka arası virman ve transfer",
                Keywords = "virman transfer havale eft banka kasa 108 hesaplar arası aktarım",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.TRANSFERS.VIEW",
                NavigateAction = NavigateToTransfers
            },
            new() {
                Key = nameof(BankTransactionsViewModel), Name = "Banka Hareketleri",
                Description = "Banka hesap hareketleri ve ekstre",
                Keywords = "banka hareket transaction ekstre eft havale 102 dekont",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.BANKTRANS.VIEW",
                NavigateAction = NavigateToBankTransactions
            },
            new() {
                Key = nameof(BankStatementViewModel), Name = "Banka Ekstresi / Mutabakat",
                Description = "Banka alt defteri: devir, yürüyen bakiye, GL 102 karşılaştırması ve mutabakat işaretleme",
                Keywords = "banka ekstre statement mutabakat reconcile devir yürüyen bakiye 102 108 dekont fark defteri kebir döküm",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.BANKTRANS.VIEW",
                NavigateAction = NavigateToBankStatement
            },
            new() {
                Key = nameof(ChecksViewModel), Name = "Çek / Senet",
                Description = "Alınan / verilen çek ve senet takibi",
                Keywords = "çek senet check cheque bono ciro portföy takas takasa gönder tahsilat karşılıksız",
                Section = "TAHSİLAT VE ÖDEMELER", RequiredPermissionCode = "FIN.CHECKS.VIEW",
                NavigateAction = NavigateToChecks
            },

            // MUHASEBE
            new() {
                Key = nameof(ChartOfAccountsViewModel), Name = "Hesap Planı",
                Description = "TDHP muhasebe hesap planı ve hesap kartları",
                Keywords = "hesap plan chart of accounts muhasebe tdhp tek düzen kart",
                Section = "MUHASEBE", RequiredPermissionCode = "FIN.CHARTACC.VIEW",
                NavigateAction = NavigateToChartOfAccounts
            },
            new() {
                Key = nameof(JournalEntriesViewModel), Name = "Yevmiye",
                Description = "Yevmiye defteri ve muhasebe fişleri",
                Keywords = "yevmiye journal entry fiş muhasebe kayıt defter borç alacak",
                Section = "MUHASEBE", RequiredPermissionCode = "FIN.JOURNAL.VIEW",
                NavigateAction = NavigateToJournalEntries
            },
            new() {
                Key = nameof(CostCentersViewModel), Name = "Maliyet Merkezleri",
                Description = "Maliyet / masraf merkezi tanımları",
                Keywords = "maliyet merkezi cost center masraf gider dağıtım bölüm",
                Section = "MUHASEBE", RequiredPermissionCode = "FIN.COSTCENTER.VIEW",
                NavigateAction = NavigateToCostCenters
            },
            new() {
                Key = nameof(LedgerAccountsViewModel), Name = "Kebir Hesap Kartları",
                Description = "Muhasebe hesap kartlarının tanımı ve hiyerarşisi (defter dökümü DEĞİL)",
                Keywords = "defteri kebir kebir hesap kartı general ledger büyük defter hesap planı muhasebe",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.LEDGER.VIEW",
                NavigateAction = NavigateToLedgerAccounts
            },
            new() {
                Key = nameof(LedgerTransactionsViewModel), Name = "Muhasebe Fişleri",
                Description = "Muhasebe fişleri (mahsup/tahsil/tediye)",
                Keywords = "muhasebe fiş ledger transaction mahsup tahsil tediye kayıt yevmiye",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.TRANSACTIONS.VIEW",
                NavigateAction = NavigateToLedgerTransactions
            },
            new() {
                Key = nameof(AccountLedgerStatementViewModel), Name = "Hesap Ekstresi",
                Description = "Muhasebe hesap ekstresi ve hareket dökümü",
                Keywords = "hesap ekstre ledger statement defter hareket borç alacak bakiye döküm",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.STATEMENT.VIEW",
                NavigateAction = NavigateToAccountLedgerStatement
            },
            new() {
                Key = nameof(SubLedgerReportViewModel), Name = "Muavin",
                Description = "Muavin (yardımcı) defter ve karşı hesap analizi",
                Keywords = "muavin yardımcı defter sub ledger hesap hareket karşı hesap analiz",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.SUBLEDGER.VIEW",
                NavigateAction = NavigateToSubLedger
            },
            new() {
                Key = nameof(AccountingPeriodsViewModel), Name = "Muhasebe Dönemleri",
                Description = "Muhasebe dönemleri açma / kapama",
                Keywords = "muhasebe dönem period açma kapama mali yıl devir kapanış",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.PERIODS.VIEW",
                NavigateAction = NavigateToAccountingPeriods
            },
            new() {
                Key = nameof(TrialBalanceViewModel), Name = "Mizan",
                Description = "Mizan (deneme bilançosu) raporu",
                Keywords = "mizan trial balance deneme bilanço borç alacak bakiye kalan",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.TRIALBALANCE.VIEW",
                NavigateAction = NavigateToTrialBalance
            },
            new() {
                Key = nameof(PostingViewModel), Name = "Muhasebeleştir",
                Description = "Belge / hareketleri toplu muhasebeleştirme",
                Keywords = "muhasebeleştir posting toplu fiş oluştur gl entegrasyon aktarım",
                Section = "MUHASEBE", RequiredPermissionCode = "FIN.JOURNAL.VIEW",
                NavigateAction = NavigateToPosting
            },
            new() {
                Key = nameof(IncomeStatementViewModel), Name = "Gelir Tablosu",
                Description = "Kâr / Zarar tablosu (TDHP dönem)",
                Keywords = "gelir tablosu kar zarar income statement profit loss brüt net satış maliyet faaliyet",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.INCOMESTATEMENT.VIEW",
                NavigateAction = NavigateToIncomeStatement
            },
            new() {
                Key = nameof(BalanceSheetViewModel), Name = "Bilanço",
                Description = "Aktif / Pasif mali durum tablosu",
                Keywords = "bilanço balance sheet aktif pasif varlık kaynak özkaynak mali tablo dönen duran",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.BALANCESHEET.VIEW",
                NavigateAction = NavigateToBalanceSheet
            },
            new() {
                Key = nameof(SubLedgerReconciliationViewModel), Name = "Alt Defter Mutabakatı",
                Description = "Cari, kasa ve banka alt defterlerinin muhasebe defteriyle karşılaştırması",
                Keywords = "mutabakat alt defter gl muhasebe cari kasa banka fark sapma karşılaştırma denetim " +
                    "tutmuyor ayrışma",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.RECON.VIEW",
                NavigateAction = NavigateToSubLedgerReconciliation
            },
            new() {
                Key = nameof(RevenueCostMatchViewModel), Name = "Gelir–Maliyet Eşleşmesi",
                Description = "Sevk edilip faturalanmamış ve faturalanıp maliyeti yazılmamış belgeler",
                Keywords = "gelir maliyet gelir-maliyet cogs sevk irsaliye fatura eşleşme brüt kâr kar smm 620 " +
                    "600 faturalanmamış denetim",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.RECON.VIEW",
                NavigateAction = NavigateToRevenueCostMatch
            },
            new() {
                Key = nameof(PendingPostingViewModel), Name = "Bekleyen Belgeler",
                Description = "Muhasebeleşmemiş görünen belgeler ve her birinin neden beklediği",
                Keywords = "bekleyen muhasebeleşmemiş kuyruk isaccounted post edilmemiş fiş kesilmemiş " +
                    "denetim eksik",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.JOURNALAUDIT.VIEW",
                NavigateAction = NavigateToPendingPosting
            },
            new() {
                Key = nameof(JournalIntegrityViewModel), Name = "Yevmiye Bütünlük Denetimi",
                Description = "Defter tutarlılığı: numara sürekliliği, tarih sırası, denge, hesap ve kaynak bağı",
                Keywords = "yevmiye bütünlük denetim tutarlılık numara boşluk tarih sıra dengesiz fiş öksüz taslak " +
                    "pasif kök hesap audit kontrol",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.JOURNALAUDIT.VIEW",
                NavigateAction = NavigateToJournalIntegrity
            },
            new() {
                Key = nameof(AgingReportViewModel), Name = "Cari Yaşlandırma",
                Description = "Müşteri alacaklarının vade yaşlandırması",
                Keywords = "cari yaşlandırma aging vade alacak müşteri gecikme portföy tahsilat risk",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.AGING.VIEW",
                NavigateAction = NavigateToAgingReport
            },
            new() {
                Key = nameof(VatSummaryViewModel), Name = "KDV Özeti",
                Description = "Aylık KDV (191/391) ödenecek/devreden özeti",
                Keywords = "kdv özeti vat hesaplanan indirilecek ödenecek devreden 191 391 190 beyanname vergi",
                Section = "MUHASEBE", RequiredPermissionCode = "ACC.VAT.VIEW",
                NavigateAction = NavigateToVatSummary
            },

            // DOKÜMAN
            new() {
                Key = nameof(DocumentsViewModel), Name = "Doküman Arşivi",
                Description = "Doküman arşivi ve dosya yönetimi",
                Keywords = "doküman arşiv document dosya belge ek yükleme depo",
                Section = "DOKÜMAN", RequiredPermissionCode = "DOC.DOCUMENTS.VIEW",
                NavigateAction = NavigateToDocuments
            },

            // BİLDİRİMLER
            new() {
                Key = nameof(UserNotificationsViewModel), Name = "Bildirimlerim",
                Description = "Kişisel bildirimler ve uyarılar",
                Keywords = "bildirim notification uyarı mesaj hatırlatma kişisel zil",
                Section = "BİLDİRİMLER", RequiredPermissionCode = "",
                NavigateAction = NavigateToUserNotifications
            },
            new() {
                Key = nameof(MessagesViewModel), Name = "Mesajlar",
                Description = "Kullanıcılar arası mesajlaşma",
                Keywords = "mesaj message iletişim sohbet gönder posta chat",
                Section = "BİLDİRİMLER", RequiredPermissionCode = "",
                NavigateAction = NavigateToMessages
            },
            new() {
                Key = nameof(UserTasksViewModel), Name = "Görevlerim",
                Description = "Kişisel görevler ve iş atamaları",
                Keywords = "görev task todo atama iş kişisel yapılacak",
                Section = "BİLDİRİMLER", RequiredPermissionCode = "",
                NavigateAction = NavigateToUserTasks
            },
            new() {
                Key = nameof(NotificationsViewModel), Name = "Bildirim Yönetimi",
                Description = "Bildirim kuralları ve şablon yönetimi",
                Keywords = "bildirim yönetim notification kural şablon tetikleyici ayar",
                Section = "BİLDİRİMLER", RequiredPermissionCode = "NOTIF.MANAGE.VIEW",
                NavigateAction = NavigateToNotifications
            },

            // RAPORLAR
            new() {
                Key = nameof(InventoryReportsViewModel), Name = "Stok Raporları",
                Description = "Stok / envanter raporları ve analizleri",
                Keywords = "stok rapor inventory report envanter analiz devir yaşlandırma",
                Section = "RAPORLAR", RequiredPermissionCode = "RPT.INVENTORY.VIEW",
                NavigateAction = NavigateToInventoryReports
            },
            new() {
                Key = nameof(SalesReportsViewModel), Name = "Satış Raporları",
                Description = "Satış raporları ve ciro analizleri",
                Keywords = "satış rapor sales report ciro analiz müşteri ürün performans",
                Section = "RAPORLAR", RequiredPermissionCode = "RPT.SALES.VIEW",
                NavigateAction = NavigateToSalesReports
            },
            new() {
                Key = nameof(ProductionReportsViewModel), Name = "Üretim Raporları",
                Description = "Üretim raporları ve verimlilik analizleri",
                Keywords = "üretim rapor production report verimlilik fire imalat analiz",
                Section = "RAPORLAR", RequiredPermissionCode = "RPT.PRODUCTION.VIEW",
                NavigateAction = NavigateToProductionReports
            },
            new() {
                Key = nameof(SubstitutionReportViewModel), Name = "İkame Raporu",
                Description = "Neyin yerine ne kullanıldı — üretim, mal kabul ve paketleme",
                Keywords = "ikame muadil alternatif yerine kullanılabilir substitution rapor değişim",
                Section = "RAPORLAR", RequiredPermissionCode = "RPT.PRODUCTION.VIEW",
                NavigateAction = NavigateToSubstitutionReport
            },
            new() {
                Key = nameof(FinanceReportsViewModel), Name = "Finans Raporları",
                Description = "Finansal raporlar ve mali analizler",
                Keywords = "finans rapor finance report mali bilanço gelir tablosu analiz",
                Section = "RAPORLAR", RequiredPermissionCode = "RPT.FINANCE.VIEW",
                NavigateAction = NavigateToFinanceReports
            },
            new() {
                Key = nameof(ExecutiveDashboardViewModel), Name = "Yönetici Özet",
                Description = "Yönetici özet gösterge paneli (executive)",
                Keywords = "yönetici özet executive dashboard kpi gösterge özet analiz karar",
                Section = "RAPORLAR", RequiredPermissionCode = "RPT.EXECUTIVE.VIEW",
                NavigateAction = NavigateToExecutiveDashboard
            },

            // ENTEGRASYON
            new() {
                Key = nameof(InboxEInvoicesViewModel), Name = "Gelen E-Faturalar",
                Description = "Gelen e-fatura kutusu (GİB/Gartevia)",
                Keywords = "gelen efatura e-fatura inbox invoice gib gartevia alış entegratör",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EINVOICE.VIEW",
                NavigateAction = NavigateToInboxEInvoices
            },
            new() {
                Key = nameof(InboxEDespatchesViewModel), Name = "Gelen E-İrsaliyeler",
                Description = "Gelen e-irsaliye kutusu",
                Keywords = "gelen eirsaliye e-irsaliye inbox despatch irsaliye gib gartevia sevk",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EDELIVERY.VIEW",
                NavigateAction = NavigateToInboxEDespatches
            },
            new() {
                Key = nameof(OutboxEInvoicesViewModel), Name = "Giden E-Faturalar",
                Description = "Giden e-fatura kutusu ve gönderim",
                Keywords = "giden efatura e-fatura outbox invoice gönderim gib satış entegratör",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EINVOICE.VIEW",
                NavigateAction = NavigateToOutboxEInvoices
            },
            new() {
                Key = nameof(OutboxEDespatchesViewModel), Name = "Giden E-İrsaliyeler",
                Description = "Giden e-irsaliye kutusu ve gönderim",
                Keywords = "giden eirsaliye e-irsaliye outbox despatch gönderim sevk gib",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EDELIVERY.VIEW",
                NavigateAction = NavigateToOutboxEDespatches
            },
            new() {
                Key = nameof(EInvoicesViewModel), Name = "E-Fatura Yönetimi",
                Description = "E-fatura genel yönetimi ve ayarları",
                Keywords = "efatura e-fatura yönetim invoice gib earşiv entegratör senaryo",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EINVOICE.VIEW",
                NavigateAction = NavigateToEInvoices
            },
            new() {
                Key = nameof(EDeliveryNotesViewModel), Name = "E-İrsaliye Yönetimi",
                Description = "E-irsaliye genel yönetimi ve ayarları",
                Keywords = "eirsaliye e-irsaliye yönetim despatch gib sevk entegratör",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EDELIVERY.VIEW",
                NavigateAction = NavigateToEDeliveryNotes
            },
            new() {
                Key = nameof(EDocumentProductMatchesViewModel), Name = "Satıcı-Ürün Eşlemeleri",
                Description = "E-belge satıcı ürün eşleştirmeleri",
                Keywords = "satıcı ürün eşleme mapping product match e-belge fatura kalem",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EINVOICE.VIEW",
                NavigateAction = NavigateToEDocumentProductMatches
            },
            new() {
                Key = nameof(OutboxSyncViewModel), Name = "Giden Fatura Senkronizasyonu",
                Description = "Giden e-fatura senkronizasyon ve durum takibi",
                Keywords = "giden fatura senkron sync outbox durum gib gönderim eşitleme",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EINVOICE.VIEW",
                NavigateAction = NavigateToOutboxSync
            },
            new() {
                Key = nameof(OutboxDespatchSyncViewModel), Name = "Giden İrsaliye Senkronizasyonu",
                Description = "Giden e-irsaliye senkronizasyon ve durum takibi",
                Keywords = "giden irsaliye senkron sync outbox durum gib gönderim eşitleme sevk",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EDELIVERY.VIEW",
                NavigateAction = NavigateToOutboxDespatchSync
            },
            new() {
                Key = nameof(Valretor2013SyncViewModel), Name = "VALRETOR2013 Giden Karşılaştırma",
                Description = "VALRETOR2013 giden fatura karşılaştırma / eşleştirme",
                Keywords = "valretor2013 giden karşılaştırma eşleştirme legacy fatura sync efat",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EINVOICE.VIEW",
                NavigateAction = NavigateToValretor2013Sync
            },
            new() {
                Key = nameof(Valretor2013GelenSyncViewModel), Name = "VALRETOR2013 Gelen Karşılaştırma",
                Description = "VALRETOR2013 gelen fatura karşılaştırma / eşleştirme",
                Keywords = "valretor2013 gelen karşılaştırma eşleştirme legacy alış fatura sync",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.EINVOICE.VIEW",
                NavigateAction = NavigateToValretor2013GelenSync
            },
            new() {
                Key = nameof(SyncJobsViewModel), Name = "Senkronizasyon İşleri",
                Description = "Senkronizasyon işleri ve zamanlanmış görevler",
                Keywords = "sync senkronizasyon iş job senkron zamanlanmış görev kuyruk arka plan",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.SYNC.VIEW",
                NavigateAction = NavigateToSyncJobs
            },
            new() {
                Key = nameof(ExternalSystemsViewModel), Name = "Dış Sistemler",
                Description = "Dış sistem entegrasyon tanımları",
                Keywords = "dış sistem external api entegrasyon bağlantı servis üçüncü parti",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.SYSTEMS.VIEW",
                NavigateAction = NavigateToExternalSystems
            },
            new() {
                Key = nameof(IntegratorSettingsViewModel), Name = "Entegratör Ayarları",
                Description = "E-belge entegratör (Gartevia) ayarları",
                Keywords = "entegratör ayar gartevia gib efatura kullanıcı şifre servis",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.INTEGRATOR.VIEW",
                NavigateAction = NavigateToIntegratorSettings
            },
            new() {
                Key = nameof(ApiLogsViewModel), Name = "API Logları",
                Description = "API çağrı logları ve entegrasyon kayıtları",
                Keywords = "api log kayıt entegrasyon istek yanıt hata servis çağrı",
                Section = "ENTEGRASYON", RequiredPermissionCode = "INT.APILOGS.VIEW",
                NavigateAction = NavigateToApiLogs
            },
        };

        // _allMenuItems kurulduktan sonra anahtar sözlüğü bir kez oluşturulur.
        _menuItemsByKey = _allMenuItems
            .Where(m => !string.IsNullOrEmpty(m.Key))
            .ToDictionary(m => m.Key!);
    }
}
