/*
 * Builds an in-memory guide for a page view model. The guide has three parts: functional modules
 * with their screens, end-to-end processes split into ordered steps, and directed relations
 * between modules. All of it is hard-coded through small static factory helpers. The constructor
 * first builds the three collections, then indexes modules by code. It copies each module's name
 * and colors onto every process step and both ends of every relation, and joins each process's
 * module codes into a display tag string. Screens and steps hold a view-model Type found by
 * reflection from a relative name; the navigation commands hand that Type to a MainViewModel taken
 * from the injected service provider. A string view mode with three derived flags switches between
 * the views, and the class is partial so the CommunityToolkit generators can add the ViewMode
 * property and the command properties.
 */
using System;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels
{
    /// <summary>
    /// Süreç Rehberi.
    /// 3 görünüm:
    /// - Süreçler (uçtan uca akışlar — default)
    /// - Modüller (fonksiyonel modüller ve ekranları)
    /// - Tüm İlişkiler (modüller arası ilişkiler)
    ///
    /// Ortak yardımcılar:
    /// - Resolve() — proje VM tipi eşlemesi (Type veya null)
    /// - TextOn() — parent renkten kontrast text renk
    /// - Scr() — GuideScreen factory
    /// - Mod() — GuideModule factory (Screens initializer)
    /// - Stp() — GuideStep factory
    /// - Prc() — GuideProcess factory (Summary alanı dahil)
    /// - Rel() — GuideRelation factory
    /// </summary>
    public partial class ProcessGuideViewModel : PageViewModel
    {
        public override string RequiredPermissionCode => null; // Authentication-only — rehber her giriş yapmış kullanıcıya açık

        /// <summary>
        /// May be null, because the constructor parameter defaults to null. It is read only when a
        /// navigation command runs, so MainViewModel is looked up at click time, not during
        /// construction. With a null provider the page still builds and shows all its data, but
        /// every navigation request is ignored.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// The three strings go straight to the PageViewModel base; everything else runs
        /// synchronously here. The full guide data, including every reflection lookup done by
        /// Resolve, is therefore produced each time an instance is created. Order matters: the
        /// collections must exist before the coloring pass below. That pass uses a dictionary built
        /// from Modules, and until it runs, processes and relations hold only module codes.
        /// </summary>
        public ProcessGuideViewModel(IServiceProvider serviceProvider = null)
            : base("Süreç Rehberi", "Modüller, uçtan uca süreçler ve ilişkiler — adım adım kullanım ve yönlendirme", "ClipboardCheckOutline")
        {
            // Stored as given, with no null check at this point. Navigate performs that check
            // before each use, so an absent provider fails quietly later instead of throwing now.
            _serviceProvider = serviceProvider;

            // The three builders are static and independent of each other and of this instance.
            // Modules must be assigned first only because the coloring pass below reads it; the
            // relative order of Processes and Relations does not matter.
            Modules     = BuildModules();
            // On return, each process has its steps, codes and texts, but ModuleTags and every
            // step's ModuleName, ModuleColor and ModuleTextColor are still unset. The loops below
            // fill them in.
            Processes   = BuildProcesses();
            // Relations come back holding only FromCode, ToCode, Via and Description. The names
            // and colors for both ends are assigned in the second loop of this constructor.
            Relations   = BuildRelations();

            // Renkleri runtime'da bağla: process steps + relations için ModuleCode → renk
            var byCode = Modules.ToDictionary(m => m.Code, m => m);
            // byCode above uses the default ordinal string comparer, so module code lookups are
            // case-sensitive. A duplicate or null Code from BuildModules would make ToDictionary
            // throw and the constructor fail; the 29 codes built there are distinct. ModuleTags
            // maps each code in ModuleCodeList to its module name and joins the results with " ·
            // ". For process A, the codes SATINALMA, TEDARIKCI, KALITE and STOK give "Satın Alma ·
            // Satıcılar · Kalite Kontrol · Stok Yönetimi". A code with no module appears as the
            // raw code.
            foreach (var p in Processes)
            {
                // ModuleTags runtime'da ModuleCodeList'ten üret
                p.ModuleTags = string.Join(" · ", p.ModuleCodeList.Select(c => byCode.TryGetValue(c, out var mm) ? mm.Name : c));

                // Tags come only from ModuleCodeList, while step colors come from each step's own
                // ModuleCode. So a step can name a module that its process does not list. Step H5
                // uses MUHASEBE, which process H omits; the step is still colored, but it adds
                // nothing to the tags. Step color and navigation target are also independent: step
                // A5 is colored as STOK while its target is a Purchasing screen.
                foreach (var step in p.Steps)
                {
                    // A successful lookup copies three values from the module. The text color was
                    // already derived once by TextOn inside Mod, so steps reuse the module's
                    // stored contrast color instead of recomputing it.
                    if (byCode.TryGetValue(step.ModuleCode, out var m))
                    {
                        // The step shows the module's readable name instead of its short code once
                        // this assignment runs. Without it, the name stays unset as built by Stp.
                        step.ModuleName      = m.Name;
                        step.ModuleColor     = m.Color;
                        step.ModuleTextColor = m.TextColor;
                    }
                    else
                    {
                        // Fallback when no module has this code: the raw code becomes the name,
                        // and a fixed literal background and text color pair is used, so no
                        // display field is left null. Every step code in the data built here
                        // matches a module, so this branch is not reached with the current data.
                        step.ModuleName      = step.ModuleCode;
                        step.ModuleColor     = "#9E9E9E";
                        step.ModuleTextColor = "#FFFFFF";
                    }
                }
            }

            // Relation ends are resolved the same way as steps, but each end is looked up
            // separately. A relation can therefore have a known source and an unknown target, or
            // the reverse. A self-relation such as KALITE→KALITE copies the same module's values
            // onto both ends.
            foreach (var r in Relations)
            {
                // Source end: name, background and contrast text color come from the module
                // matching FromCode, exactly as for steps.
                if (byCode.TryGetValue(r.FromCode, out var f))
                {
                    r.FromName      = f.Name;
                    r.FromColor     = f.Color;
                    r.FromTextColor = f.TextColor;
                }
                else
                {
                    // Unknown source code: the code itself is shown as the name, with the same
                    // fixed color pair the step fallback uses. As with steps, every relation code
                    // in the current data matches a module.
                    r.FromName = r.FromCode;
                    r.FromColor = "#9E9E9E";
                    r.FromTextColor = "#FFFFFF";
                }

                // The target end is looked up on its own, with a separate out variable. The values
                // assigned to the source end above have no influence here.
                if (byCode.TryGetValue(r.ToCode, out var t))
                {
                    r.ToName      = t.Name;
                    r.ToColor     = t.Color;
                    r.ToTextColor = t.TextColor;
                }
                else
                {
                    // Unknown target code gets the same raw-code name and fixed color pair as an
                    // unknown source.
                    r.ToName = r.ToCode;
                    r.ToColor = "#9E9E9E";
                    r.ToTextColor = "#FFFFFF";
                }
            }
        }

        // ── View mode ────────────────────────────────────────────────────────
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProcessView))]
        [NotifyPropertyChangedFor(nameof(IsModuleView))]
        [NotifyPropertyChangedFor(nameof(IsRelationView))]
        private string _viewMode = "process"; // "process" | "module" | "relation"

        /// <summary>
        /// These flags are plain string comparisons against ViewMode, the property the source
        /// generator creates from _viewMode. The flags have no setters. The
        /// NotifyPropertyChangedFor attributes make the generated ViewMode setter also raise change
        /// notifications for all three flags. The comparison is ordinal and case-sensitive, so
        /// "Process" matches none. Any value other than the three literals leaves all three flags
        /// false. The initial value "process" makes IsProcessView true from the start.
        /// </summary>
        public bool IsProcessView  => ViewMode == "process";
        /// <summary>
        /// True only for the exact lowercase literal "module"; it is refreshed through the same
        /// generated notification as the other two flags.
        /// </summary>
        public bool IsModuleView   => ViewMode == "module";
        /// <summary>
        /// True only for the exact literal "relation". At most one of the three flags can be true
        /// at a time, because ViewMode holds one string.
        /// </summary>
        public bool IsRelationView => ViewMode == "relation";

        // ── Collections ──────────────────────────────────────────────────────
        public System.Collections.ObjectModel.ObservableCollection<GuideModule>   Modules   { get; }
        /// <summary>
        /// Processes keep the order in which BuildProcesses added them: F first, then A, B, C, D,
        /// E, G, H, I, J, K, L, M, N, O, P and R last. The property has no setter, so the
        /// collection instance is fixed after construction, though ObservableCollection itself
        /// still allows items to be added or removed.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<GuideProcess>  Processes { get; }
        /// <summary>
        /// Each relation starts with only codes and texts from Rel. The names and colors of both
        /// ends exist only after the constructor's pass over this collection, which runs before the
        /// constructor returns.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<GuideRelation> Relations { get; }

        // ── Stats ────────────────────────────────────────────────────────────
        public int ProcessCount  => Processes.Count;
        /// <summary>
        /// These counts are read from the collections on every access and raise no change
        /// notification of their own. With the data built here they are 17 processes, 29 modules
        /// and 29 relations.
        /// </summary>
        public int ModuleCount   => Modules.Count;
        public int RelationCount => Relations.Count;

        // ── Commands ─────────────────────────────────────────────────────────
        [RelayCommand]
        private void SetView(string mode)
        {
            // The generated SetViewCommand passes its parameter straight through. A null or empty
            // parameter leaves the current mode untouched and raises nothing. Any other string is
            // assigned as it is, including one outside the three known values.
            if (!string.IsNullOrEmpty(mode)) ViewMode = mode;
        }

        /// <summary>
        /// The generated GoToStepCommand accepts a null parameter: step?.Target becomes null and
        /// Navigate returns at once. A step whose nav string was empty or named no existing type,
        /// such as K2 with its empty nav string, carries a null Target and is inert in the same
        /// way.
        /// </summary>
        [RelayCommand]
        private void GoToStep(GuideStep step) => Navigate(step?.Target);

        /// <summary>
        /// Same pattern for screens: a null screen or a screen whose Resolve lookup failed results
        /// in no navigation and no error.
        /// </summary>
        [RelayCommand]
        private void GoToScreen(GuideScreen screen) => Navigate(screen?.Target);

        /// <summary>
        /// Does nothing in three cases: no target Type, no service provider, or a provider that
        /// does not return a MainViewModel instance. The type pattern also fails on a null result.
        /// Otherwise MainViewModel is asked to navigate to the view-model Type, and every call from
        /// this page passes the same two trailing arguments, null and false.
        /// </summary>
        private void Navigate(Type target)
        {
            // Both guards come before the GetService call, so a missing provider is never
            // dereferenced and a missing target never causes a service lookup.
            if (target == null || _serviceProvider == null) return;
            // The provider is asked again on each navigation instead of keeping a reference from
            // construction. Which MainViewModel instance comes back depends on how it is
            // registered with that provider.
            if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel main)
                main.NavigateTo(target, null, false);
        }

        // ── Helpers ──────────────────────────────────────────────────────────
        private static readonly Assembly VmAsm = typeof(MainViewModel).Assembly;

        /// <summary>
        /// Lookups always go to VmAsm, the assembly containing MainViewModel. A view model defined
        /// in another assembly is not found this way, even with a correct name. Resolve runs once
        /// for every Scr and Stp call, so all these reflection lookups happen while the static data
        /// is built during construction.
        /// </summary>
        private static Type Resolve(string rel)
        {
            // Null, empty or whitespace-only names return null without a reflection call. Step K2
            // passes an empty nav string and so ends up with no target.
            if (string.IsNullOrWhiteSpace(rel)) return null;
            // The relative name is appended to the ViewModels namespace, so
            // "SysAdmin.UsersViewModel" becomes
            // "CYRIVIA.Desktop.ViewModels.SysAdmin.UsersViewModel". Assembly.GetType returns null
            // instead of throwing when the name does not match exactly, including case. A mistyped
            // nav string therefore leaves the entry with no target, and clicking it does nothing.
            return VmAsm.GetType("CYRIVIA.Desktop.ViewModels." + rel);
        }

        /// <summary>
        /// Picks a readable text color for a given background. The two-digit red, green and blue
        /// parts of the hex string are parsed in base 16 and combined into a weighted brightness on
        /// a 0–255 scale; above 150 the text is near-black, otherwise white. For example, '#2196F3'
        /// gives 33, 150 and 243, and 0.299·33 + 0.587·150 + 0.114·243 ≈ 125.6, so white. '#4ECDC4'
        /// gives 78, 205 and 196, about 166.0, so '#1A1A1A'.
        /// </summary>
        private static string TextOn(string hex)
        {
            // Any exception falls back to white instead of propagating: a null argument makes
            // TrimStart throw, and a non-hex character makes Convert.ToInt32 throw. Mod and Prc
            // call this while building data inside the constructor, so one malformed color yields
            // white text instead of failing construction.
            try
            {
                // TrimStart removes every leading '#', so '#RRGGBB', 'RRGGBB' and even '##RRGGBB'
                // all reduce to the same six digits.
                var h = hex.TrimStart('#');
                // Only the six-digit form is read. Three-digit short forms like '#FFF' and
                // eight-digit forms with an alpha pair are rejected here and get white text, even
                // when the color itself is light.
                if (h.Length != 6) return "#FFFFFF";
                // The offsets 0, 2 and 4 each take two characters, which is safe because the
                // length is exactly six at this point. Base-16 parsing accepts upper or lower case
                // digits, and each channel ends up between 0 and 255.
                var r = Convert.ToInt32(h.Substring(0, 2), 16);
                var g = Convert.ToInt32(h.Substring(2, 2), 16);
                var b = Convert.ToInt32(h.Substring(4, 2), 16);
                // The three weights add up to 1.0, so lum stays within 0–255, with green weighted
                // most and blue least. Example: '#FF6B6B' gives 255, 107 and 107, so 76.245 +
                // 62.809 + 12.198 = 151.252. That is just above the limit, so this accent color
                // gets dark text.
                double lum = 0.299 * r + 0.587 * g + 0.114 * b;
                // The comparison is strict: a brightness of exactly 150 still yields white text.
                // Only values above it switch to the dark color.
                return lum > 150 ? "#1A1A1A" : "#FFFFFF";
            }
            catch { return "#FFFFFF"; }
        }

        /// <summary>
        /// Builds one screen entry for a module. Only the nav string is transformed, into a Type
        /// through Resolve. A name that matches no type still produces a screen with its name and
        /// purpose, but its Target is null and clicking it does nothing.
        /// </summary>
        private static GuideScreen Scr(string name, string purpose, string nav) => new()
        {
            Name = name,
            Purpose = purpose,
            Target = Resolve(nav),
        };

        /// <summary>
        /// The contrast text color is computed once here from the module's background. Later copies
        /// of TextColor onto steps and relation ends reuse this stored value. The screens params
        /// array is copied into a new ObservableCollection in argument order, and calling with no
        /// screens would give an empty collection rather than null. Example: PLANLAMA has one
        /// screen and color '#8E7CC3', which gives 142, 124 and 195, a brightness of about 137.5,
        /// so white text.
        /// </summary>
        private static GuideModule Mod(string code, string name, string icon, string color,
                                       string summary, params GuideScreen[] screens) => new()
        {
            Code      = code,
            Name      = name,
            Icon      = icon,
            Color     = color,
            TextColor = TextOn(color),
            Summary   = summary,
            Screens   = new System.Collections.ObjectModel.ObservableCollection<GuideScreen>(screens),
        };

        /// <summary>
        /// A step records its owning module only as ModuleCode. ModuleName, ModuleColor and
        /// ModuleTextColor stay unset here and are filled by the constructor's coloring pass.
        /// Produces and Requires are free text and may be empty, as in F1, F3, M1 and O1, where
        /// Requires is "". The nav string is resolved independently of moduleCode, so a step's
        /// color and its target screen can belong to different modules.
        /// </summary>
        private static GuideStep Stp(string code, string title, string detail, string moduleCode,
                                      string nav, string produces, string requires) => new()
        {
            Code       = code,
            Title      = title,
            Detail     = detail,
            ModuleCode = moduleCode,
            Target     = Resolve(nav),
            Produces   = produces,
            Requires   = requires,
        };

        /// <summary>
        /// moduleCodes is stored as the array passed in. The readable ModuleTags string is built
        /// from it only later, in the constructor. The accent color gets its contrast text from
        /// TextOn: '#D32F2F' gives 211, 47 and 47 with brightness about 96.0, so white; '#C9A227'
        /// gives 201, 162 and 39, about 159.6, so '#1A1A1A'. Steps are copied from the params array
        /// into a new ObservableCollection in the order they are listed.
        /// </summary>
        private static GuideProcess Prc(string code, string title, string icon, string color,
                                         string summary, string[] moduleCodes,
                                         params GuideStep[] steps) => new()
        {
            Code           = code,
            Title          = title,
            Icon           = icon,
            AccentColor    = color,
            TextColor      = TextOn(color),
            Summary        = summary,
            ModuleCodeList = moduleCodes,
            Steps          = new System.Collections.ObjectModel.ObservableCollection<GuideStep>(steps),
        };

        /// <summary>
        /// A relation holds only the two module codes plus the connecting item and the description.
        /// The names and colors of both ends are assigned in the constructor's loop over Relations.
        /// A code absent from Modules is shown there as the raw code with the fixed fallback
        /// colors.
        /// </summary>
        private static GuideRelation Rel(string from, string to, string via, string desc) => new()
        {
            FromCode = from,
            ToCode   = to,
            Via      = via,
            Description = desc,
        };

        // ═════════════════════════════════════════════════════════════════════
        //  DATA BUILD — Modüller + Süreçler + Tüm İlişkiler
        // ═════════════════════════════════════════════════════════════════════

        private static System.Collections.ObjectModel.ObservableCollection<GuideModule> BuildModules()
        {
            // Each Mod code below becomes a dictionary key in the constructor, so codes must stay
            // unique and non-null. Process module lists, step module codes and relation ends must
            // use these same values to pick up names and colors. Icon names may repeat: PAK and
            // STOK both use 'PackageVariant', and OEE and RAPORLAR both use 'ChartLine'. Screen
            // nav strings are relative to the ViewModels namespace and are case-sensitive.
            // Insertion order runs from SISTEM to ILETISIM.
            return new System.Collections.ObjectModel.ObservableCollection<GuideModule>
            {
                Mod("SISTEM", "Sistem Yönetimi", "Cog", "#607D8B",
                    "Kullanıcı, rol, izin, firma/şube, belge tipleri ve kod sıraları ile sistemin temel yapılandırması.",
                    Scr("Kullanıcılar",      "Sistem kullanıcılarını oluştur, rol ata ve şifre yönet",       "SysAdmin.UsersViewModel"),
                    Scr("Roller",            "Kullanıcı rollerini ve izin atamalarını tanımla",             "SysAdmin.RolesViewModel"),
                    Scr("İzinler",           "Modül bazlı erişim izinlerini kodla ve kapsamla",             "SysAdmin.PermissionsViewModel"),
                    Scr("Firmalar",          "Kuruluş şirketlerini tanımla ve yapılandır",                  "SysAdmin.CompaniesViewModel"),
                    Scr("Şubeler",           "Şube hiyerarşisini tanımla",                                  "SysAdmin.BranchesViewModel"),
                    Scr("Sistem Ayarları",   "Global parametreleri ve davranış ayarlarını yönet",           "SysAdmin.SystemSettingsViewModel"),
                    Scr("Belge Tipleri",     "Belge tiplerini tanımla ve davranışını yapılandır",           "SysAdmin.DocumentTypesViewModel"),
                    Scr("Kod Sıraları",      "Belge numaralandırma kurallarını ayarla",                     "SysAdmin.CodeSequencesViewModel"),
                    Scr("Denetim Logları",   "Kullanıcı aktivitelerini salt okunur görüntüle",              "SysAdmin.AuditLogsViewModel"),
                    Scr("Menü Yönetimi",     "Uygulama menüsünü dinamik yapılandır",                        "SysAdmin.MenuManagementViewModel"),
                    Scr("Veri Göçü (VALRETOR)",  "VALRETOR sisteminden veri taşı",                                  "SysAdmin.DataMigrationViewModel"),
                    Scr("Versiyon Güncelleme", "Uygulamayı güncel sürüme güncelle",                         "SysAdmin.VersionUpdateViewModel")),

                Mod("URN", "Ürünler", "Package", "#2196F3",
                    "Mamul, yarımamul ve hammadde ana verisi; kategori, marka ve müşteri ürün listeleri.",
                    Scr("Ürünler Listesi",  "Tüm ürünleri listele ve yönet",                          "MDM.ProductsViewModel"),
                    Scr("Ürün Kategorileri", "Hiyerarşik ürün kategorilerini tanımla",                 "MDM.ProductCategoriesViewModel"),
                    Scr("Markalar",          "Marka tanımlarını yönet",                                "MDM.BrandsViewModel"),
                    Scr("Ürün Listeleri",     "Müşteriye özel satılabilir ürün listeleri",              "MDM.ProductListManagementViewModel")),

                Mod("PAK", "Paketleme & Birimler", "PackageVariant", "#4CAF50",
                    "Paketleme yapısı, birim dönüşümleri, OPP üretim prosedürleri, ölçü birimleri ve ürün maliyetleri.",
                    Scr("Paketleme",             "Koli/palet yapısı ve içerik miktarı",                   "MDM.ProductPackagingViewModel"),
                    Scr("Birim Dönüşümleri",    "Ürüne özgü birim çevirme oranları",                     "MDM.ProductUnitConversionsViewModel"),
                    Scr("Üretim Prosedürleri (OPP)", "Ürüne ait OPP tanımları",                          "MDM.ProductOPPViewModel"),
                    Scr("Maliyetler",           "Ürün standart ve bileşim maliyetleri",                 "MDM.ProductCostsViewModel"),
                    Scr("Birimler",              "Ölçü birimi tanımları",                                 "MDM.UnitsViewModel"),
                    Scr("Palet Yükleme Planlayıcı", "Koli ölçüsünden Ti×Hi yerleşim, 3B görünüm, taşma payı", "MDM.PalletLoadPlannerViewModel"),
                    Scr("Palet Yükleme Planları", "Kaydedilmiş yerleşim çalışmaları ve yükleme talimatı", "MDM.PalletLoadPlansViewModel"),
                    Scr("Palet Tipleri",         "Palet ölçüleri, dara, taşıma ve yükseklik sınırı",      "MDM.PalletTypesViewModel")),

                Mod("TIC", "Ticari Veriler", "CreditCard", "#FF5722",
                    "Para birimleri, vergiler, ödeme vadeleri, fiyat listeleri, muhasebe grupları ve TDHP hesapları.",
                    Scr("Para Birimleri",       "Döviz tanımları",                                      "MDM.CurrenciesViewModel"),
                    Scr("Vergiler",             "KDV oranları ve vergi grupları",                      "MDM.TaxesViewModel"),
                    Scr("Ödeme Vadeleri",      "Ödeme koşulları",                                      "MDM.PaymentTermsViewModel"),
                    Scr("Fiyat Listeleri",      "Satış ve alış fiyatları",                              "MDM.PriceListsViewModel"),
                    Scr("Muhasebe Grupları",   "Ürün muhasebe sınıflandırması",                       "MDM.AccountingGroupsViewModel"),
                    Scr("Hesap Planı (TDHP)",  "Tek Düzen Hesap Planı hesapları",                     "MDM.GeneralLedgerAccountsViewModel"),
                    Scr("Bankalar",             "Banka tanımları",                                       "MDM.BanksViewModel")),

                Mod("COG", "Coğrafi Veriler", "Earth", "#00BCD4",
                    "Ülke, şehir, ilçe, teslimat bölgeleri ve AB 14 alerjen yönetimi.",
                    Scr("Ülkeler",              "Ülke tanımları",                                        "MDM.CountriesViewModel"),
                    Scr("Şehirler",             "İl tanımları",                                        "MDM.CitiesViewModel"),
                    Scr("İlçeler",              "İlçe tanımları",                                      "MDM.DistrictsViewModel"),
                    Scr("Teslimat Bölgeleri", "Teslimat bölgesi tanımları",                           "MDM.DeliveryZonesViewModel"),
                    Scr("Alerjenler",           "AB 14 alerjen yönetimi",                             "MDM.AllergensViewModel")),

                Mod("BAR", "Barkod Yönetimi", "Barcode", "#9C27B0",
                    "GS1 prefiksleri, marka-prefiks barkod üretimi ve ürün GTIN/barkod takibi.",
                    Scr("GS1 Prefixler",        "Barkod prefiks kodları",                                "MDM.BarcodePrefixesViewModel"),
                    Scr("Barkod Üretimi", "Marka-prefiks ilişkileri",                             "MDM.BrandBarcodeConfigViewModel"),
                    Scr("Ürün Barkodları",      "GTIN ve barkod yönetimi",                             "MDM.ProductBarcodesViewModel")),

                Mod("MUSTERI", "Müşteriler", "AccountTie", "#3498DB",
                    "Müşteri ana verisi, şubeler, teslimat adresleri, kredi limitleri, kontaklar ve banka hesapları.",
                    Scr("Müşteri Listesi",      "Müşterileri ve kategorilerini yönet",                   "Customer.CustomersViewModel"),
                    Scr("Müşteri Şubeleri",    "Şubeler ve teslimat adresleri",                         "Customer.CustomerBranchesViewModel"),
                    Scr("Kredi Limitleri",     "Müşteri kredi ve ödeme takibi",                        "Customer.CustomerCreditViewModel"),
                    Scr("Kontaklar",            "Müşteri iş ve teknik kontakları",                       "Customer.CustomerContactsViewModel"),
                    Scr("Adresler",             "Teslimat ve fatura adresleri",                          "Customer.CustomerAddressesViewModel"),
                    Scr("Banka Hesapları",    "Müşteri banka hesapları",                               "Customer.CustomerBankAccountsViewModel")),

                Mod("TEDARIKCI", "Satıcılar", "TruckDelivery", "#E91E63",
                    "Satıcı cari kartları, kontaklar, değerlendirme, performans ve cari/banka bilgileri.",
                    Scr("Satıcı Listesi",      "Satıcıları yönet",                                     "Supplier.SuppliersViewModel"),
                    Scr("Satıcı Değerlendirmeleri", "Satıcı puanlama ve değerlendirme",               "Supplier.SupplierEvaluationsViewModel"),
                    Scr("Satıcı Performansı", "Teslim, kalite ve ödeme performansı",                  "Supplier.SupplierPerformanceViewModel"),
                    Scr("Satıcı Kontakları", "Satıcı iletişim kişileri",                               "Supplier.SupplierContactsViewModel")),

                Mod("SATINALMA", "Satın Alma", "CartArrowDown", "#D32F2F",
                    "Satın alma talebi, sipariş, mal kabul ve fatura akışı; 3-yönlü eşleştirme (PO-GR-Fatura).",
                    Scr("Talepler",            "Departman satın alma taleplerini yönet",          "Purchasing.PurchaseRequisitionsViewModel"),
                    Scr("Siparişler",          "Satın alma siparişlerini izle ve takip et",       "Purchasing.PurchaseOrdersViewModel"),
                    Scr("Mal Kabul",           "Teslim alınan malları lot/kalite ile kaydet",    "Purchasing.GoodsReceiptsViewModel"),
                    Scr("Faturalar",           "Satın alma faturaları ve ödeme/eşleştirme",     "Purchasing.PurchaseInvoicesViewModel")),

                Mod("RECETE", "Reçeteler (BOM)", "FileTree", "#16A085",
                    "Üretim için hammadde/malzeme, işlem parametreleri ve beklenen çıktıların tanımı; reçete ağacı.",
                    Scr("Reçeteler Listesi", "Aktif/pasif reçeteleri ve versiyonları yönet", "Production.BillOfMaterialsViewModel"),
                    Scr("Reçete Ağacı (Flow)", "Reçetenin hiyerarşik görsel yapısı",      "Production.BOMFlowViewModel")),

                Mod("URETIM_ALTYAPI", "Üretim Altyapısı", "Cogs", "#C9A227",
                    "İş merkezleri, rotalar, üretim hatları ve üretim grupları (varsayılan BOM/hat/iş merkezi).",
                    Scr("İş Merkezleri",   "İş merkezi kapasite ve takvim yönetimi", "Production.WorkCentersViewModel"),
                    Scr("Rotalar",         "Üretim rotaları ve operasyonlar",       "Production.RoutingsViewModel"),
                    Scr("Üretim Hatları", "Fiziksel üretim hatları ve bağlı depolar", "Production.ProductionLinesViewModel"),
                    Scr("Üretim Grupları", "Ürün grupları ve varsayılan atamalar",   "Production.ProductionGroupsViewModel")),

                Mod("PLANLAMA", "Üretim Planlama", "CalendarClock", "#8E7CC3",
                    "Satış emirlerinden MRP/MPS ile üretim planı ve otomatik üretim emri türetme.",
                    Scr("Üretim Planları", "Satış emirlerinden türetilen üretim planları", "Production.ProductionPlanViewModel")),

                Mod("URETIM", "Üretim Emirleri", "Factory", "#FF6B6B",
                    "Hammaddeden yarımamule dönüşüm için üretim emirleri, emir satırları (BOM tüketimi), partiler ve takip.",
                    Scr("Üretim Emirleri Listesi", "Üretim emirlerini listele, başlat, tamamla",      "Production.ProductionOrdersViewModel"),
                    Scr("Üretim Emri Satırları",   "BOM satırlarından oluşan tüketim satırları",       "Production.ProductionOrderLinesViewModel"),
                    Scr("Üretim Partileri", "Emirden oluşan partiler ve tüketim stratejisi",          "Production.ProductionBatchesViewModel"),
                    Scr("Takip & Devir",         "Gerçek zamanlı takip, checkpoint, vardiya devri",    "Production.ProductionTrackingViewModel")),

                Mod("PAKETLEME", "Paketleme Emirleri", "PackageVariantClosed", "#4ECDC4",
                    "Yarımamulden mamule paketleme emirleri ve varyant (ambalaj) satırları.",
                    Scr("Paketleme Emirleri Listesi",  "Yarımamulün mamule paketlenmesi emirleri",        "Production.PackagingOrdersViewModel"),
                    Scr("Paketleme Emri Satırları",   "Ürün varyantı (ambalaj) satırları",               "Production.PackagingOrderLinesViewModel")),

                Mod("OEE", "OEE Yönetimi", "ChartLine", "#2E8B6E",
                    "Genel Ekipman Verimliliği (OEE) ölçümü, günlük kayıt ve dashboard analizi.",
                    Scr("OEE Dashboard", "Hat OEE performansının grafik analizi",                    "Production.OEEDashboardViewModel"),
                    Scr("OEE Kayıtları", "Günlük OEE veri girişi ve analizi",                       "Production.OEERecordsViewModel")),

                Mod("KALITE", "Kalite Kontrol", "CheckDecagram", "#3B82F6",
                    "Giriş/proses/mamul kalite kapıları, muayene emirleri, uygunsuzluk, CAPA, sertifika ve izlenebilirlik.",
                    Scr("Kalite Kontrol",          "Muayene türlerine göre kalite kontrol kayıtları",   "Quality.QualityInspectionsViewModel"),
                    Scr("Muayene Emirleri",        "Kalite iş emirleri, sonuç ve hata detayları",        "Quality.InspectionOrdersViewModel"),
                    Scr("Üretim Kalite Kontrol",  "Üretim çıktısı (dökme yarımamul) kalite kapısı",   "Quality.ProductionQualityViewModel"),
                    Scr("Paketleme Kalite",        "Paketleme çıktısı şahit numune ve onayı",            "Quality.PackagingQualityViewModel"),
                    Scr("Uygunsuzluklar",          "Uygunsuzluk kayıtları ve disposition kararı",        "Quality.NonConformancesViewModel"),
                    Scr("CAPA",                    "Düzeltici/önleyici faaliyet, kök neden ve doğrulama","Quality.CAPAsViewModel"),
                    Scr("Sertifikalar",            "CoA, CoC, HACCP, ISO, Halal sertifika yönetimi",     "Quality.CertificatesViewModel"),
                    Scr("Geri Çağırma / İzlenebilirlik","Lot/parti çift yönlü izleme ve etkilenen müşteriler","Quality.RecallViewModel")),

                Mod("STOK", "Stok Yönetimi", "PackageVariant", "#4A90E2",
                    "Depo lokasyonları, lotlar, hareketler, transferler, sayım, FEFO/SKT takibi, üretimden mal kabul ve sevk hazırlık.",
                    Scr("Stok Durumu",             "Ürün/lot bazlı stok görüntüleme (Kullanılabilir=Onaylı)", "Warehouse.InventoryLotsViewModel"),
                    Scr("Depolar",                 "Depo tanımlaması ve yönetimi",                          "Warehouse.WarehousesViewModel"),
                    Scr("Depo Lokasyonları",      "Raf, bin, lokasyon yönetimi",                            "Warehouse.WarehouseLocationsViewModel"),
                    Scr("Stok Hareketleri",        "Giriş/çıkış/transfer hareket kaydı",                    "Warehouse.InventoryTransactionsViewModel"),
                    Scr("Transfer",                "Depolar arası stok nakli",                                "Warehouse.StockTransfersViewModel"),
                    Scr("Depo Hazırlık",           "Sevk hazırlığı ve FEFO lot seçimi",                   "Warehouse.DispatchPreparationViewModel"),
                    Scr("Stok Sayımları",          "Dönem sonu sayım ve fark analizi",                     "Warehouse.StockCountsViewModel"),
                    Scr("Lot/SKT Yönetimi",       "Parti ve son kullanma tarihi yönetimi",                "Warehouse.LotManagementViewModel"),
                    Scr("SKT Takip (FEFO)",        "Raf ömrü izleme ve FEFO optimizasyonu",                "Warehouse.ShelfLifeViewModel"),
                    Scr("Barkod İşlemleri",       "Barkod tarama, doğrulama, etiket yazdırma",           "Warehouse.BarcodeOperationsViewModel"),
                    Scr("Üretimden Mal Kabul",    "Üretimden depo teslim alma ve stok oluşturma",       "Warehouse.ProductionReceivingViewModel"),
                    Scr("Üretim Transfer Talepleri", "Üretim malzeme taleplerini hazırla",                "Warehouse.ProductionTransferRequestsViewModel")),

                Mod("SATIS", "Satış", "Cart", "#6B9D84",
                    "Teklif, sipariş, çıkış listesi, irsaliye (FEFO), fatura, iade ve müşteri iskontoları ile tam satış döngüsü.",
                    Scr("Teklifler",           "Müşteri tekliflerini yönet",                "Sales.SalesQuotationsViewModel"),
                    Scr("Siparişler",          "Satış siparişlerini oluştur ve onayla",    "Sales.SalesOrdersViewModel"),
                    Scr("Çıkış Listeleri",    "Depo çıkış hazırlığı",                    "Sales.DispatchListsViewModel"),
                    Scr("İrsaliyeler",         "Sevk irsaliyesi ve FEFO lot seçimi",    "Sales.DeliveryNotesViewModel"),
                    Scr("Satış Faturaları",   "Fatura oluşturma ve ödeme takibi (İade dahil)", "Sales.SalesInvoicesViewModel"),
                    Scr("Müşteri İskontoları","Katmanlı müşteri iskontoları",           "Sales.CustomerDiscountsViewModel")),

                Mod("FINANS", "Finans", "CashMultiple", "#27AE60",
                    "Banka/kasa, müşteri-satıcı cari, tahsilat/tediye makbuzu, çek/senet, virman, gider fişi ve nakit akışı.",
                    Scr("Banka Hesapları",    "Şirket banka hesapları ve bakiyeleri",            "Finance.BankAccountsViewModel"),
                    Scr("Banka Hareketleri",   "EFT, havale ve banka hareketleri",                   "Finance.BankTransactionsViewModel"),
                    Scr("Banka Ekstresi / Mutabakat", "Devir, yürüyen bakiye, GL 102 karşılaştırması ve mutabakat", "Finance.BankStatementViewModel"),
                    Scr("Kasa",                "Nakit giriş-çıkış ve bakiye",                       "Finance.CashRegisterViewModel"),
                    Scr("Kasa Ekstresi",       "Devir, yürüyen bakiye ve GL 100 karşılaştırması",   "Finance.CashStatementViewModel"),
                    Scr("Müşteri Cari",       "Müşteri cari hareketleri ve vade",                 "Finance.CustomerTransactionsViewModel"),
                    Scr("Müşteri Ekstre",     "Müşteri hesap özeti ve bakiye",                    "Finance.CustomerStatementViewModel"),
                    Scr("Satıcı Cari",        "Satıcı cari hareketleri ve vade",                  "Finance.SupplierTransactionsViewModel"),
                    Scr("Satıcı Ekstre",      "Satıcı hesap özeti ve bakiye",                     "Finance.SupplierStatementViewModel"),
                    Scr("Tahsilat/Tediye Makbuzu","Müşteri tahsilatı ve satıcı ödemesi",         "Finance.PaymentReceiptsViewModel"),
                    Scr("Çek/Senet", "Alınan/verilen çek portföyü, takas ve tahsil takibi",    "Finance.ChecksViewModel"),
                    Scr("Hesaplar Arası Virman", "Banka/kasa arası fon transferi",              "Finance.TransfersViewModel"),
                    Scr("Gider Fişi",          "Faturasız gider fişi (kasa/banka + cari + yevmiye birlikte)", "Finance.ExpenseVouchersListViewModel"),
                    Scr("Nakit Akışı",        "Nakit durumu ve öngörü",                             "Finance.CashFlowViewModel")),

                Mod("MUHASEBE", "Muhasebe", "BookOpenVariant", "#9B59B6",
                    "Hesap planı, yevmiye, maliyet merkezleri, defteri kebir, muhasebe fişleri, mizan ve hesap ekstreleri.",
                    Scr("Hesap Planı",        "Muhasebe hesaplarını tanımla ve hiyerarşik kurgula", "Finance.ChartOfAccountsViewModel"),
                    Scr("Yevmiye",            "Muhasebe fişleri ve yevmiye kayıtları",             "Finance.JournalEntriesViewModel"),
                    Scr("Maliyet Merkezleri", "Maliyet merkezi tanım ve hiyerarşisi",              "Finance.CostCentersViewModel"),
                    Scr("Kebir Hesap Kartları","Hesap kartlarının tanımı ve hiyerarşisi — defter dökümü değil", "Accounting.LedgerAccountsViewModel"),
                    Scr("Muhasebe Fişleri",   "Yevmiye hareketleri ve voucher yönetimi",           "Accounting.LedgerTransactionsViewModel"),
                    Scr("Hesap Ekstresi",     "Hesabın tüm yevmiye hareketleri",                   "Accounting.AccountLedgerStatementViewModel"),
                    Scr("Mizan",              "Deneme mizanı ve dönemsel analiz",                  "Accounting.TrialBalanceViewModel"),
                    Scr("Alt Defter Mutabakatı", "Cari/kasa/banka alt defteri ile GL'in tutup tutmadığı; tutmuyorsa farkı üreten belge", "Accounting.SubLedgerReconciliationViewModel"),
                    Scr("Gelir–Maliyet Eşleşmesi", "Sevk edilip faturalanmamış ve faturalanıp maliyeti yazılmamış belgeler", "Accounting.RevenueCostMatchViewModel"),
                    Scr("Yevmiye Bütünlük Denetimi", "Numara boşluğu, tarih–numara tersliği, dengesiz/öksüz fiş ve 11 kural daha", "Accounting.JournalIntegrityViewModel"),
                    Scr("Bekleyen Belgeler",  "Muhasebeleşmemiş görünen belgeler ve her birinin NEDEN beklediği", "Accounting.PendingPostingViewModel")),

                Mod("IK", "İnsan Kaynakları", "AccountGroup", "#1F78D1",
                    "Personel, departman/pozisyon, vardiya planlama, devam, PDKS puantaj, bordro ve izin yönetimi.",
                    Scr("Personel",            "Çalışan bilgileri ve iş geçmişi",                    "HR.EmployeesViewModel"),
                    Scr("Departmanlar",       "Organizasyon ve departman hiyerarşisi",             "HR.DepartmentsViewModel"),
                    Scr("Pozisyonlar",         "İş unvanları ve rol tanımları",                      "HR.PositionsViewModel"),
                    Scr("Vardiya Planlama",   "Vardiya planları ve çalışma saatleri",             "HR.ShiftScheduleViewModel"),
                    Scr("Devam/Devamsızlık",  "Gün bazında devam kaydı ve rapor",                  "HR.AttendanceViewModel"),
                    Scr("Resmî Tatiller",     "Resmî tatil takvimi (valör ve vardiya hesapları)",  "HR.PublicHolidaysViewModel"),
                    Scr("Bordro",              "Aylık bordro ve maaş ödemeleri",                    "HR.PayrollViewModel"),
                    Scr("İzin Yönetimi",      "İzin talep, onay ve bakiye",                        "HR.LeaveManagementViewModel")),

                Mod("LOJ", "Lojistik", "Truck", "#FF9800",
                    "Araç ve şoför yönetimi ile sevkiyat operasyonları desteği.",
                    Scr("Araçlar",      "Plaka, kapasite ve özelliklerle araç kaydı",  "Logistics.VehiclesViewModel"),
                    Scr("Şoförler",     "Şoför ve ehliyet bilgileri",                  "Logistics.DriversViewModel")),

                Mod("BAK", "Bakım", "RobotIndustrial", "#388E3C",
                    "Ekipman envanteri, önleyici/düzeltici bakım planları ve iş emirleri.",
                    Scr("Ekipmanlar",      "Ekipman kaydı ve durum takibi",            "Maintenance.EquipmentViewModel"),
                    Scr("Bakım Planları",  "Periyodik ve koruyucu bakım planları",   "Maintenance.MaintenancePlansViewModel"),
                    Scr("İş Emirleri",    "Bakım iş emri oluştur, ata, takip et",   "Maintenance.WorkOrdersViewModel")),

                Mod("CRM", "CRM", "Bullhorn", "#FF6B35",
                    "Satış öncesi lead, fırsat, kampanya ve aktivite yönetimi.",
                    Scr("Leads",        "Potansiyel müşteriler ve kaynak",          "CRM.LeadsViewModel"),
                    Scr("Fırsatlar",    "Satış fırsatları ve değer tahmini",        "CRM.OpportunitiesViewModel"),
                    Scr("Kampanyalar",  "Pazarlama kampanyaları",                    "CRM.CampaignsViewModel"),
                    Scr("Aktiviteler",  "Satış/pazarlama aktiviteleri",             "CRM.ActivitiesViewModel")),

                Mod("PROJE", "Proje Yönetimi", "FolderAccount", "#2BAFA0",
                    "Proje ve görev yaşam döngüsü; bütçe ve zaman çizelgesi takibi.",
                    Scr("Projeler",  "Proje oluştur, bütçe ve takvim takibi", "Project.ProjectsViewModel"),
                    Scr("Görevler",  "Proje görevlerini tanımla ve izle",     "Project.ProjectTasksViewModel")),

                Mod("ENTEGRASYON", "Entegrasyon & E-Belge", "Connection", "#1AA89A",
                    "E-Fatura/E-İrsaliye gelen-giden akışı, vergi dairesi senkronizasyonu ve harici sistem entegrasyonu.",
                    Scr("Gelen E-Faturalar", "Satıcı e-faturalarını al ve işle",    "Integration.InboxEInvoicesViewModel"),
                    Scr("E-Fatura Yönetimi", "Giden e-faturaları düzenle, imzala, gönder", "Integration.EInvoicesViewModel"),
                    Scr("E-İrsaliye", "E-İrsaliye oluştur ve gönder", "Integration.EDeliveryNotesViewModel"),
                    Scr("Gelen E-İrsaliyeler", "Satıcı e-irsaliyelerini al", "Integration.InboxEDespatchesViewModel"),
                    Scr("Entegratör Ayarları", "E-belge bağlantı ayarları", "Integration.IntegratorSettingsViewModel"),
                    Scr("Dış Sistemler",     "Harici sistem bağlantıları",              "Integration.ExternalSystemsViewModel"),
                    Scr("Sync İşleri",       "Senkronizasyon işleri",                    "Integration.SyncJobsViewModel"),
                    Scr("API Logları",       "API çağrı logları ve hata ayıklama",     "Integration.ApiLogsViewModel")),

                Mod("DOKUMAN", "Doküman Yönetimi", "FileDocumentMultiple", "#5B9BC4",
                    "Kurumsal dokümanların kategorize, şablon, sürüm ve erişim kontrolüyle saklanması.",
                    Scr("Doküman Arşivi", "Doküman yükle, kategorize et, sürüm yönet", "Document.DocumentsViewModel"),
                    Scr("Doküman Kategorileri", "Kategori tanımları ve hiyerarşisi", "Document.DocumentCategoriesViewModel"),
                    Scr("Doküman Şablonları", "Standart doküman şablonları", "Document.DocumentTemplatesViewModel")),

                Mod("RAPORLAR", "Raporlar & İstatistikler", "ChartLine", "#7E57C2",
                    "Stok, satış, üretim, finans raporları ve yönetici özet KPI panosu.",
                    Scr("Stok Raporları", "Envanter durumu ve değer analizi",    "Reports.InventoryReportsViewModel"),
                    Scr("Satış Raporları", "Satış performansı ve trend analizi", "Reports.SalesReportsViewModel"),
                    Scr("Üretim Raporları", "Üretim kapasitesi ve OEE metrikleri", "Reports.ProductionReportsViewModel"),
                    Scr("Finans Raporları", "Mali durum ve nakit akışı",          "Reports.FinanceReportsViewModel"),
                    Scr("Yönetici Özet", "Ana KPI ve yönetim panosu",           "Reports.ExecutiveDashboardViewModel")),

                Mod("ILETISIM", "İletişim & Bildirimler", "BellOutline", "#D9A441",
                    "Kullanıcı bildirimleri, iç mesajlaşma, görev atama ve bildirim şablonları.",
                    Scr("Bildirimlerim", "Gelen bildirimleri görüntüle ve yönet",     "Communication.UserNotificationsViewModel"),
                    Scr("Mesajlar",      "İç mesajlaşma ve konuşmalar",             "Communication.MessagesViewModel"),
                    Scr("Görevlerim",    "Atanmış görevler ve durum güncelleme",    "Communication.UserTasksViewModel"),
                    Scr("Bildirim Yönetimi", "Bildirim şablon ve kanal ayarları (admin)", "Notification.NotificationsViewModel")),
            };
        }

        /// <summary>
        /// Fills the collection one Prc call at a time instead of with an initializer. Within each
        /// call, steps keep the order they are written in. Step codes such as 'F5b' are plain
        /// strings and carry no ordering meaning in code. The module array given to each process
        /// only drives its ModuleTags; step colors depend on each step's own module code.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<GuideProcess> BuildProcesses()
        {
            // Starts empty, and each Add below appends. The first process added, F, stays first,
            // and R, added last, stays last; letters not used by any call simply do not appear.
            var processes = new System.Collections.ObjectModel.ObservableCollection<GuideProcess>();

            // ───────────────────────── SÜREÇ F — Ana Veri Kurulumu ─────────────────────────
            processes.Add(Prc("F",
                "Süreç F — Ana Veri Kurulumu (Önkoşul)",
                "DatabaseCog", "#607D8B",
                "Tüm operasyonel akışların önkoşulu: sistem, ürün, ticari, cari ve üretim altyapısı ana verisinin tanımlanması.",
                new[] { "SISTEM", "URN", "PAK", "TIC", "COG", "BAR", "MUSTERI", "TEDARIKCI", "RECETE", "URETIM_ALTYAPI" },
                Stp("F1",
                    "Firma, Kullanıcı ve Rol Kurulumu",
                    "Sistem Yönetimi → Firmalar/Şubeler tanımla → Kullanıcılar oluştur → Roller ve İzinler ata → kod sıraları kurulur.",
                    "SISTEM", "SysAdmin.UsersViewModel",
                    "Aktif kullanıcı + rol/izin yapılandırması",
                    ""),
                Stp("F2",
                    "Ticari & Muhasebe Ana Verisi",
                    "Ticari Veriler → Para birimleri, Vergiler (KDV), Ödeme vadeleri, TDHP Hesap Planı ve Muhasebe grupları tanımlanır.",
                    "TIC", "MDM.CurrenciesViewModel",
                    "Para birimi, vergi, ödeme vadesi, hesap planı",
                    "Firma yapılandırması"),
                Stp("F3",
                    "Coğrafi & Alerjen Verisi",
                    "Coğrafi Veriler → Ülke/Şehir/İlçe, Teslimat bölgeleri ve AB 14 alerjen listesi tanımlanır.",
                    "COG", "MDM.CountriesViewModel",
                    "Lokasyon ve alerjen ana verisi",
                    ""),
                Stp("F4",
                    "Ürün Ana Verisi (Mamul/Yarımamul/Hammadde)",
                    "Ürünler → Kategori ve Marka seç → ürün kodu, tipi, ağırlık, raf ömrü ile mamul, yarımamul ve hammadde kartları açılır.",
                    "URN", "MDM.ProductsViewModel",
                    "Ürün master kayıtları",
                    "Kategori, marka, vergi, muhasebe grubu"),
                Stp("F5",
                    "Paketleme, Birim, OPP ve Maliyet",
                    "Paketleme & Birimler → koli/palet yapısı, birim dönüşümleri, OPP prosedürleri ve ürün maliyetleri tanımlanır.",
                    "PAK", "MDM.ProductPackagingViewModel",
                    "Paketleme, birim dönüşümü, OPP, maliyet",
                    "Ürün master"),
                Stp("F5b",
                    "Palet Yükleme Planı",
                    "Koli ölçüsü ve palet tipinden Ti (katman başına koli) × Hi (katman) hesaplanır; onaylanınca PLT ambalaj tanımı ile Koli↔Palet ve Adet↔Palet dönüşümleri ana veriye yazılır. Çıktı depo panosuna asılan yükleme talimatı ve el terminali ekranıdır.",
                    "PAK", "MDM.PalletLoadPlannerViewModel",
                    "Palet ambalaj tanımı + Koli↔Palet / Adet↔Palet dönüşümü",
                    "Koli ambalaj tanımı (F5) + palet tipi"),
                Stp("F6",
                    "Barkod & Fiyat Listeleri",
                    "Barkod → GS1 prefiks ve ürün GTIN ata; Ticari → satış/alış fiyat listeleri oluştur.",
                    "BAR", "MDM.ProductBarcodesViewModel",
                    "Ürün barkodu ve fiyat listesi",
                    "Ürün master, GS1 prefiks, para birimi"),
                Stp("F7",
                    "Müşteri & Satıcı Cari Kartları",
                    "Müşteriler → müşteri kartı, şube, kredi limiti, ödeme vadesi; Satıcılar → satıcı kartı ve değerlendirme kriterleri tanımlanır.",
                    "MUSTERI", "Customer.CustomersViewModel",
                    "Müşteri ve satıcı cari kartları",
                    "Para birimi, fiyat listesi, ödeme vadesi, lokasyon"),
                Stp("F8",
                    "Reçete (BOM) Tanımı",
                    "Reçeteler → ürün için hammadde/yarımamul satırları, işlem parametreleri ve beklenen çıktılarla BOM oluşturulur ve versiyonlanır.",
                    "RECETE", "Production.BillOfMaterialsViewModel",
                    "Onaylı reçete (BOM)",
                    "Mamul, yarımamul ve hammadde ürünleri"),
                Stp("F9",
                    "Üretim Altyapısı (İş Merkezi/Rota/Hat/Grup)",
                    "Üretim Altyapısı → iş merkezleri, rotalar, üretim hatları ve varsayılan BOM/hat içeren üretim grupları tanımlanır.",
                    "URETIM_ALTYAPI", "Production.WorkCentersViewModel",
                    "İş merkezi, rota, hat ve grup altyapısı",
                    "Reçete (BOM)")));

            // ───────────────────────── SÜREÇ A — Hammadde Tedarik ─────────────────────────
            processes.Add(Prc("A",
                "Süreç A — Hammadde Tedarik (Talep→Sipariş→Mal Kabul→Stok)",
                "TruckCheck", "#D32F2F",
                "Departman talebinden satıcı siparişine, gelen mal kalite kontrolünden onaylı hammadde stoğuna kadar uçtan uca tedarik.",
                new[] { "SATINALMA", "TEDARIKCI", "KALITE", "STOK" },
                Stp("A1",
                    "Satın Alma Talebi",
                    "Satın Alma → Talepler ekranında departman ihtiyacı (ürün, miktar, öncelik) için talep oluşturulur, gönderilir ve onaylanır.",
                    "SATINALMA", "Purchasing.PurchaseRequisitionsViewModel",
                    "Onaylanmış satın alma talebi",
                    "Ürün master, departman tanımı"),
                Stp("A2",
                    "Satın Alma Siparişi",
                    "Satın Alma → Siparişler ekranında 3 adımlı sihirbazla (satıcı→ürünler→kaydet) PO oluşturulur ve Onaylandı durumuna alınır; satıcıya gönderilir.",
                    "SATINALMA", "Purchasing.PurchaseOrdersViewModel",
                    "Onaylı satın alma siparişi (Confirmed)",
                    "Onaylanmış talep, aktif satıcı, alış fiyat listesi"),
                Stp("A3",
                    "Mal Kabul + Giriş Kalitesi",
                    "Satın Alma → Mal Kabul ekranında sipariş seçilip lot/parti (iç lot no, üretim/SKT) girilir; gelen hammadde lotu QualityStatus=Pending oluşturulur ve muayene emrine bağlanır.",
                    "SATINALMA", "Purchasing.GoodsReceiptsViewModel",
                    "Beklemede mal kabul + giriş muayene emri",
                    "Onaylı satın alma siparişi, fiziksel teslim"),
                Stp("A4",
                    "Gelen Mal Kalite Kararı",
                    "Kalite → Muayene Emirleri ekranında muayene yapılır, şahit numune alınır; Kabul/Red/Karantina kararı verilir (QualityStatus=Approved/Rejected/Quarantine).",
                    "KALITE", "Quality.InspectionOrdersViewModel",
                    "Kalite kararı verilmiş hammadde lotu",
                    "Beklemede mal kabul (Pending lot)"),
                Stp("A5",
                    "Mal Kabulü Tamamla → Stoka Al",
                    "Satın Alma → Mal Kabul ekranında onaylı lotlar için lokasyon atanıp tamamlanır; atomik transaction ile InventoryLot + giriş hareketi oluşur, stok 'Kullanılabilir' olur.",
                    "STOK", "Purchasing.GoodsReceiptsViewModel",
                    "Onaylı hammadde stoğu (InventoryLot, Kullanılabilir)",
                    "QualityStatus=Approved lot"),
                Stp("A6",
                    "Onaylı Hammadde Stoğu",
                    "Stok → Stok Durumu ekranında lot 'Kullanılabilir' kolonunda görünür; üretim ve transfer için hazırdır.",
                    "STOK", "Warehouse.InventoryLotsViewModel",
                    "Üretime hazır hammadde lotu",
                    "Stoka alınmış onaylı lot"),
                Stp("A7",
                    "Alış Faturası (e-Fatura veya manuel)",
                    "Satıcı e-fatura mükellefiyse belge Entegrasyon → Gelen E-Faturalar'dan aktarılır (Süreç I). DEĞİLSE Satın Alma → Faturalar → Yeni ile elle girilir; sistem satıcının mükellefiyetini denetler ve mükellefe elle fatura açılmasını engeller (mükerrer kayıt koruması). Kâğıt/e-arşiv belgenin taranmış nüshası sağ-tık → 'Belge Ekle (Tarama)' ile faturaya bağlanır (PDF/JPG/PNG/TIFF).",
                    "SATINALMA", "Purchasing.PurchaseInvoicesViewModel",
                    "Onaylı alış faturası (+ taranmış belge eki)",
                    "Mal kabul, satıcı cari kartı"),
                Stp("A8",
                    "Sipariş ↔ Fatura Farkı Yönetimi",
                    "Fatura onayında 3-yönlü eşleştirme (sipariş ↔ mal kabul ↔ fatura) çalışır. Fark varsa Satın Alma → Faturalar → sağ-tık 'Fark Yönetimi': FAZLA faturalanmışsa fiyat farkı faturası kesilir veya fatura reddedilip düzeltilmiş belge beklenir; EKSİK ise fark faturası talep edilip sonradan gelen belge ilişkilendirilir. Toleranslar: miktar %2, fiyat %1, tutar 0,50 ₺.",
                    "SATINALMA", "Purchasing.PurchaseInvoicesViewModel",
                    "Eşleşme durumu (Tam/Fark) + fark kararı",
                    "Sipariş bağlı alış faturası")));

            // ───────────────────────── SÜREÇ B — Üretim ─────────────────────────
            processes.Add(Prc("B",
                "Süreç B — Üretim (Yarımamul)",
                "Factory", "#FF6B6B",
                "Planlamadan üretim emrine, reçeteli backflush tüketiminden üretim kalite kapısına kadar yarımamul üretimi.",
                new[] { "PLANLAMA", "URETIM", "RECETE", "STOK", "KALITE", "OEE" },
                Stp("B1",
                    "Üretim Planlama (MRP)",
                    "Üretim Planlama → satış emirlerinden MRP ile üretim gereksinimi hesaplanır ve ProductionPlan oluşturulur.",
                    "PLANLAMA", "Production.ProductionPlanViewModel",
                    "Üretim planı",
                    "Onaylı satış emri (veya manuel ihtiyaç)"),
                Stp("B2",
                    "Üretim Emri Oluştur",
                    "Üretim → Üretim Emirleri ekranında ürün + reçete (BOM) + miktar + grup/iş merkezi seçilerek üretim emri oluşturulur.",
                    "URETIM", "Production.ProductionOrdersViewModel",
                    "Üretim emri (BOM linkajlı)",
                    "Üretim planı, onaylı reçete, üretim altyapısı"),
                Stp("B3",
                    "Emir Satırları + Hammadde Ayrımı",
                    "Üretim → Emir Satırları ekranında BOM satırları ProductionOrderLine'a dönüşür; Stok → gerekli hammadde üretim deposuna FEFO/FIFO ile ayrılır/transfer edilir.",
                    "URETIM", "Production.ProductionOrderLinesViewModel",
                    "Tüketim satırları + rezerve hammadde",
                    "Üretim emri, onaylı hammadde stoğu"),
                Stp("B4",
                    "Serbest Bırak → Başlat → Tamamla (Backflush)",
                    "Üretim → Üretim Emirleri ekranında emir serbest bırakılıp başlatılır; Kaynak hammadde + Hedef ara depo seçilip tamamlanır → reçete FEFO ile düşülür, dökme yarımamul çıktı lotu (QualityStatus=Pending) oluşur.",
                    "URETIM", "Production.ProductionOrdersViewModel",
                    "QC bekleyen yarımamul lotu (InventoryLot)",
                    "Tüketim satırları + rezerve hammadde"),
                Stp("B5",
                    "Üretim Kalite Kapısı",
                    "Kalite → Üretim Kalite Kontrol ekranında bekleyen çıktı için şahit numune alınır; Onayla (veya Şartlı) / Reddet (karantina) → QualityStatus=Approved/Rejected.",
                    "KALITE", "Quality.ProductionQualityViewModel",
                    "Onaylı yarımamul (veya red/karantina)",
                    "QC bekleyen yarımamul lotu"),
                Stp("B6",
                    "OEE Kaydı",
                    "OEE → OEE Kayıtları ekranında gerçek üretim süresi ve verimlilik metrikleri kaydedilir; trend analizine beslenir.",
                    "OEE", "Production.OEERecordsViewModel",
                    "OEE performans kaydı",
                    "Üretim takip verisi"),
                Stp("B7",
                    "Onaylı Yarımamul Stokta",
                    "Stok → Stok Durumu ekranında onaylı dökme yarımamul ara depoda kullanılabilir olur; paketlemeye hazırdır.",
                    "STOK", "Warehouse.InventoryLotsViewModel",
                    "Paketlemeye hazır yarımamul lotu",
                    "Onaylı yarımamul (QualityStatus=Approved)")));

            // ───────────────────────── SÜREÇ C — Paketleme ─────────────────────────
            processes.Add(Prc("C",
                "Süreç C — Paketleme + Depo Kabul + Kalite (Mamul)",
                "PackageVariantClosed", "#4ECDC4",
                "Yarımamulden mamule paketleme, depo teslim (handoff), üretimden mal kabul ve paketleme kalite kapısıyla mamul stoğu oluşturma.",
                new[] { "PAKETLEME", "STOK", "KALITE" },
                Stp("C1",
                    "Paketleme Emri Oluştur",
                    "Paketleme → Paketleme Emirleri ekranında kaynak yarımamul + paketleme reçetesi + hedef mamul varyantları (500g/1kg/2kg) ile emir oluşturulur.",
                    "PAKETLEME", "Production.PackagingOrdersViewModel",
                    "Paketleme emri",
                    "Onaylı yarımamul lotu"),
                Stp("C2",
                    "Varyant Satırları + Tamamla (Backflush)",
                    "Paketleme → Paketleme Emri Satırları ekranında gerçekleşen miktarlar girilir; tamamlamada yarımamul FEFO ile tüketilir ve her çıktı için depo teslim (Handoff, requiresQC=true) oluşur.",
                    "PAKETLEME", "Production.PackagingOrderLinesViewModel",
                    "Tüketilen yarımamul + depo handoff kaydı",
                    "Paketleme emri"),
                Stp("C3",
                    "Üretimden Mal Kabul (Teslim Al)",
                    "Stok → Üretimden Mal Kabul ekranında handoff teslimi alınır; depo, lokasyon, palet/koli/adet ve varyans sebebi girilir (ReadyForHandoff→Received).",
                    "STOK", "Warehouse.ProductionReceivingViewModel",
                    "Teslim alınmış handoff kaydı",
                    "Depo teslim edilen paket (Handoff)"),
                Stp("C4",
                    "Paketleme Kalite Kapısı",
                    "Kalite → Paketleme Kalite ekranında QC bekleyen teslim için şahit numune alınır, saklama kaydı (sıcaklık/süre) oluşturulur ve onaylanır.",
                    "KALITE", "Quality.PackagingQualityViewModel",
                    "Kalite onayı + numune saklama kaydı",
                    "Teslim alınmış handoff (QC gerekli)"),
                Stp("C5",
                    "Mal Kabul → Onayla → Mamul Stok",
                    "Stok → Üretimden Mal Kabul ekranında Onayla ile ConfirmAndCreateInventory çağrılır; atomik transaction ile InventoryBalance + InventoryLot oluşur, mamul Fabrika Deposunda kullanılabilir olur.",
                    "STOK", "Warehouse.ProductionReceivingViewModel",
                    "Mamul stoğu (InventoryLot)",
                    "Paketleme kalite onayı"),
                Stp("C6",
                    "Mamul Satışa Hazır",
                    "Stok → Stok Durumu ekranında mamul lotu 'Kullanılabilir' görünür; satış ve sevkiyat için hazırdır.",
                    "STOK", "Warehouse.InventoryLotsViewModel",
                    "Satışa hazır mamul stoğu",
                    "Mamul stoğu (Approved)")));

            // SÜREÇ D — Satış & Sevkiyat
            processes.Add(Prc("D",
                "Süreç D — Satış & Sevkiyat (Teklif→Sipariş→İrsaliye→Fatura)",
                "TruckDelivery", "#6B9D84",
                "Tekliften siparişe, FEFO lot seçimli sevk hazırlığından irsaliye ve faturaya (e-Fatura) kadar tam satış döngüsü.",
                new[] { "CRM", "SATIS", "MUSTERI", "STOK", "ENTEGRASYON" },
                Stp("D1",
                    "Teklif Oluştur",
                    "Satış → Teklifler ekranında müşteri-şube seçilir, fiyat listesi ve iskonto uygulanarak teklif kaydedilir.",
                    "SATIS", "Sales.SalesQuotationsViewModel",
                    "Onaylı satış teklifi",
                    "Müşteri ve ürün ana verisi"),
                Stp("D2",
                    "Satış Siparişi (Kredi Kontrolü)",
                    "Satış → Siparişler ekranında çok adımlı sihirbazla müşteri-şube + kredi kontrolü, ürün sepeti, KDV/nakliye ile sipariş oluşturulur ve onaylanınca stok rezerve edilir.",
                    "SATIS", "Sales.SalesOrdersViewModel",
                    "Onaylı satış siparişi (stok rezerveli)",
                    "Müşteri kredi limiti, mamul stoğu"),
                Stp("D3",
                    "Çıkış Listesi & Depo Hazırlık (FEFO)",
                    "Satış → Çıkış Listeleri ile sipariş satırlarından liste oluşturulur; Stok → Depo Hazırlık ekranında FefoLotSelectionService en yakın SKT'li lotları otomatik seçer (Planning→Prepared).",
                    "STOK", "Warehouse.DispatchPreparationViewModel",
                    "FEFO lot seçilmiş hazır çıkış listesi",
                    "Onaylı sipariş, yeterli SKT lotu"),
                Stp("D4",
                    "İrsaliye Oluştur (Stok Çıkışı)",
                    "Satış → İrsaliyeler ekranında 3 adımlı sihirbazla kaynak (sipariş/çıkış listesi) + FEFO lot seçimi + sevk adresiyle irsaliye kesilir; InventoryTransaction=Issue ile mamul stoktan düşer.",
                    "SATIS", "Sales.DeliveryNotesViewModel",
                    "İrsaliye + stok çıkış hareketi",
                    "Hazır çıkış listesi, FEFO lot tahsisi"),
                Stp("D5",
                    "Satış Faturası (e-Fatura)",
                    "Satış → Satış Faturaları ekranında irsaliye/siparişten satırlar çekilerek fatura kesilir; e-Fatura entegrasyonuna gönderilmek üzere hazırlanır.",
                    "SATIS", "Sales.SalesInvoicesViewModel",
                    "Satış faturası (ödeme bekliyor)",
                    "İrsaliye veya sipariş")));

            // SÜREÇ E — Tahsilat & Finans
            processes.Add(Prc("E",
                "Süreç E — Tahsilat & Ödeme (Finans/Muhasebe)",
                "CashMultiple", "#27AE60",
                "Satış/satın alma faturalarından cari hareketlere, banka/kasa tahsilat-ödemesine, yevmiye ve mizana kadar finans-muhasebe akışı.",
                new[] { "SATIS", "SATINALMA", "FINANS", "MUHASEBE" },
                Stp("E1",
                    "Faturadan Cari Hareket",
                    "Satış/Satın Alma faturası kaydedilince Finans → Müşteri/Satıcı Cari ekranında otomatik cari hareket oluşur (müşteri alacak / satıcı borç).",
                    "FINANS", "Finance.CustomerTransactionsViewModel",
                    "Müşteri/satıcı cari hareketi",
                    "Onaylı satış veya satın alma faturası"),
                Stp("E2",
                    "Tahsilat / Tediye Makbuzu",
                    "Finans → Tahsilat/Tediye Makbuzu ekranında müşteri tahsilatı veya satıcı ödemesi (Nakit/Banka/Çek) kaydedilir; banka/kasa hareketi oluşur, kalan tutar güncellenir.",
                    "FINANS", "Finance.PaymentReceiptsViewModel",
                    "Tahsilat/tediye makbuzu + banka-kasa hareketi",
                    "Cari hareket (alacak/borç)"),
                Stp("E3",
                    "Çek/Senet & Virman (Opsiyonel)",
                    "Finans → Çek/Senet ekranında alınan/verilen çek portföye alınıp takasa/ödemeye gönderilir; Virman ile banka-kasa arası fon transferi yapılır.",
                    "FINANS", "Finance.ChecksViewModel",
                    "Çek hareketi / hesaplar arası virman",
                    "Cari hareket veya nakit ihtiyacı"),
                Stp("E4",
                    "Yevmiye Girişi (Otomatik)",
                    "Muhasebe → Yevmiye ekranında tahsilat/ödeme/gider için JournalEntry oluşur (ör. Dr Banka 100 / Cr Müşteri 120).",
                    "MUHASEBE", "Finance.JournalEntriesViewModel",
                    "Yevmiye fişi",
                    "Makbuz / banka hareketi"),
                Stp("E5",
                    "Mizan & Hesap Ekstresi",
                    "Muhasebe → Mizan ekranında deneme mizanı görüntülenir; hesap ekstreleriyle cari ve banka bakiyeleri doğrulanır.",
                    "MUHASEBE", "Accounting.TrialBalanceViewModel",
                    "Deneme mizanı + hesap ekstreleri",
                    "Yevmiye fişleri")));

            // SÜREÇ G — Stok Sayım, Transfer & SKT
            processes.Add(Prc("G",
                "Süreç G — Stok Sayım, Transfer & SKT/FEFO",
                "ClipboardList", "#16A085",
                "Dönem sonu sayım ve fark düzeltmesi, depolar arası transfer, üretim transfer talepleri ve SKT/FEFO raf ömrü yönetimi.",
                new[] { "STOK", "MUHASEBE", "URETIM" },
                Stp("G1",
                    "Stok Sayımı & Fark Analizi",
                    "Stok → Stok Sayımları ekranında sayım emri açılıp başlatılır, tarama ile CountedQuantity girilir; SystemQuantity ile fark (Variance) hesaplanır, tamamlanıp onaylanır.",
                    "STOK", "Warehouse.StockCountsViewModel",
                    "Onaylı sayım ve fark hesabı",
                    "Mevcut stok lotları"),
                Stp("G2",
                    "Fark Düzeltme → Muhasebe",
                    "Stok → Stok Sayımları ekranında Düzelt ile fark kadar InventoryTransaction (Adjustment) oluşur; fark muhasebe defterine ayarlama hareketi olarak yansır.",
                    "MUHASEBE", "Accounting.LedgerTransactionsViewModel",
                    "Stok ayarlama hareketi + defter kaydı",
                    "Onaylı sayım farkı"),
                Stp("G3",
                    "Depolar Arası Transfer",
                    "Stok → Transfer ekranında StockTransfer (Kaynak/Hedef depo, lot, miktar) oluşturulur; Gönder→InTransit→Teslim Al ile AvailableQuantity güncellenir.",
                    "STOK", "Warehouse.StockTransfersViewModel",
                    "Tamamlanmış depo transferi",
                    "Yeterli stok lotu"),
                Stp("G4",
                    "Üretim Transfer Talepleri",
                    "Stok → Üretim Transfer Talepleri ekranında üretim çalışanının malzeme talebi (Requested) hazırlanır (Preparing→Prepared) ve üretime teslim alınır (Received).",
                    "STOK", "Warehouse.ProductionTransferRequestsViewModel",
                    "Hazırlanmış üretim malzeme talebi",
                    "Üretim malzeme ihtiyacı"),
                Stp("G5",
                    "SKT Takip & FEFO Uyarıları",
                    "Stok → SKT Takip (FEFO) ekranında RemainingShelfLifeDays hesaplanır; Critical/Warning/Expired uyarıları ve AtRiskValue gösterilir, FEFO sevk önceliği sağlanır.",
                    "STOK", "Warehouse.ShelfLifeViewModel",
                    "SKT durum raporu ve FEFO uyarıları",
                    "SKT değeri içeren lotlar")));

            // ───────────────────────── SÜREÇ H — İadeler ─────────────────────────
            processes.Add(Prc("H",
                "Süreç H — İadeler (Satış & Satın Alma)",
                "Undo", "#C0392B",
                "Müşteri iadesinin iade faturası/stok girişi ile işlenmesi ve uygunsuz satıcı malının kalite reddi ile iade/indirim yönetimi.",
                new[] { "SATIS", "STOK", "FINANS", "KALITE", "SATINALMA" },
                Stp("H1",
                    "Satış İadesi Başlat (elle)",
                    "Satış → Faturalar'da İADE EDİLECEK satış faturası seçilip \"Yeni İade\" tıklanır: müşteri, orijinal belge no/tarih ve SATIR FİYATLARI o faturadan gelir. 🔴 İade o günkü fiyatla kesilir — güncel fiyat listesi UYGULANMAZ; aksi halde 610 ve KDV stornosu yanlış tutarla yazılır. Kayıtta aşım kapısı çalışır: satılandan fazla iade (tolerans %2) onay ister.",
                    "SATIS", "Sales.SalesInvoicesViewModel",
                    "İade faturası (orijinal fiyatlı, aşım denetimli)",
                    "Onaylı satış faturası"),
                Stp("H2",
                    "Gelen İade e-Faturası (müşteri kesiyorsa)",
                    "Müşteri iade faturasını kendi kesip gönderiyorsa belge Entegrasyon → Gelen E-Faturalar'dan aktarılır ('İade Tiplerini Tespit Et' iadeleri işaretler). Aktarımda ürün eşleştirme ve birim dönüşümü KALICI öğrenilir; sonraki iadelerde otomatik gelir. Aşım varsa uyarı modalı çıkar, orijinal fatura bulunamazsa bu da nota ve denetim izine yazılır (müşteri kendi fatura serisini yazdığı için bağ çoğu kez kurulamaz).",
                    "ENTEGRASYON", "Integration.InboxEInvoicesViewModel",
                    "İADE tipli satış faturası + uyarı izi",
                    "Entegratör bağlantısı, müşteri cari kartı"),
                Stp("H3",
                    "İade Kontrolü (Orijinal Fatura ↔ İade)",
                    "Satış → Faturalar → sağ-tık 'İade Kontrolü': iade, orijinal satış faturasıyla satır satır karşılaştırılır — iade/satılan/önceki iadeler/bundan sonra kalan ve birim fiyat sapması. KÜMÜLATİF bakar: aynı faturaya kesilen önceki iadeler de sayılır, iki ayrı %60 iade toplamda %120 olamaz. Salt okunur; hiçbir şeyi engellemez.",
                    "SATIS", "Sales.SalesInvoicesViewModel",
                    "İade uygunluk raporu (aşım / kısmi / uyumlu)",
                    "İade faturası"),
                Stp("H4",
                    "İade Stok Girişi (karantina)",
                    "İade edilen mal DEPO mal kabulü yapılmışsa oradan, yapılmamışsa faturadan KARANTİNA-BEKLER olarak stoğa girer (çift stok yok). Kalite kararıyla serbest bırakılır veya imha edilir.",
                    "STOK", "Warehouse.InventoryTransactionsViewModel",
                    "İade stok girişi (lot, karantina)",
                    "İade faturası veya iade mal kabulü"),
                Stp("H5",
                    "İade Muhasebesi (gelir + maliyet stornosu)",
                    "Fatura kesildiğinde/aktarıldığında ANINDA: 610 Satıştan İadeler (B) + oran bazlı 191-053-00xx İade KDV (B) / 120 Alıcılar (A). Stok maliyeti stornosu ise Süreç P'deki toplu Muhasebeleştirme ile gelir: 152/153 (B) / 620/621 (A) — 'İade Faturası COGS storno' fişi.",
                    "MUHASEBE", "Accounting.PostingViewModel",
                    "Gelir/KDV storno fişi (anında) + COGS storno (toplu)",
                    "İade faturası, maliyetli stok girişi"),
                Stp("H6",
                    "Satıcı Red & İade",
                    "Kalite → Uygunsuzluklar ekranında reddedilen satıcı lotu için NonConformance açılır; disposition=RETURN ile satın almaya iade/indirim için geri bildirilir.",
                    "KALITE", "Quality.NonConformancesViewModel",
                    "Uygunsuzluk + satıcı iade/indirim talebi",
                    "Reddedilmiş mal kabul lotu (QC_REJECTED)")));

            // ───────────────────────── SÜREÇ I — e-Belge & Entegrasyon ─────────────────────────
            processes.Add(Prc("I",
                "Süreç I — e-Belge & Entegrasyon",
                "Connection", "#138D80",
                "Giden e-Fatura/e-İrsaliye imzalama ve vergi dairesi senkronizasyonu ile gelen e-belgelerin alınıp işlenmesi.",
                new[] { "ENTEGRASYON", "SATIS", "SATINALMA" },
                Stp("I1",
                    "Giden E-Fatura/E-İrsaliye",
                    "Entegrasyon → E-Fatura Yönetimi ve E-İrsaliye ekranlarında satış faturası/irsaliyesi UBL'e dönüştürülür, imzalanır ve gönderime hazırlanır.",
                    "ENTEGRASYON", "Integration.EInvoicesViewModel",
                    "İmzalı e-Fatura / e-İrsaliye",
                    "Satış faturası veya irsaliye"),
                Stp("I2",
                    "Vergi Dairesine Senkronizasyon",
                    "Entegrasyon → E-Fatura Yönetimi üzerinden giden belgeler entegratör aracılığıyla vergi dairesine gönderilir ve durum izlenir.",
                    "ENTEGRASYON", "Integration.EInvoicesViewModel",
                    "Vergi dairesinde kayıtlı e-belge",
                    "İmzalı e-Fatura"),
                Stp("I3",
                    "Gelen E-İrsaliye → Mal Kabul (+ otomatik sipariş)",
                    "Entegrasyon → Gelen E-İrsaliyeler: tarih aralığı çekilir, tür (Satın Alma / İade / Kendi-Depo) otomatik sınıflanır, cari VKN ile eşleşir. Aktarımda satırlar açık siparişlere bağlanır; sipariş yoksa/kalanı aşıyorsa kapı çıkar: 'Yeni Sipariş Oluştur' (mal kayıt dışı kalmaz) · 'Siparişsiz Aktar' · 'Vazgeç'. Ürün eşleştirmesi satıcı bazında KALICI öğrenilir.",
                    "ENTEGRASYON", "Integration.InboxEDespatchesViewModel",
                    "Mal kabul (+ gerekiyorsa otomatik sipariş)",
                    "Entegratör bağlantısı, satıcı cari kartı"),
                Stp("I4",
                    "Gelen E-Fatura → Alış Faturası",
                    "Entegrasyon → Gelen E-Faturalar: belge aktarılırken satıcı, kalem tipi (EMTIA/GİDER), borç hesabı (150.001/153.002/…) ve oran bazlı KDV (191-052-00xx) çözülür; yereldeki mal kabul/irsaliye otomatik bağlanır. 🔴 TUTAR KAPISI: satır toplamı UBL başlık toplamıyla uyuşmazsa aktarım DURUR (sessiz para kaybı koruması).",
                    "ENTEGRASYON", "Integration.InboxEInvoicesViewModel",
                    "Alış faturası + muhasebe fişi",
                    "Entegratör bağlantısı"),
                Stp("I5",
                    "Maliyet Tamamlama (irsaliye tutar taşımaz)",
                    "e-İrsaliyede TUTAR YOKTUR. Fiyat kaynağı bulunamazsa (sipariş yok + bu satıcıdan alış geçmişi yok + standart maliyet boş) mal kabul 0 maliyetle girer. Fatura geldiğinde eşleştirme motoru BOŞ olanları doldurur: sipariş satır fiyatı ve stok hareketi maliyeti. Dolu değerler EZİLMEZ. Bu yapılmazsa maliyetsiz giriş COGS motorunca süzülür ve 150'ye hiç yazılmaz.",
                    "SATINALMA", "Purchasing.PurchaseInvoicesViewModel",
                    "Maliyeti tamamlanmış stok girişi + sipariş fiyatı",
                    "Sipariş/mal kabul bağlı alış faturası"),
                Stp("I6",
                    "Gelen İade e-Faturası",
                    "Müşteri iade faturaları da bu kutudan gelir ('İade Tiplerini Tespit Et'). Aktarımda İADE tipli satış faturası + karantina stok girişi + 610/191-053/120 fişi oluşur; aşım veya orijinal-fatura-bağı-yok durumu uyarılır (Süreç H2).",
                    "ENTEGRASYON", "Integration.InboxEInvoicesViewModel",
                    "İADE satış faturası + storno fişi",
                    "Entegratör bağlantısı, müşteri cari kartı")));

            // ───────────────────────── SÜREÇ J — Kalite CAPA ─────────────────────────
            processes.Add(Prc("J",
                "Süreç J — Kalite Uygunsuzluk & CAPA",
                "AlertCircle", "#EF4444",
                "Muayenede tespit edilen uygunsuzluğun kaydından kök neden analizine, düzeltici/önleyici faaliyet ve etkinlik doğrulamasına kadar.",
                new[] { "KALITE" },
                Stp("J1",
                    "Uygunsuzluk Tespiti",
                    "Kalite → Uygunsuzluklar ekranında muayene (Incoming/InProcess/Final/Customer) sırasında NonConformance oluşturulur ve disposition (USE_AS_IS/REWORK/SCRAP/RETURN/CONCESSION) belirlenir.",
                    "KALITE", "Quality.NonConformancesViewModel",
                    "Uygunsuzluk kaydı + disposition",
                    "Muayene sonucu (hata/red)"),
                Stp("J2",
                    "CAPA Açılması & Kök Neden",
                    "Kalite → CAPA ekranında ciddi/tekrarlayan uygunsuzluğa CAPA açılır; problem tanımı, kök neden (5 Why/Fishbone/8D) ve acil/kalıcı düzeltme kaydedilir.",
                    "KALITE", "Quality.CAPAsViewModel",
                    "CAPA kaydı + kök neden analizi",
                    "Uygunsuzluk kaydı"),
                Stp("J3",
                    "Düzeltme & Etkinlik Doğrulaması",
                    "Kalite → CAPA ekranında kalıcı düzeltme tamamlanır (VERIFICATION), etkinlik doğrulanır ve kapatılır (CLOSED).",
                    "KALITE", "Quality.CAPAsViewModel",
                    "Doğrulanmış ve kapatılmış CAPA",
                    "CAPA kaydı")));

            // ───────────────────────── SÜREÇ K — Geri Çağırma ─────────────────────────
            processes.Add(Prc("K",
                "Süreç K — Geri Çağırma & İzlenebilirlik",
                "Magnify", "#EC4899",
                "Hammadde lotu veya mamul parti numarasından çift yönlü izleme ile etkilenen partiler, sevkiyatlar ve müşterilerin bulunması.",
                new[] { "KALITE", "URETIM", "SATIS", "STOK" },
                Stp("K1",
                    "Lot/Parti Numarası Arama",
                    "Kalite → Geri Çağırma / İzlenebilirlik ekranında hammadde lotu veya mamul parti numarası girilir; sistem ConsumedLotNumber/BatchNumber üzerinden arar.",
                    "KALITE", "Quality.RecallViewModel",
                    "İzleme sorgusu",
                    "Lot veya parti numarası"),
                Stp("K2",
                    "İleri İzleme (Lot→Parti→Sevkiyat)",
                    "Sistem ProductionConsumption ile lotu kullanan partileri, ardından SalesInvoiceLines ile sevkiyatları ve müşterileri bulur.",
                    "SATIS", "",
                    "Etkilenen partiler, sevkiyatlar ve müşteriler",
                    "İzleme sorgusu"),
                Stp("K3",
                    "Geri Çağırma Özet Raporu",
                    "Kalite → Geri Çağırma ekranında etkilenen partiler, sevkiyatlar ve kaynak lotlar tablolanır; toplam miktar ve müşteri sayısıyla aksiyon listesi üretilir.",
                    "KALITE", "Quality.RecallViewModel",
                    "Geri çağırma özeti ve aksiyon listesi",
                    "Etkilenen sevkiyatlar ve müşteriler")));

            // ───────────────────────── SÜREÇ L — Satıcı Performans & Sertifika ─────────────────────────
            processes.Add(Prc("L",
                "Süreç L — Satıcı Performans & Sertifika",
                "TrendingUp", "#388E3C",
                "Sipariş/mal kabul/fatura verisinden satıcı performans değerlendirmesi ve ürün sertifikalarının (CoA/ISO/HACCP) yönetimi.",
                new[] { "TEDARIKCI", "SATINALMA", "KALITE" },
                Stp("L1",
                    "Satıcı Performans Verisi",
                    "Satıcılar → Satıcı Performansı ekranında açık siparişler, mal kabul kalite oranı ve fatura ödeme davranışından teslim/kalite/ödeme metrikleri derlenir.",
                    "TEDARIKCI", "Supplier.SupplierPerformanceViewModel",
                    "Satıcı teslim/kalite/ödeme performansı",
                    "Sipariş, mal kabul, fatura ve kalite verileri"),
                Stp("L2",
                    "Satıcı Değerlendirme",
                    "Satıcılar → Satıcı Değerlendirmeleri ekranında PO sayısı, zamanında teslim, kalite puanı, ödeme uyumu puanlanır ve toplam skor hesaplanır.",
                    "TEDARIKCI", "Supplier.SupplierEvaluationsViewModel",
                    "Satıcı değerlendirme kaydı",
                    "Satıcı performans verisi"),
                Stp("L3",
                    "Sertifika Yönetimi (CoA/ISO/HACCP)",
                    "Kalite → Sertifikalar ekranında sertifika (CoA/CoC/HACCP/ISO/Halal) oluşturulur, ürünlere atanır, belge yüklenir ve geçerlilik takip edilir.",
                    "KALITE", "Quality.CertificatesViewModel",
                    "Ürün sertifikası ve geçerlilik takibi",
                    "Satıcı ve ürün ana verisi")));

            // ───────────────────────── SÜREÇ M — CRM ─────────────────────────
            processes.Add(Prc("M",
                "Süreç M — CRM → Satış",
                "Bullhorn", "#FF6B35",
                "Potansiyel müşteriden (lead) fırsata, aktivite planlamasından satış temsilcisine görev atamasına satış öncesi akış.",
                new[] { "CRM", "ILETISIM", "SATIS" },
                Stp("M1",
                    "Lead Kaydı",
                    "CRM → Leads ekranında yeni potansiyel müşteri (kaynak, iletişim) kaydedilir (durum: Yeni).",
                    "CRM", "CRM.LeadsViewModel",
                    "Yeni lead kaydı",
                    ""),
                Stp("M2",
                    "Fırsata Dönüştür",
                    "CRM → Fırsatlar ekranında lead fırsata dönüştürülür; satış değeri ve tahmini kapanış tarihi belirlenir (durum: Açık).",
                    "CRM", "CRM.OpportunitiesViewModel",
                    "Satış fırsatı",
                    "Lead kaydı"),
                Stp("M3",
                    "Aktivite Planla",
                    "CRM → Aktiviteler ekranında müşteri görüşmesi, takip çağrısı veya sunum zamanlanır.",
                    "CRM", "CRM.ActivitiesViewModel",
                    "Planlanan aktivite",
                    "Satış fırsatı"),
                Stp("M4",
                    "Görev Atama → Satış",
                    "İletişim → Görevlerim ekranında satış temsilcisine takip görevi atanır; fırsat kazanılırsa Süreç D (Satış) başlar.",
                    "ILETISIM", "Communication.UserTasksViewModel",
                    "Atanan satış takip görevi",
                    "Planlanan aktivite")));

            // ───────────────────────── SÜREÇ N — İK & PDKS ─────────────────────────
            processes.Add(Prc("N",
                "Süreç N — İK & PDKS",
                "AccountGroup", "#1F78D1",
                "Personel istihdamından organizasyon, vardiya, PDKS puantaj, bordro ve izin yönetimine İK yaşam döngüsü.",
                new[] { "IK", "MUHASEBE" },
                Stp("N1",
                    "Organizasyon & Personel Kaydı",
                    "İK → Departmanlar ve Pozisyonlar tanımlanır; Personel ekranında çalışan kimlik/maaş/SGK ile kaydedilir ve PDKS'ye eklenir.",
                    "IK", "HR.EmployeesViewModel",
                    "Onaylı çalışan kaydı + organizasyon",
                    "Departman ve pozisyon tanımı"),
                Stp("N2",
                    "Vardiya Planlama",
                    "İK → Vardiya Planlama ekranında periyodik vardiyalar oluşturulur ve çalışanlar atanır.",
                    "IK", "HR.ShiftScheduleViewModel",
                    "Vardiya planı ve atamalar",
                    "Çalışan kaydı"),
                Stp("N3",
                    "Devam Takibi",
                    "İK → Devam/Devamsızlık ekranında günlük devam kaydı tutulur; resmî tatiller İK > Resmî Tatiller takviminden okunur.",
                    "IK", "HR.AttendanceViewModel",
                    "Devam kayıtları",
                    "Çalışan kaydı, vardiya planı"),
                Stp("N4",
                    "İzin Yönetimi",
                    "İK → İzin Yönetimi ekranında çalışan izin talebi girilir, yönetici onaylar/reddeder; bakiye otomatik hesaplanır.",
                    "IK", "HR.LeaveManagementViewModel",
                    "Onaylı izin ve bakiye güncelleme",
                    "Çalışan kaydı ve izin türü"),
                Stp("N5",
                    "Bordro Hazırlama",
                    "İK → Bordro ekranında devam/izin/kesinti hesaplanarak bordro dönemi oluşturulur ve muhasebeye yansıtılır.",
                    "IK", "HR.PayrollViewModel",
                    "Bordro dönemi ve ödeme listesi",
                    "Puantaj ve izin kayıtları")));

            // ───────────────────────── SÜREÇ O — Bakım ─────────────────────────
            processes.Add(Prc("O",
                "Süreç O — Bakım",
                "Wrench", "#2E7D32",
                "Ekipman envanterinden bakım planına, iş emri yürütmesine ve bakım maliyetinin muhasebeleştirilmesine bakım yönetimi.",
                new[] { "BAK", "IK" },
                Stp("O1",
                    "Ekipman Envanteri",
                    "Bakım → Ekipmanlar ekranında üretim ekipmanları seri no, lokasyon ve kategoriyle kaydedilir.",
                    "BAK", "Maintenance.EquipmentViewModel",
                    "Ekipman envanteri",
                    ""),
                Stp("O2",
                    "Bakım Planı",
                    "Bakım → Bakım Planları ekranında ekipman için periyodik (önleyici) bakım görevleri ve sorumlu personel tanımlanır.",
                    "BAK", "Maintenance.MaintenancePlansViewModel",
                    "Bakım planları",
                    "Ekipman kaydı, personel"),
                Stp("O3",
                    "İş Emri Oluştur & Yürüt",
                    "Bakım → İş Emirleri ekranında plandan/manuel iş emri açılır, personele atanır, gerçekleştirilir; kullanılan parça ve iş saati kaydedilir.",
                    "BAK", "Maintenance.WorkOrdersViewModel",
                    "Tamamlanmış bakım iş emri + maliyet",
                    "Bakım planı, açık iş emri")));

            // ───────────────────────── SÜREÇ P — Muhasebeleştirme (toplu) ─────────────────────────
            processes.Add(Prc("P",
                "Süreç P — Muhasebeleştirme (Sürekli Envanter + Toplu)",
                "BookOpenVariant", "#9B59B6",
                "Belgelerin TDHP üzerinde çift-taraflı yevmiye fişlerine dönüşümü: sürekli envanter (7/A) ile sevkte otomatik maliyet, periyodik toplu faturada gelir/KDV, tahsilat ve dönem sonu. Toplu 'Muhasebeleştir' (Logo/Mikro tarzı).",
                new[] { "MUHASEBE", "STOK", "SATIS", "FINANS", "SATINALMA" },
                Stp("P1",
                    "Hesap Eşleştirme Kurulumu",
                    "Muhasebe → Hesap eşleştirme: ürün muhasebe grupları, cari/kasa/banka TDHP kodları ve entegrasyon kuralları (IntegrationRule) tanımlanır. 🔴 GRUPLARA KÖK KOD YAZILMAZ — fiş yalnız POSTLANABİLİR (leaf) hesaba yazılır: Hammadde 150.001, Yarı Mamul 151.002, Mamul 152.002, Ticari 153.002, Diğer 157.002; alış iadeleri .005. Kök kod (150/152/153) girilirse motor uyarı verip köke yazar ve mizanda kök/alt karışır.",
                    "MUHASEBE", "MDM.AccountingGroupsViewModel",
                    "Muhasebe kod haritası (account determination)",
                    "TDHP hesap planı"),
                Stp("P2",
                    "Stok Maliyet Yazımı + Perpetual GL (✓)",
                    "Maliyet zinciri: hammadde alış → lot maliyeti; üretim çıktısı = tüketilen hammadde; paketleme mamul = kaynak × net ağırlık (fire = Scrap). Muhasebeleştirmede perpetual GL yansıtma (ürün-bazlı hesap): üretim tüketimi 151 (B) / 150 (A); paketleme 152 (B, packed) + 730 (B, fire) / 151 (A) — böylece 150→151→152 stok hesapları bilanço-doğru kapanır.",
                    "STOK", "Warehouse.InventoryTransactionsViewModel",
                    "Değerli envanter + perpetual GL (150/151/152)",
                    "Muhasebe kod haritası"),
                Stp("P3",
                    "Sevk → COGS (toplu postla yazılır)",
                    "İrsaliye onayında FEFO lot maliyetiyle maliyetli stok ÇIKIŞI oluşur ve belge 'muhasebe bekliyor' işaretlenir. 🔴 COGS FİŞİ O ANDA KESİLMEZ: 620|621 (B) / 152|153 (A) fişini P7'deki toplu 'Muhasebeleştir' üretir. Toplu post çalıştırılmadıkça mizanda GELİR görünür, MALİYET görünmez — kâr olduğundan yüksek okunur. Ay içinde en az bir kez çalıştırın.",
                    "SATIS", "Sales.DeliveryNotesViewModel",
                    "Maliyetli stok çıkışı (fiş P7'de)",
                    "Maliyetli stok hareketi, sevk"),
                Stp("P4",
                    "Periyodik Toplu Fatura → Cari + Gelir + KDV",
                    "Birden çok irsaliyeden tek fatura kesilince müşteri cari borç hareketi (CurrentAccountTransaction, DebitAmount=fatura toplamı, 120 Alıcılar) anında oluşur (✓). Yevmiye 120 (B) / 600 Yurtiçi Satışlar (A) + 391 Hesaplanan KDV (A) fişini toplu 'Muhasebeleştir' (P7) üretir.",
                    "SATIS", "Sales.SalesInvoicesViewModel",
                    "Cari hareket (✓) + gelir/KDV fişi (120/600/391)",
                    "Faturalanacak irsaliyeler"),
                Stp("P5",
                    "Tahsilat / Tediye → Kasa-Banka + Cari (✓)",
                    "Makbuz onayında müşteri cari hareketi (CUSTOMER_PAYMENT) + kasa/banka hareketi oluşur; tahsilat müşterinin açık faturalarına FIFO dağıtılıp kapatılır (PaidAmount/OpenAmount). Yevmiye 100|102 (B) / 120 (A) fişini toplu 'Muhasebeleştir' (P7) üretir.",
                    "FINANS", "Finance.PaymentReceiptsViewModel",
                    "Tahsilat fişi (✓) + cari/fatura kapama (✓)",
                    "Cari alacak (fatura)"),
                Stp("P6",
                    "Alış Faturası → Stok + KDV + Cari (✓)",
                    "Alış faturası onaylanınca satıcı cari borç hareketi (PURCHASE_INVOICE, 320) anında oluşur (✓). Yevmiye 153 Ticari Mallar (B) + 191 İndirilecek KDV (B) / 320 Satıcılar (A) fişini toplu 'Muhasebeleştir' (P7) üretir.",
                    "SATINALMA", "Purchasing.PurchaseInvoicesViewModel",
                    "Satıcı cari (✓) + alış fişi (153/191/320)",
                    "Onaylı alış faturası"),
                Stp("P7",
                    "Toplu 'Muhasebeleştir' (✓)",
                    "Muhasebe → Muhasebeleştir ekranında dönem (yıl/ay) seçilip Önizle/Muhasebeleştir ile bekleyen belgeler entegrasyon fişlerine (LedgerTransaction, Posted) çevrilir: Sevk→620/152, Fatura→120/600/391, Tahsilat→100|102/120. Borç=alacak denge kontrolü; idempotent (tekrar işlemez); LedgerAccount/dönem otomatik oluşturulur. Mizana yansır.",
                    "MUHASEBE", "Accounting.PostingViewModel",
                    "Entegrasyon yevmiye fişleri (dengeli, Posted)",
                    "Muhasebe bekleyen belgeler (sevk/fatura/tahsilat)"),
                Stp("P8",
                    "Dönem Sonu → KDV Mahsubu + Mizan + Kapanış (✓)",
                    "Muhasebeleştir ekranında 'KDV Mahsubu / Dönem Sonu': dönemin 391 (Hesaplanan) ve 191 (İndirilecek) bakiyeleri netleştirilir → 391 (B) / 191 (A) + 360 Ödenecek (A) veya 190 Devreden (B). 'Dönemi de kapat' ile dönem kilitlenir. 🔴 KİLİT ARTIK ELLE FİŞTE DE GEÇERLİ: kapalı döneme fiş kaydedilemez, taslak fiş onaylanamaz ve fiş tarihi seçili dönemin dışına çıkamaz. Mizan ile doğrulanır.",
                    "MUHASEBE", "Accounting.PostingViewModel",
                    "KDV mahsup fişi + kapalı dönem",
                    "Dönem entegrasyon fişleri")));

            // ───────────────────────── SÜREÇ R — Defter Denetimi & Açılış Devri ─────────────────────────
            processes.Add(Prc("R",
                "Süreç R — Defter Denetimi & Açılış Devri",
                "ShieldCheck", "#0E7C7B",
                "Defterin DOĞRU olup olmadığını sınayan dört salt-okunur rapor ve eski programdan gelen açılış bakiyeleri. Denetim raporları hiçbir kaydı değiştirmez; sapmayı gösterir ve satıra çift tıklayınca kaynak belgeyi açar.",
                new[] { "MUHASEBE", "FINANS", "SATIS", "STOK" },
                Stp("R1",
                    "Alt Defter ↔ GL Mutabakatı",
                    "Cari (120/320), kasa (100) ve banka (102/108) alt defterlerinin muhasebe defteriyle karşılaştırması. Dört taraf kartında alt defter toplamı, GL toplamı ve fark yan yana; kart tıklanınca alt liste o tarafa süzülür. Kuruş altı farklar varsayılan GİZLİ — yuvarlama gürültüsü gerçek sapmayı gömmesin diye. 🔴 Bu ekran olmadığı için canlıda satıcı tarafında 160,00 TL ve kasada 2.200,00 TL aylarca görünmedi.",
                    "MUHASEBE", "Accounting.SubLedgerReconciliationViewModel",
                    "Belge bazında sapma listesi",
                    "Muhasebeleştirilmiş belge"),
                Stp("R2",
                    "Gelir–Maliyet Eşleşmesi",
                    "Sevk edilip faturalanmamış (maliyet var, gelir yok) ve faturalanıp maliyeti yazılmamış belgeler. Üst şeritte gelir, sevk maliyeti, defterdeki brüt kâr ve 'gelirsiz maliyet hariç' düzeltilmiş brüt kâr. 🔴 Defterdeki brüt kâr negatif çıkıyorsa ilk buraya bakılır: faturalanmamış sevk maliyeti yazdırır, geliri yazdırmaz. Satıra çift tıklayıp irsaliyeden 'Fatura Oluştur' ile eksik kapatılır.",
                    "MUHASEBE", "Accounting.RevenueCostMatchViewModel",
                    "Faturalanmamış sevk listesi + düzeltilmiş brüt kâr",
                    "Sevk ve satış faturası"),
                Stp("R3",
                    "Yevmiye Bütünlük Denetimi",
                    "On dört kural: numara boşluğu/tekrarı, tarih–numara tersliği (VUK riski), dengesiz ve satırsız fiş, başlık–satır sapması, kök/pasif hesaba yazım, öksüz fiş, taslakta kalmış fiş, açılış fişi eksikliği, dönem dışı tarih, silinmiş olduğu hâlde onaylı kalmış fiş. Kural çipine tıklanınca liste süzülür, satıra çift tıklayınca fiş açılır.",
                    "MUHASEBE", "Accounting.JournalIntegrityViewModel",
                    "Kural bazlı bulgu listesi",
                    "Yevmiye fişi"),
                Stp("R4",
                    "Bekleyen Belgeler — neden bekliyor",
                    "Muhasebeleşmemiş görünen belgeler üç nedene ayrılır: 'toplu post bekliyor' (gerçek iş, P7'den post edilir), 'motor bu tipi okumuyor' (kalıcı bekler, ör. mal kabul) ve 'bayrak yazılmıyor' (yanlış alarm — fiş zaten kesilmiş). 🔴 Bu ayrım olmadan ham liste sizi olmayan bir işe koşturur; yanlış alarmlar varsayılan GİZLİ, sayıları kartlarda görünür.",
                    "MUHASEBE", "Accounting.PendingPostingViewModel",
                    "Nedene göre ayrılmış bekleyen belge kuyruğu",
                    "IsAccounted işaretlenmemiş belge"),
                Stp("R5",
                    "Açılış / Devir Fişi (eski programdan)",
                    "Sistem Yönetimi → Veri Göçü → Açılış/Devir Fişi. Devir tarihi ELLE GİRİLMEZ: eski programdan gelmeyen ilk fişin tarihi bulunup bir gün öncesi kullanılır. Önce ÖNİZLER (kaç hesap, kaç satır, denge, çözülemeyenler). 🔴 Devir fişi HESAP AÇMAZ — planda olmayan kod ana (kontrol) hesaba toplanır. Sonuç hesapları (6/7) 590 Dönem Net Kârı'na kapatılır. Fiş TASLAK yazılır: onaylanana kadar mizana, bilançoya ve gelir tablosuna GİRMEZ.",
                    "MUHASEBE", "SysAdmin.DataMigrationViewModel",
                    "Taslak açılış fişi (duran varlık + özkaynak + geçmiş yıl kârı)",
                    "Eski program veritabanı bağlantısı"),
                Stp("R6",
                    "Devir Fişini Onaylamak",
                    "Muhasebe → Yevmiye listesinde taslak devir fişi görünür; satırları incelenip Fiş Detay ekranından onaylanır. Yanlışsa SİLİNMEZ, İPTAL edilir — defter izi korunur. Onay sonrası Bilanço açılır: duran varlıklar, özkaynaklar ve geçmiş yıl kârları artık doludur. 🔴 Açılış öncesinde bilanço denk gelmez çünkü özkaynak tarafı boştur; bu normaldir.",
                    "MUHASEBE", "Accounting.LedgerTransactionsViewModel",
                    "Onaylı açılış fişi + denk bilanço",
                    "Taslak devir fişi")));

            // Returned with all seventeen processes in place. Their ModuleTags and every step's
            // module name and colors are still unset at this point and are filled by the
            // constructor after it receives this collection.
            return processes;
        }

        /// <summary>
        /// Each Rel takes, in order, the source code, the target code, the connecting item and a
        /// description. Both codes must match BuildModules codes for the relation to get names and
        /// colors. Relations are directional, so a pair may appear in both directions:
        /// SATINALMA→KALITE and KALITE→SATINALMA are separate entries. A module may also point at
        /// itself, as KALITE→KALITE does.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<GuideRelation> BuildRelations()
        {
            // The initializer order is the list order: twenty-nine relations, from URN→TIC first
            // to SISTEM→ILETISIM last, with no sorting applied afterwards.
            return new System.Collections.ObjectModel.ObservableCollection<GuideRelation>
            {
                Rel("URN", "TIC",      "Ürün → Para birimi, Vergi, Muhasebe grubu, Fiyat listesi", "Ürün ana verisi ticari/muhasebe sınıflandırmasıyla fiyatlandırılır ve muhasebeye bağlanır."),
                Rel("URN", "RECETE",   "Ürün (mamul/yarımamul/hammadde) → BOM satırları",          "Reçeteler ürün master kayıtları üzerine kurulur; üretim emirlerinin temelidir."),
                Rel("RECETE", "URETIM",        "Onaylı reçete (BOM) → Üretim emri tüketim satırları", "Üretim emirleri gerekli malzeme ve parametreleri reçeteden alır; backflush bu satırlardan yapılır."),
                Rel("PLANLAMA", "URETIM",      "ProductionPlan → ProductionOrder",                       "MRP planı satış emirlerinden otomatik üretim emirleri türetir."),
                Rel("SATINALMA", "KALITE",     "Teslim edilen hammadde lotu (Pending) → Muayene emri", "Mal kabul edilen hammadde giriş kalite kontrolüne yönlendirilir."),
                Rel("KALITE", "STOK",          "Onaylı lot (Approved) → InventoryLot",                  "Kalite kapısından geçen hammadde/mamul lotları kullanılabilir stoğa alınır."),
                Rel("SATINALMA", "STOK",       "Tamamlanan mal kabul → Stok giriş hareketi (InventoryLot)", "Mal kabul tamamlama atomik transaction ile envanteri günceller."),
                Rel("URETIM", "KALITE",        "QC bekleyen yarımamul lotu (SourceType=Production)",   "Üretim çıktısı (dökme yarımamul) üretim kalite kapısına sunulur."),
                Rel("URETIM", "PAKETLEME",     "Onaylı yarımamul lotu → Paketleme emri kaynağı",       "Onaylı yarımamul paketleme emirlerinde tüketilir."),
                Rel("PAKETLEME", "STOK",       "Paketleme handoff (requiresQC) → Üretimden Mal Kabul", "Paketlenen mamul depo teslimi (handoff) ile depoya aktarılır."),
                Rel("PAKETLEME", "KALITE",      "Depo teslim edilen paket → Paketleme kalite kapısı",   "Mamul depo alımı öncesi şahit numune ile kalite onayı alınır."),
                Rel("STOK", "SATIS",            "Mamul stoğu → FEFO lot seçimi → İrsaliye çıkışı",       "Satış talebine karşı en yakın SKT'li lotlar FEFO ile seçilip sevk edilir."),
                Rel("SATIS", "MUSTERI",         "Müşteri, şube, kredi limiti ve teslimat adresi",        "Satış siparişi müşteri kredi limiti ve şube/adres bilgisini çeker."),
                Rel("SATIS", "FINANS",          "Satış faturası → Müşteri cari hareketi (alacak)",      "Satış faturasından otomatik cari alacak hareketi oluşur ve tahsilat takip edilir."),
                Rel("SATINALMA", "FINANS",      "Satın alma faturası → Satıcı cari hareketi (borç)",    "Satın alma faturasından satıcı cari borç oluşur ve ödeme yapılır."),
                Rel("FINANS", "MUHASEBE",       "Tahsilat/ödeme/banka hareketi → Yevmiye fişi",         "Finans işlemleri otomatik yevmiye fişine dönüşür; mizan ve kebire yansır."),
                Rel("SATIS", "MUHASEBE",        "Sevk (620/152 COGS) + Fatura (120/600/391) → Entegrasyon fişi", "Sürekli envanterde sevk maliyeti ve toplu fatura geliri/KDV'si toplu 'Muhasebeleştir' ile yevmiye fişine dönüşür."),
                Rel("STOK", "MUHASEBE",         "Sayım farkı → Ayarlama hareketi → Defter kaydı",       "Stok sayım farkları ayarlama hareketi olarak muhasebe defterine yansır."),
                Rel("STOK", "URETIM",           "Üretim transfer talebi / hammadde ayrımı",             "Üretim malzeme talepleri depo tarafından hazırlanıp üretime teslim edilir."),
                Rel("SATIS", "ENTEGRASYON",     "Satış faturası/irsaliyesi → e-Fatura/e-İrsaliye (UBL)", "Satış belgeleri imzalanıp vergi dairesine senkronize edilir."),
                Rel("KALITE", "SATINALMA",      "Muayene sonucu (Pass/Fail/Quarantine) → satıcı geri bildirimi", "Red kararı satıcı performansına ve iade/indirim işlemine yansır."),
                Rel("KALITE", "KALITE",         "Uygunsuzluk (NonConformance) → CAPA",                 "Ciddi uygunsuzluklar CAPA akışına bağlanır; kök neden ve düzeltme yürütülür."),
                Rel("SATIS", "KALITE",          "Mamul parti ve sevkiyat verisi → Geri çağırma izleme", "Geri çağırmada satış sevkiyatlarından etkilenen müşteriler bulunur."),
                Rel("URETIM", "OEE",            "TrackingRun → OEERecord",                            "Üretim takip verisinden OEE performans metrikleri hesaplanır."),
                Rel("CRM", "SATIS",             "Kazanılan fırsat → Satış siparişi",                 "CRM fırsatları satış döngüsünü (teklif/sipariş) tetikler."),
                Rel("CRM", "ILETISIM",          "Aktivite → Görev atama",                            "CRM aktiviteleri satış temsilcisine görev olarak iletilir."),
                Rel("IK", "MUHASEBE",           "Bordro dönemi → Muhasebe kaydı",                    "Bordro hesabı muhasebeye gider/tahakkuk olarak yansır."),
                Rel("IK", "BAK",                "Personel (EmployeeId) → Bakım iş emri atama",       "Bakım iş emirleri ve planları sorumlu personele atanır."),
                Rel("SISTEM", "ILETISIM",       "Kullanıcı/rol/izin → Görev ataması ve bildirim",    "Sistemde tanımlı kullanıcı ve roller görev ve bildirim hedeflemesinde kullanılır."),
            };
        }
    }
}
