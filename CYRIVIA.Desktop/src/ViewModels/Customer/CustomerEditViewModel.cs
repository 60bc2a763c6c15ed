/*
 * Backs a screen for adding or editing one customer business partner, reporting problems through
 * SetError or TaxQueryMessage. InitializeAsync and InitializeForDuplicateAsync load the lookup
 * lists, fill EditingEntity and the shared address form, and then take a snapshot of selected
 * fields; HasUnsavedChanges compares against that snapshot to guard Cancel and navigation.
 * Choosing a city on a new record generates the partner code, and PaymentDueDaysInput and
 * SelectedPaymentTerm keep the due-day number and the dropdown in step. A tax-plate file or a
 * taxpayer query can fill identity and e-invoice fields. SaveAsync either inserts the partner with
 * its address, document and ledger account tree in one transaction, or copies the form onto the
 * stored row, then clears other default flags for the same tax number and goes back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Windows;
using BusinessPartnerEntity = CYRIVIA.Domain.Entities.MDM.BusinessPartner;
using CurrencyEntity = CYRIVIA.Domain.Entities.MDM.Currency;
using PaymentTermEntity = CYRIVIA.Domain.Entities.MDM.PaymentTerm;
using PriceListEntity = CYRIVIA.Domain.Entities.MDM.PriceList;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    /// <summary>
    /// Müşteri kartı ekleme / düzenleme ekranı
    /// </summary>
    public partial class CustomerEditViewModel : PageViewModel, CYRIVIA.Desktop.ViewModels.INavigationGuard
    {
        /// <summary>
        /// Every operation opens its own short-lived context from this factory and disposes it when
        /// the method ends. Reads use AsNoTracking, so EditingEntity is never tracked between
        /// operations.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Receives the city code padded to two digits and returns the full partner code written
        /// into EditingEntity.PartnerCode.
        /// </summary>
        private readonly ICustomerCodeGenerator _codeGenerator;
        /// <summary>
        /// Optional dependency that defaults to null. When it is null, QueryTaxNumberAsync only
        /// shows a message and FillFromTaxPlateAsync skips its automatic taxpayer query.
        /// </summary>
        private readonly CYRIVIA.Infrastructure.Services.Gartevia.IGarteviaClient? _garteviaClient;
        /// <summary>
        /// Used only on the insert path, inside the same context and transaction as the new partner
        /// row.
        /// </summary>
        private readonly CYRIVIA.Desktop.Services.ICustomerDocumentService _documentService;
        /// <summary>
        /// Supplies the current user's username for document staging; a null user passes a null
        /// username.
        /// </summary>
        private readonly CYRIVIA.Desktop.Services.IAuthService _authService;
        /// <summary>
        /// Its ExtractAndParse call runs on the thread pool through Task.Run so file parsing does
        /// not block the UI thread.
        /// </summary>
        private readonly CYRIVIA.Desktop.Services.ITaxPlateExtractionService _taxPlateExtractor;
        /// <summary>
        /// GoBack is called on this instance after a successful save or a confirmed cancel.
        /// </summary>
        private readonly MainViewModel _mainViewModel;

        /// <summary>
        /// Permission code this page declares through the base class property.
        /// </summary>
        public override string RequiredPermissionCode => "CUST.CUSTOMERS.VIEW";

        public CustomerEditViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IServiceProvider serviceProvider,
            ICustomerCodeGenerator codeGenerator,
            CYRIVIA.Desktop.ViewModels.Shared.AddressFormViewModel addressForm,
            CYRIVIA.Desktop.Services.ICustomerDocumentService documentService,
            CYRIVIA.Desktop.Services.IAuthService authService,
            CYRIVIA.Desktop.Services.ITaxPlateExtractionService taxPlateExtractor,
            CYRIVIA.Infrastructure.Services.Gartevia.IGarteviaClient? garteviaClient = null)
            : base("Müşteri Düzenle", "Müşteri bilgilerini doldurunuz", "AccountEdit")
        {
            _contextFactory = contextFactory;
            _serviceProvider = serviceProvider;
            _codeGenerator = codeGenerator;
            _addressForm = addressForm;
            _documentService = documentService;
            _authService = authService;
            _taxPlateExtractor = taxPlateExtractor;
            _garteviaClient = garteviaClient;

            // Resolved from the provider rather than injected as a parameter; construction throws
            // InvalidOperationException when MainViewModel is not registered.
            _mainViewModel = serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel
                ?? throw new InvalidOperationException("MainViewModel bulunamadı.");

            // AddressForm'daki şehir değişimini dinle → otomatik kod üret
            _addressForm.PropertyChanged += OnAddressFormPropertyChanged;
        }

        /// <summary>
        /// This is the second trigger for code generation, next to OnSelectedCityChanged: here the
        /// city chosen inside the shared address form counts, but only on a new record, so an
        /// edited partner keeps its stored code.
        /// </summary>
        private void OnAddressFormPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AddressForm.SelectedCity) && AddressForm.SelectedCity != null && IsNewRecord)
            {
                // Not awaited. GenerateCustomerCodeAsync catches its own exceptions, and if the
                // city changes quickly, several calls may overlap and the one that finishes last
                // sets the code.
                _ = GenerateCustomerCodeAsync(AddressForm.SelectedCity);
            }
        }

        /// <summary>
        /// Recomputed on every read and never raised as changed, so bindings see a new value only
        /// when they read it again.
        /// </summary>
        public bool HasUnsavedWork => HasUnsavedChanges();

        /// <summary>
        /// Value is the string stored in CustomerType and DisplayName is the label; the list has
        /// three fixed entries.
        /// </summary>
        public List<CustomerTypeItem> CustomerTypes { get; } = new()
        {
            new CustomerTypeItem("PERAKENDE", "Perakende"),
            new CustomerTypeItem("TOPTAN", "Toptan"),
            new CustomerTypeItem("Distribütör", "Distribütör")
        };

        /// <summary>
        /// Each entry pairs an EInvoiceScenario value with its Turkish label for a selection list.
        /// </summary>
        public List<EInvoiceScenarioItem> EInvoiceScenarios { get; } = new()
        {
            new EInvoiceScenarioItem(EInvoiceScenario.Commercial, "Ticari Fatura"),
            new EInvoiceScenarioItem(EInvoiceScenario.Basic, "Temel Fatura"),
            new EInvoiceScenarioItem(EInvoiceScenario.Export, "İhracat Faturası"),
            new EInvoiceScenarioItem(EInvoiceScenario.EArchive, "E-Arşiv Fatura")
        };

        /// <summary>
        /// Müşteri yükle
        /// </summary>
        public async Task InitializeAsync(int id)
        {
            // Clears the messages left from a previous use of this view model before loading
            // anything.
            ClearError();
            SuccessMessage = null;

            // Lookup'ları yükle
            await LoadLookupsAsync();
            // Both lookups load before EditingEntity is built, because the new-record default
            // currency reads Currencies and SyncPaymentTermSelection searches PaymentTerms.
            await LoadCitiesAsync();

            // An id of 0 means a new record; any other value is looked up as an existing partner.
            if (id == 0)
            {
                // Yeni kayıt
                IsNewRecord = true;
                // The default currency is the active currency flagged IsDefault, otherwise the
                // first active one by code, otherwise 0 when no active currency exists.
                EditingEntity = new BusinessPartnerEntity
                {
                    PartnerCode = string.Empty,
                    PartnerType = BusinessPartnerType.Customer,
                    CompanyName = string.Empty,
                    CustomerType = "RETAIL",
                    CurrencyId = (Currencies.FirstOrDefault(c => c.IsDefault) ?? Currencies.FirstOrDefault())?.Id ?? 0,
                    IsActive = true
                };
                // Setting SelectedCity to null does not trigger code generation, because
                // OnSelectedCityChanged ignores null.
                SelectedCity = null;
                NewAddressLine = string.Empty;
                // A null selection makes OnSelectedPaymentTermChanged return early, so
                // PaymentDueDays stays null on the new entity.
                SelectedPaymentTerm = null;

                PageTitle = "Yeni Müşteri";
                FormHeaderTitle = "Yeni Müşteri";

                // All three flags are true for a brand-new record, so VKN, identity and geometry
                // values from an earlier form use do not carry over.
                await AddressForm.ResetForNewAsync(clearVkn: true, clearIdentity: true, clearGeometry: true);
                SelectedTaxPlateSourcePath = null;
                SelectedTaxPlateFileName = null;
            }
            else
            {
                // Düzenleme
                IsNewRecord = false;
                // With using var, the context stays open through the address query and is disposed
                // only when this method returns.
                using var context = await _contextFactory.CreateDbContextAsync();
                // Read without tracking; SaveAsync later fetches a tracked copy by Id and copies
                // the edited values onto it.
                var partner = await context.BusinessPartners
                    .AsNoTracking()
                    .FirstOrDefaultAsync(b => b.Id == id);
                // Returns before CaptureSnapshot, so change detection keeps whatever snapshot
                // existed before, or reports no changes while the snapshot is still empty.
                if (partner == null)
                {
                    SetError("Müşteri bulunamadı!");
                    return;
                }

                // Editing a copy keeps the loaded row unchanged; SaveAsync transfers the fields
                // explicitly.
                EditingEntity = CloneForEdit(partner);
                // Kayıtlı merkez adresi forma yüklenir; adresi olmayan müşteride form illerle boş
                // açılır ve kayıtta yeni MERKEZ adresi eklenir.
                var merkez = await context.Addresses.AsNoTracking()
                    .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == id && !a.IsDeleted)
                    .OrderByDescending(a => a.AddressType == "MERKEZ").FirstOrDefaultAsync();
                // Sorting on the bool descending puts a MERKEZ address first. A partner with only
                // other address types therefore loads one of those instead.
                if (merkez != null) await AddressForm.LoadFromAsync(merkez);
                else await AddressForm.ResetForNewAsync(clearVkn: false, clearIdentity: false, clearGeometry: true);
                // Runs after LoadLookupsAsync; a stored value such as 45 with no matching term
                // adds a temporary "Diğer (45 gün)" entry.
                SyncPaymentTermSelection(partner.PaymentDueDays);
                // Must follow EditingEntity assignment, since the account filter reads its Id and
                // AccountId.
                await LoadAvailableAccountsAsync();

                // For example, code 120.06.0001 and company X give the title "120.06.0001 — X";
                // without a code only the company name is shown.
                PageTitle = string.IsNullOrWhiteSpace(partner.PartnerCode)
                    ? partner.CompanyName
                    : $"{partner.PartnerCode} — {partner.CompanyName}";
                // The form header always shows the company name, whether or not a code exists.
                FormHeaderTitle = $"Müşteri Düzenle — {partner.CompanyName}";
            }

            // Capture snapshot for change detection
            CaptureSnapshot();
        }

        /// <summary>
        /// Builds a new record from a subset of the source's fields. Tax number, address, price
        /// list, zone, account and the e-despatch flag are not copied, and PartnerCode starts empty
        /// until a city is chosen.
        /// </summary>
        public async Task InitializeForDuplicateAsync(BusinessPartnerEntity source)
        {
            ClearError();
            SuccessMessage = null;

            await LoadLookupsAsync();
            await LoadCitiesAsync();

            // Copy — reset Id
            IsNewRecord = true;
            EditingEntity = new BusinessPartnerEntity
            {
                PartnerCode = string.Empty,
                PartnerType = BusinessPartnerType.Customer,
                CompanyName = source.CompanyName + " (Kopya)",
                CustomerType = source.CustomerType,
                TaxOffice = source.TaxOffice,
                CurrencyId = source.CurrencyId,
                CreditLimit = source.CreditLimit,
                PaymentDueDays = source.PaymentDueDays,
                IsEInvoiceUser = source.IsEInvoiceUser,
                Phone = source.Phone,
                Email = source.Email,
                IsActive = true
            };
            // Must run after EditingEntity is replaced, because selecting a term writes
            // PaymentDueDays back into the new entity.
            SyncPaymentTermSelection(source.PaymentDueDays);
            // Clearing the city leaves PartnerCode empty, so SaveAsync rejects the copy until a
            // city generates a code.
            SelectedCity = null;
            NewAddressLine = string.Empty;

            PageTitle = "Yeni Müşteri (Kopya)";
            FormHeaderTitle = "Yeni Müşteri (Kopya)";

            // Clears VKN and identity as well, matching the fact that the tax number is not
            // copied.
            await AddressForm.ResetForNewAsync(clearVkn: true, clearIdentity: true, clearGeometry: true);
            // Any tax plate chosen earlier is dropped, so the copy needs its own or a confirmation
            // at save.
            SelectedTaxPlateSourcePath = null;
            SelectedTaxPlateFileName = null;

            // Capture snapshot for change detection
            CaptureSnapshot();
        }

        /// <summary>
        /// Düzenleme için kaydın kimliğini koruyarak kopyasını oluşturur.
        /// </summary>
        private static BusinessPartnerEntity CloneForEdit(BusinessPartnerEntity s) => new()
        {
            Id = s.Id,
            PartnerCode = s.PartnerCode,
            PartnerType = s.PartnerType,
            CompanyName = s.CompanyName,
            TaxOffice = s.TaxOffice,
            TaxNumber = s.TaxNumber,
            MersisNo = s.MersisNo,
            TradeRegistryNo = s.TradeRegistryNo,
            IsVknDefault = s.IsVknDefault,
            IsRealPerson = s.IsRealPerson,
            FirstName = s.FirstName,
            LastName = s.LastName,
            CustomerType = s.CustomerType,
            ParentCustomerId = s.ParentCustomerId,
            Phone = s.Phone,
            MobilePhone = s.MobilePhone,
            Fax = s.Fax,
            Email = s.Email,
            WebsiteUrl = s.WebsiteUrl,
            RegionCode = s.RegionCode,
            SpecialCode = s.SpecialCode,
            DeliveryNotes = s.DeliveryNotes,
            CurrencyId = s.CurrencyId,
            CreditLimit = s.CreditLimit,
            CreditRating = s.CreditRating,
            PaymentDueDays = s.PaymentDueDays,
            PriceListId = s.PriceListId,
            IsEInvoiceUser = s.IsEInvoiceUser,
            IsEDespatchUser = s.IsEDespatchUser,
            DefaultEInvoiceScenario = s.DefaultEInvoiceScenario,
            EInvoiceAlias = s.EInvoiceAlias,
            DeliveryZoneId = s.DeliveryZoneId,
            RouteOrder = s.RouteOrder,
            AccountId = s.AccountId,
            IsActive = s.IsActive
        };

        /// <summary>
        /// Runs four read-only queries one after another on one context, each replacing a bound
        /// collection with a new instance. Because PaymentTerms is replaced, a custom "Diğer" entry
        /// from earlier is no longer in the list, and removing it later does nothing.
        /// </summary>
        private async Task LoadLookupsAsync()
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // Para birimleri
            var currencies = await context.Currencies
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .ToListAsync();
            // Only active currencies, ordered by currency code, are offered.
            Currencies = new ObservableCollection<CurrencyEntity>(currencies);

            // Fiyat listeleri
            var priceLists = await context.PriceLists
                .AsNoTracking()
                .Where(pl => pl.IsActive && pl.ListType == PriceListType.Satis)
                .OrderBy(pl => pl.Name)
                .ToListAsync();
            // Only active price lists of the sales type are offered.
            PriceLists = new ObservableCollection<PriceListEntity>(priceLists);

            // Ödeme vadeleri
            var paymentTerms = await context.PaymentTerms
                .AsNoTracking()
                .Where(pt => pt.IsActive)
                .OrderBy(pt => pt.DueDays)
                .ToListAsync();
            // Ordered by DueDays so the dropdown runs from the shortest term upward.
            PaymentTerms = new ObservableCollection<PaymentTermEntity>(paymentTerms);

            // Rota bölgeleri
            var deliveryZones = await context.DeliveryZones
                .AsNoTracking()
                .Where(z => z.IsActive && !z.IsDeleted)
                .OrderBy(z => z.SortOrder)
                .ThenBy(z => z.ZoneName)
                .ToListAsync();
            // Active, non-deleted zones ordered by SortOrder, with ties broken by name.
            DeliveryZones = new ObservableCollection<DeliveryZone>(deliveryZones);
        }

        /// <summary>
        /// Loads the active cities of the country with code TR. If that country is missing, Cities
        /// keeps its previous contents, and any database error is shown through SetError instead of
        /// being thrown.
        /// </summary>
        private async Task LoadCitiesAsync()
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();
                // The country lookup by code decides which cities appear; no other country is
                // loaded here.
                var turkey = await context.Countries.AsNoTracking().FirstOrDefaultAsync(c => c.CountryCode == "TR");
                if (turkey != null)
                {
                    var cities = await context.Cities
                        .AsNoTracking()
                        .Where(c => c.CountryId == turkey.Id && c.IsActive)
                        .OrderBy(c => c.CityCode)
                        .ThenBy(c => c.CityName)
                        .ToListAsync();
                    // Cities are ordered by CityCode, then by name.
                    Cities = new ObservableCollection<City>(cities);
                }
            }
            catch (Exception ex)
            {
                // The error is reported, but InitializeAsync goes on and builds the record anyway.
                SetError($"Şehirler yüklenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Derives the partner code from the city and writes it into the current EditingEntity,
        /// showing progress through IsGeneratingCode.
        /// </summary>
        private async Task GenerateCustomerCodeAsync(City city)
        {
            try
            {
                IsGeneratingCode = true;
                // A city code of 6 becomes "06", "34" stays "34", and a city with no code uses
                // "01".
                var cityCode = city.CityCode?.PadLeft(2, '0') ?? "01";
                var code = await _codeGenerator.GenerateCodeAsync(cityCode);
                // Mutating a property of the entity raises no notification by itself, so the next
                // line raises one for EditingEntity to refresh the bound fields.
                EditingEntity!.PartnerCode = code;
                OnPropertyChanged(nameof(EditingEntity));
            }
            catch (Exception ex)
            {
                SetError($"Kod üretilirken hata: {ex.Message}");
            }
            finally
            {
                // Reset in finally so the busy indicator clears on both success and failure.
                IsGeneratingCode = false;
            }
        }

        /// <summary>
        /// Numeric due-day input bound to the form. It reads and writes
        /// EditingEntity.PaymentDueDays and keeps the term dropdown matched to the typed value.
        /// </summary>
        public int? PaymentDueDaysInput
        {
            get => EditingEntity!.PaymentDueDays;
            set
            {
                // Ignoring unchanged values avoids a needless resync, which would remove and
                // re-add the custom entry.
                if (EditingEntity!.PaymentDueDays == value) return;
                EditingEntity.PaymentDueDays = value;
                OnPropertyChanged(nameof(PaymentDueDaysInput));
                // For example, typing 60 selects an existing 60-day term, while typing 45 with no
                // such term creates and selects "Diğer (45 gün)".
                SyncPaymentTermSelection(value);
            }
        }

        /// <summary>
        /// Matches a due-day count to a PaymentTerms entry, adding a temporary entry when none has
        /// that DueDays. There is never more than one such custom entry in the list.
        /// </summary>
        private void SyncPaymentTermSelection(int? paymentDueDays)
        {
            // The previous custom entry is removed first, so at most one custom entry exists at a
            // time.
            if (_customPaymentTerm != null)
            {
                PaymentTerms.Remove(_customPaymentTerm);
                _customPaymentTerm = null;
            }

            // A null count clears the selection; OnSelectedPaymentTermChanged then leaves
            // PaymentDueDays null.
            if (paymentDueDays == null)
            {
                SelectedPaymentTerm = null;
                return;
            }

            // The first term with an equal DueDays wins, so with two 30-day terms the earlier one
            // by DueDays order is chosen.
            var match = PaymentTerms.FirstOrDefault(pt => pt.DueDays == paymentDueDays.Value);
            if (match != null)
            {
                SelectedPaymentTerm = match;
                return;
            }

            // Display-only entry with code CUSTOM. It is added to the bound list only and is not
            // written to the database.
            _customPaymentTerm = new PaymentTermEntity
            {
                TermCode = "CUSTOM",
                TermName = $"Diğer ({paymentDueDays.Value} gün)",
                DueDays = paymentDueDays.Value,
                IsActive = true
            };
            PaymentTerms.Add(_customPaymentTerm);
            // Selecting it triggers OnSelectedPaymentTermChanged, which writes the same day count
            // back and keeps this entry because it is the selected value.
            SelectedPaymentTerm = _customPaymentTerm;
        }

        /// <summary>
        /// Generated hook that runs when EditingEntity is replaced, so the numeric input rebinds to
        /// the new entity's value.
        /// </summary>
        partial void OnEditingEntityChanged(BusinessPartnerEntity? value)
        {
            OnPropertyChanged(nameof(PaymentDueDaysInput));
        }

        /// <summary>
        /// Copies the chosen term's DueDays into the entity and refreshes the entity and numeric
        /// bindings.
        /// </summary>
        partial void OnSelectedPaymentTermChanged(PaymentTermEntity? value)
        {
            // Clearing the selection keeps the current day count unchanged.
            if (value == null) return;
            EditingEntity!.PaymentDueDays = value.DueDays;
            OnPropertyChanged(nameof(EditingEntity));
            OnPropertyChanged(nameof(PaymentDueDaysInput));
            // Picking a real term removes the custom entry. For example, choosing 60 days after
            // "Diğer (45 gün)" removes the 45-day entry.
            if (_customPaymentTerm != null && value != _customPaymentTerm)
            {
                PaymentTerms.Remove(_customPaymentTerm);
                _customPaymentTerm = null;
            }
        }

        /// <summary>
        /// Generated hook on this view model's own city selection, separate from the address form's
        /// city; it also regenerates the code only for new records.
        /// </summary>
        partial void OnSelectedCityChanged(City? value)
        {
            if (value != null && IsNewRecord)
            {
                _ = GenerateCustomerCodeAsync(value);
            }
        }

        /// <summary>
        /// Fills AvailableAccounts with postable, non-deleted accounts under 120. An account linked
        /// to a different partner is left out, but this partner's own linked account stays listed.
        /// On any failure the list is simply emptied.
        /// </summary>
        private async Task LoadAvailableAccountsAsync()
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();
                // Only accounts whose code starts with "120." are listed.
                var prefix = "120";
                // Collects the account ids used by all other non-deleted partners. The HashSet
                // makes the per-account check below a constant-time lookup.
                var usedIds = (await context.BusinessPartners
                    .Where(bp => bp.AccountId.HasValue && !bp.IsDeleted && bp.Id != EditingEntity!.Id)
                    .Select(bp => bp.AccountId!.Value)
                    .ToListAsync())
                    .ToHashSet();
                // Projects only Id, Code and Name to keep the query light.
                var accounts = await context.Set<CYRIVIA.Domain.Entities.Finance.Account>()
                    .Where(a => a.Code.StartsWith(prefix + ".") && a.AllowPosting && !a.IsDeleted)
                    .OrderBy(a => a.Code)
                    .Select(a => new { a.Id, a.Code, a.Name })
                    .AsNoTracking()
                    .ToListAsync();
                // Cleared and refilled in place, so the bound collection instance stays the same.
                AvailableAccounts.Clear();
                foreach (var a in accounts)
                {
                    // Sadece diğer partnerlara atanmış hesapları gizle
                    // Kendi atanmış hesabımız (EditingEntity.AccountId) dropdown'da kalmalı
                    if (usedIds.Contains(a.Id) && a.Id != EditingEntity!.AccountId)
                        continue;
                    AvailableAccounts.Add(new AccountItem(a.Id, a.Code, a.Name, $"{a.Code} — {a.Name}"));
                }
            }
            catch { AvailableAccounts.Clear(); }
        }

        /// <summary>
        /// Command that creates or links the ledger account matching the partner code. It sets
        /// AccountId on the entity in memory, so the partner row holds the link only after
        /// SaveAsync.
        /// </summary>
        [RelayCommand]
        private async Task CreateAccountForPartnerAsync()
        {
            // An empty code ends the command without a message.
            if (string.IsNullOrWhiteSpace(EditingEntity!.PartnerCode))
            {
                return;
            }
            // For example, "120-06-0001" becomes "120.06.0001" and splits into three parts with
            // first part "120".
            var code = EditingEntity.PartnerCode.Replace("-", ".");
            var parts = code.Split('.');
            // Needs at least three parts, and the first part must be 120 or 320; "120.06" or
            // "150.06.0001" is rejected with a format error.
            if (parts.Length < 3 || (parts[0] != "120" && parts[0] != "320"))
            {
                SetError("Müşteri kodu TDHP formatında değil (120.XX.XXXX).");
                return;
            }

            try
            {
                IsCreatingAccount = true;
                using var context = await _contextFactory.CreateDbContextAsync();
                // Checked before the ensure call so the message can tell a newly created account
                // from an existing one.
                var alreadyExists = await context.Set<CYRIVIA.Domain.Entities.Finance.Account>().AnyAsync(a => a.Code == code);
                // Inserts any missing level-1, level-2 and leaf accounts and sets
                // EditingEntity.AccountId. EditingEntity is not tracked by this context, so the
                // partner row is not updated here.
                var createdCode = await EnsureFinanceAccountForPartnerAsync(context, EditingEntity);
                // Saves any changes still pending after the ensure call; new accounts were already
                // saved inside it.
                await context.SaveChangesAsync();

                OnPropertyChanged(nameof(EditingEntity));
                // Reloads the list so the new leaf appears; because AccountId now points to it, it
                // is not filtered out.
                await LoadAvailableAccountsAsync();
                // When the code already existed, the message reports that existing account's code.
                SuccessMessage = alreadyExists
                    ? $"Hesap zaten mevcut: {createdCode}"
                    : $"TDHP hesabı oluşturuldu: {createdCode}";
            }
            catch (Exception ex)
            {
                SetError($"Hesap oluşturma hatası: {ex.Message}");
            }
            finally
            {
                IsCreatingAccount = false;
            }
        }

        /// <summary>
        /// Müşteriye TDHP hesabı oluşturur — hesap ağacı yoksa tamamını (1., 120., 120.XX).
        /// Dönüş: oluşan/mevcut hesabın kodu (kod geçersizse null).
        /// </summary>
        private static async Task<string?> EnsureFinanceAccountForPartnerAsync(
            CyriviaDbContext context,
            BusinessPartnerEntity partner)
        {
            // Returns null and changes nothing for an empty code.
            if (string.IsNullOrWhiteSpace(partner.PartnerCode))
                return null;

            // Same normalization as the command: "320-01-0007" becomes "320.01.0007", a
            // supplier-side code.
            var code = partner.PartnerCode.Replace("-", ".");
            var parts = code.Split('.');
            if (parts.Length < 3 || (parts[0] != "120" && parts[0] != "320"))
                return null;

            // If an account with the full code exists, the partner is linked to it and no new
            // accounts are created.
            var account = await context.Set<CYRIVIA.Domain.Entities.Finance.Account>()
                .FirstOrDefaultAsync(a => a.Code == code);

            if (account != null)
            {
                partner.AccountId = account.Id;
                return account.Code;
            }

            // The first part alone decides the account flavour: 120 gives asset, debit and current
            // assets, and 320 gives liability, credit and current liabilities.
            var isCustomer = parts[0] == "120";
            var acctType = isCustomer ? CYRIVIA.Domain.Entities.Finance.AccountType.ASSET : CYRIVIA.Domain.Entities.Finance.AccountType.LIABILITY;
            var nature = isCustomer ? CYRIVIA.Domain.Entities.Finance.AccountNature.DEBIT : CYRIVIA.Domain.Entities.Finance.AccountNature.CREDIT;
            var category = isCustomer ? CYRIVIA.Domain.Entities.Finance.AccountCategory.CURRENT_ASSETS : CYRIVIA.Domain.Entities.Finance.AccountCategory.CURRENT_LIABILITIES;

            // Parent level 1 (120 or 320)
            var level1Code = parts[0];
            // Level 1 is the bare first part, such as "120", and is created as a non-posting
            // parent if missing.
            var level1 = await context.Set<CYRIVIA.Domain.Entities.Finance.Account>().FirstOrDefaultAsync(a => a.Code == level1Code);
            if (level1 == null)
            {
                level1 = new CYRIVIA.Domain.Entities.Finance.Account
                {
                    Code = level1Code,
                    Name = isCustomer ? "Alıcılar" : "Satıcılar (Ticari Borçlar)",
                    FullPath = level1Code,
                    Level = 1,
                    AccountType = acctType,
                    Nature = nature,
                    Category = category,
                    AllowPosting = false,
                    HasChildren = true,
                    CreatedDate = DateTime.UtcNow
                };
                context.Set<CYRIVIA.Domain.Entities.Finance.Account>().Add(level1);
                // Saved immediately so level1.Id is assigned before level 2 uses it as
                // ParentAccountId.
                await context.SaveChangesAsync();
            }

            // Parent level 2 (120.XX or 320.XX)
            var level2Code = $"{parts[0]}.{parts[1]}";
            // Level 2 is the first two parts, such as "120.06", and its name embeds the second
            // part.
            var level2 = await context.Set<CYRIVIA.Domain.Entities.Finance.Account>().FirstOrDefaultAsync(a => a.Code == level2Code);
            if (level2 == null)
            {
                level2 = new CYRIVIA.Domain.Entities.Finance.Account
                {
                    Code = level2Code,
                    Name = isCustomer ? $"Yurt İçi Alıcılar - {parts[1]}" : $"Yurt İçi Satıcılar - {parts[1]}",
                    FullPath = level2Code,
                    Level = 2,
                    ParentAccountId = level1.Id,
                    AccountType = acctType,
                    Nature = nature,
                    Category = category,
                    AllowPosting = false,
                    HasChildren = true,
                    CreatedDate = DateTime.UtcNow
                };
                context.Set<CYRIVIA.Domain.Entities.Finance.Account>().Add(level2);
                // Saved immediately so level2.Id is assigned before the leaf uses it as
                // ParentAccountId.
                await context.SaveChangesAsync();
                level1.HasChildren = true;
            }

            // Create the actual account (leaf node)
            var leaf = new CYRIVIA.Domain.Entities.Finance.Account
            {
                Code = code,
                Name = partner.CompanyName,
                FullPath = code,
                Level = parts.Length,
                ParentAccountId = level2.Id,
                AccountType = acctType,
                Nature = nature,
                Category = category,
                AllowPosting = true,
                HasChildren = false,
                CreatedDate = DateTime.UtcNow
            };
            // The leaf is the only posting account and is named after the company. Its Level
            // equals the part count, so "120.06.0001" gets 3 and "120.06.01.0001" gets 4, still
            // under "120.06".
            context.Set<CYRIVIA.Domain.Entities.Finance.Account>().Add(leaf);
            level2.HasChildren = true;
            // This save also writes every other pending change tracked by the context, such as the
            // new address on the insert path, within whatever transaction is open.
            await context.SaveChangesAsync();

            // Only the in-memory partner is updated; whether that reaches the database depends on
            // the caller's context.
            partner.AccountId = leaf.Id;
            return leaf.Code;
        }

        /// <summary>
        /// Validates the form, then saves inside one context. A new record is inserted in a
        /// transaction, while an existing record has its fields copied onto a tracked row. Both
        /// paths then apply the single-default-VKN rule and go back.
        /// </summary>
        [RelayCommand]
        private async Task SaveAsync()
        {
            try
            {
                // Company name is checked for every record, before any database work.
                if (string.IsNullOrWhiteSpace(EditingEntity!.CompanyName))
                {
                    SetError("Firma adı boş olamaz!");
                    return;
                }

                // Her kayıtta merkez adresi; yeni kayıtta ayrıca müşteri kodu ve vergi levhası kontrolü
                if (!AddressForm.Validate(out var addrErr))
                {
                    // The address form validates the head address for both new and existing
                    // records.
                    SetError($"Merkez adresi: {addrErr}");
                    return;
                }
                // The generated code and the tax-plate prompt apply only to new records.
                if (IsNewRecord)
                {
                    // An empty code usually means no city was chosen, since codes are generated
                    // only from a city.
                    if (string.IsNullOrWhiteSpace(EditingEntity.PartnerCode))
                    {
                        SetError("Müşteri kodu oluşturulamadı! Lütfen il seçin.");
                        return;
                    }
                    if (string.IsNullOrWhiteSpace(SelectedTaxPlateSourcePath))
                    {
                        // Answering No returns without saving or changing any state.
                        if (System.Windows.MessageBox.Show(
                                "Vergi Levhası eklenmedi. Yine de kaydedilsin mi?\n(Sonradan müşteri detayından ekleyebilirsiniz.)",
                                "Vergi Levhası Eksik",
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Warning)
                            != System.Windows.MessageBoxResult.Yes)
                            return;
                    }
                }

                // Set only after validation, so early returns above never touch the busy flag;
                // finally resets it.
                IsLoading = true;
                ClearError();

                using var context = await _contextFactory.CreateDbContextAsync();

                // The duplicate-code check and the insert below run only for new records.
                if (IsNewRecord)
                {
                    // Check duplicate code
                    var codeExists = await context.BusinessPartners
                        .AnyAsync(bp => bp.PartnerCode == EditingEntity.PartnerCode);
                    // An existing partner with the same code stops the save before the transaction
                    // starts.
                    if (codeExists)
                    {
                        SetError("Bu müşteri kodu zaten kullanılıyor!");
                        return;
                    }

                    // The partner insert, head address, staged tax-plate document and ledger
                    // accounts all share this transaction.
                    await using var tx = await context.Database.BeginTransactionAsync();
                    try
                    {
                        // EditingEntity becomes tracked here, and this first save assigns its Id,
                        // which the address and document need.
                        context.BusinessPartners.Add(EditingEntity);
                        await context.SaveChangesAsync();

                        // Create address
                        var address = AddressForm.BuildAddress("BusinessPartner", EditingEntity.Id);
                        // The new address is always typed MERKEZ, the type that InitializeAsync
                        // prefers when loading.
                        address.AddressType = "MERKEZ";
                        context.Addresses.Add(address);

                        // Vergi Levhası
                        if (!string.IsNullOrWhiteSpace(SelectedTaxPlateSourcePath))
                        {
                            // The document is staged with the new partner's Id under the
                            // VERGI_LEVHASI type.
                            await _documentService.StageAsync(context, EditingEntity.Id, SelectedTaxPlateSourcePath, "VERGI_LEVHASI", _authService.CurrentUser?.Username);
                        }

                        // TDHP hesabı
                        await EnsureFinanceAccountForPartnerAsync(context, EditingEntity);

                        // Saves the address and document changes still pending; account inserts
                        // were saved by the ensure call.
                        await context.SaveChangesAsync();
                        await tx.CommitAsync();
                        // Runs only after a successful commit.
                        await AddressForm.LearnPostalCodeAsync();
                    }
                    catch (Exception ex)
                    {
                        // On rollback the database-assigned Id is cleared, so a later save adds
                        // the record as new again. The method returns here, so the shared outer
                        // save below is skipped.
                        await tx.RollbackAsync();
                        EditingEntity.Id = 0;
                        SetError($"Kayıt hatası: {ex.Message}");
                        return;
                    }
                }
                else
                {
                    // Update existing
                    var entity = await context.BusinessPartners.FindAsync(EditingEntity.Id);
                    // When the row is no longer found, no field is copied, yet the method still
                    // continues to the VKN rule and goes back.
                    if (entity != null)
                    {
                        // PartnerCode and PartnerType are not copied, so an existing partner keeps
                        // its stored code and type.
                        entity.CompanyName = EditingEntity.CompanyName;
                        entity.TaxOffice = EditingEntity.TaxOffice;
                        entity.TaxNumber = EditingEntity.TaxNumber;
                        entity.MersisNo = EditingEntity.MersisNo;
                        entity.TradeRegistryNo = EditingEntity.TradeRegistryNo;
                        entity.IsVknDefault = EditingEntity.IsVknDefault;
                        entity.IsRealPerson = EditingEntity.IsRealPerson;
                        entity.FirstName = EditingEntity.FirstName;
                        entity.LastName = EditingEntity.LastName;
                        entity.CustomerType = EditingEntity.CustomerType;
                        entity.ParentCustomerId = EditingEntity.ParentCustomerId;
                        entity.Phone = EditingEntity.Phone;
                        entity.MobilePhone = EditingEntity.MobilePhone;
                        entity.Fax = EditingEntity.Fax;
                        entity.Email = EditingEntity.Email;
                        entity.WebsiteUrl = EditingEntity.WebsiteUrl;
                        entity.RegionCode = EditingEntity.RegionCode;
                        entity.SpecialCode = EditingEntity.SpecialCode;
                        entity.DeliveryNotes = EditingEntity.DeliveryNotes;
                        entity.CurrencyId = EditingEntity.CurrencyId;
                        entity.DeliveryZoneId = EditingEntity.DeliveryZoneId;
                        entity.RouteOrder = EditingEntity.RouteOrder;
                        entity.CreditLimit = EditingEntity.CreditLimit;
                        entity.CreditRating = EditingEntity.CreditRating;
                        entity.PaymentDueDays = EditingEntity.PaymentDueDays;
                        entity.PriceListId = EditingEntity.PriceListId;
                        entity.IsEInvoiceUser = EditingEntity.IsEInvoiceUser;
                        entity.IsEDespatchUser = EditingEntity.IsEDespatchUser;
                        entity.DefaultEInvoiceScenario = EditingEntity.DefaultEInvoiceScenario;
                        entity.EInvoiceAlias = EditingEntity.EInvoiceAlias;
                        entity.AccountId = EditingEntity.AccountId;
                        entity.IsActive = EditingEntity.IsActive;

                        // Merkez adresi: formdaki değişiklikler kayıtlı adrese yazılır.
                        await AddressForm.StoreAsync(context, "BusinessPartner", entity.Id, "MERKEZ");

                        // Ensure TDHP account exists for this partner
                        if (!entity.AccountId.HasValue)
                        {
                            // This call saves the context, which also writes the field changes
                            // copied above.
                            await EnsureFinanceAccountForPartnerAsync(context, entity);
                        }

                        // Sync account name with partner name
                        var newName = EditingEntity.CompanyName;
                        // Renames the linked ledger account when the company name changed, keeping
                        // both names in step.
                        if (entity.AccountId.HasValue)
                        {
                            var finAcct = await context.Set<CYRIVIA.Domain.Entities.Finance.Account>()
                                .FirstOrDefaultAsync(a => a.Id == entity.AccountId);
                            if (finAcct != null && finAcct.Name != newName)
                            {
                                finAcct.Name = newName;
                            }
                        }

                        // For example, code "120-06-0001" searches LedgerAccounts for
                        // "120.06.0001"; an empty code skips the lookup.
                        var acctCode = (entity.PartnerCode ?? string.Empty).Replace("-", ".");
                        if (!string.IsNullOrWhiteSpace(acctCode))
                        {
                            var ledgerAcct = await context.LedgerAccounts
                                .FirstOrDefaultAsync(a => a.AccountCode == acctCode);
                            if (ledgerAcct != null && ledgerAcct.AccountName != newName)
                            {
                                ledgerAcct.AccountName = newName;
                            }
                        }
                    }
                }

                // Runs for both paths. On insert the transaction is already committed, so this
                // rule and the save below run outside it.
                await VarsayilanVknTekliginiUygulaAsync(context, EditingEntity);
                // Saves the updated fields, the name syncs and any cleared default flags together.
                await context.SaveChangesAsync();

                // Clear snapshot and navigate back
                _originalSnapshot = new Dictionary<string, object?>();
                // The snapshot is emptied just before this call, so any navigation guard sees no
                // unsaved changes.
                _mainViewModel.GoBack();
            }
            catch (Exception ex)
            {
                // Errors from the update path or from the default-VKN step land here; the insert
                // path reports its own errors and returns.
                SetError($"Kayıt sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Asks for confirmation only when the tracked fields changed, then empties the snapshot
        /// and goes back.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            if (HasUnsavedChanges())
            {
                var result = MessageBox.Show(
                    "Kaydedilmemiş değişiklikler var. Yine de çıkılsın mı?",
                    "Kaydedilmemiş Değişiklik",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return;
            }
            // The snapshot is emptied so RequestLeave does not prompt a second time during the
            // same navigation.
            _originalSnapshot = new Dictionary<string, object?>();
            _mainViewModel.GoBack();
        }

        /// <summary>
        /// Lets the user pick a PDF or image tax plate, remembers its path for SaveAsync, then
        /// parses it to fill the form.
        /// </summary>
        [RelayCommand]
        private async Task SelectTaxPlate()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Vergi Levhası Seç",
                Filter = "Belge (*.pdf;*.png;*.jpg;*.jpeg)|*.pdf;*.png;*.jpg;*.jpeg|PDF (*.pdf)|*.pdf|Resim (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };
            // A cancelled dialog leaves any plate chosen earlier untouched.
            if (dialog.ShowDialog() != true) return;
            // Only the path is stored here; the file is staged only when a new record is saved.
            SelectedTaxPlateSourcePath = dialog.FileName;
            SelectedTaxPlateFileName = System.IO.Path.GetFileName(dialog.FileName);

            // Vergi Levhasından ünvan/vergi no/dairesi/adres/il-ilçe otomatik okunur
            await FillFromTaxPlateAsync(dialog.FileName);
        }

        /// <summary>Vergi Levhası'ndan ayrıştırılan alanları müşteri kartına yerleştirir; VKN varsa
        /// ardından mükellef sorgusu yapılır.</summary>
        private async Task FillFromTaxPlateAsync(string filePath)
        {
            try
            {
                // Parsing runs on the thread pool; the await resumes on the UI context before
                // properties are set.
                var data = await System.Threading.Tasks.Task.Run(() => _taxPlateExtractor.ExtractAndParse(filePath));
                // A null or empty parse result only shows guidance, but the tax-number query below
                // can still run.
                if (data == null || !data.HasAny)
                {
                    TaxQueryMessage = "Görüntü/taranmış levhadan metin okunamadı. VKN'yi girip 'VKN Sorgula'ya basın (unvan + e-fatura gelir); adresi elle veya 'Panodan Al' ile girin.";
                }
                else
                {
                    // A parsed VKN replaces any typed tax number; a missing one keeps the current
                    // value.
                    if (!string.IsNullOrWhiteSpace(data.Vkn))
                        EditingEntity!.TaxNumber = data.Vkn;

                    // Levha VKN → kimlik kuralı: 10 hane VKN = şirket/kurum, 11 hane TC = gerçek kişi.
                    var ptVkn = (EditingEntity!.TaxNumber ?? string.Empty).Trim();
                    // Ten digits means a company and eleven means a real person; any other length
                    // leaves IsRealPerson unchanged.
                    if (ptVkn.Length == 10 || ptVkn.Length == 11)
                    {
                        // For a company, first and last name are cleared so they cannot contradict
                        // the company identity.
                        EditingEntity.IsRealPerson = ptVkn.Length == 11;
                        if (!EditingEntity.IsRealPerson)
                        {
                            EditingEntity.FirstName = null;
                            EditingEntity.LastName = null;
                        }
                    }

                    // A parsed title always replaces the company name here, unlike the taxpayer
                    // query, which fills it only when empty.
                    if (!string.IsNullOrWhiteSpace(data.Title))
                    {
                        EditingEntity!.CompanyName = data.Title;
                        // Gerçek kişide unvan bölünür: son kelime soyad, öncekiler ad
                        if (EditingEntity.IsRealPerson)
                        {
                            // For example, title "A B C" gives LastName "C" and FirstName "A B",
                            // while a single word becomes FirstName with no LastName.
                            var words = data.Title.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            if (words.Length >= 2)
                            {
                                EditingEntity.LastName = words[^1];
                                EditingEntity.FirstName = string.Join(' ', words[..^1]);
                            }
                            else
                            {
                                EditingEntity.FirstName = data.Title;
                                EditingEntity.LastName = null;
                            }
                        }
                    }
                    // Tax office is overwritten only when the plate supplies one.
                    if (!string.IsNullOrWhiteSpace(data.TaxOffice))
                        EditingEntity!.TaxOffice = data.TaxOffice;

                    // Raised once after all field writes so the bindings refresh together.
                    OnPropertyChanged(nameof(EditingEntity));

                    // Yeni kayıtta adresi otomatik doldur
                    if (IsNewRecord)
                    {
                        // The parsed address goes into the shared address form only on new
                        // records; an existing record's address is left as loaded.
                        await AddressForm.ApplyParsedAddressAsync(
                            data.AddressFull, data.Neighborhood, data.Street, null, data.DoorNo,
                            data.City, data.District);
                        AddressForm.LookupPostalCodeAsync();
                    }

                    // The message shows the title, otherwise the VKN, otherwise a generic text.
                    TaxQueryMessage = $"✓ Vergi Levhası okundu: {data.Title ?? data.Vkn ?? "alanlar dolduruldu"}";
                }

                // Levhadan VKN geldiyse otomatik sorgula: e-fatura mükellefiyeti + Alias
                if (_garteviaClient != null && !string.IsNullOrWhiteSpace(EditingEntity!.TaxNumber))
                {
                    // Runs whenever a client exists and a tax number is present, including a
                    // number typed earlier when parsing found nothing.
                    await QueryTaxNumberAsync();
                }
            }
            catch (Exception ex) { TaxQueryMessage = $"Levha okuma hatası: {ex.Message}"; }
        }

        /// <summary>
        /// City chosen on this view model; a non-null change on a new record triggers code
        /// generation.
        /// </summary>
        [ObservableProperty]
        private City? _selectedCity;

        [ObservableProperty]
        private string _newAddressLine = string.Empty;

        [ObservableProperty]
        private bool _isGeneratingCode;

        /// <summary>
        /// Filled by LoadAvailableAccountsAsync, with DisplayText shaped as "Code — Name".
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<AccountItem> _availableAccounts = new();

        [ObservableProperty]
        private bool _isCreatingAccount;

        /// <summary>
        /// True while QueryTaxNumberAsync waits on the service.
        /// </summary>
        [ObservableProperty]
        private bool _isQueryingTaxNumber;

        /// <summary>
        /// Keeps the last successful query result for the view; a null result does not clear it.
        /// </summary>
        [ObservableProperty]
        private CYRIVIA.Infrastructure.Services.Gartevia.Models.Common.TaxpayerInfo? _lastTaxpayerInfo;

        [ObservableProperty]
        private string? _taxQueryMessage;

        /// <summary>
        /// Looks up the tax number with the external service and applies identity, e-invoice flags,
        /// scenario and alias. A null result is treated as an e-archive user.
        /// </summary>
        [RelayCommand]
        private async Task QueryTaxNumberAsync()
        {
            if (_garteviaClient == null)
            {
                TaxQueryMessage = "Gartevia servisi yapılandırılmamış!";
                return;
            }

            var taxNumber = EditingEntity?.TaxNumber;
            if (string.IsNullOrWhiteSpace(taxNumber))
            {
                TaxQueryMessage = "Lütfen vergi numarası girin.";
                return;
            }

            // Accepts only 10 or 11 digits; "12345" or "123456789A" is rejected before any call.
            if (taxNumber.Length < 10 || taxNumber.Length > 11 || !taxNumber.All(char.IsDigit))
            {
                TaxQueryMessage = "Geçersiz vergi numarası formatı!";
                return;
            }

            try
            {
                IsQueryingTaxNumber = true;
                TaxQueryMessage = null;
                ClearError();

                // Only the query itself is guarded by try; its exceptions become an error message
                // through SetError.
                var result = await _garteviaClient.QueryTaxpayerAsync(taxNumber);

                // Both checks are needed, because EditingEntity is nullable even though it starts
                // non-null.
                if (result != null && EditingEntity != null)
                {
                    // Store full TaxpayerInfo for UI reference
                    LastTaxpayerInfo = result;

                    // Store IsEInvoiceUser and IsEDespatchUser in the customer entity
                    EditingEntity.IsEInvoiceUser = result.IsEInvoiceUser;
                    EditingEntity.IsEDespatchUser = result.IsEDespatchUser;

                    // Kimlik kuralı: VKN (10 hane) = şirket, TC (11 hane) = gerçek kişi
                    if (taxNumber.Length is 10 or 11)
                    {
                        // Same 10/11-digit rule as the tax-plate path: an 11-digit number marks a
                        // real person.
                        EditingEntity.IsRealPerson = taxNumber.Length == 11;
                        if (!EditingEntity.IsRealPerson)
                        {
                            EditingEntity.FirstName = null;
                            EditingEntity.LastName = null;
                        }
                    }

                    // Update name only if empty (Name comes from Gartevia)
                    if (!string.IsNullOrWhiteSpace(result.Title) && string.IsNullOrWhiteSpace(EditingEntity.CompanyName))
                    {
                        EditingEntity.CompanyName = result.Title;
                        // Gerçek kişide unvan bölünür: son kelime soyad, öncekiler ad
                        if (EditingEntity.IsRealPerson)
                        {
                            var words = result.Title.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            if (words.Length >= 2)
                            {
                                EditingEntity.LastName = words[^1];
                                EditingEntity.FirstName = string.Join(' ', words[..^1]);
                            }
                            else
                            {
                                EditingEntity.FirstName = result.Title;
                                EditingEntity.LastName = null;
                            }
                        }
                    }

                    // Update TaxOffice
                    if (!string.IsNullOrWhiteSpace(result.TaxOffice))
                    {
                        EditingEntity.TaxOffice = result.TaxOffice;
                    }

                    // The queried number is also copied into the address form's VKN field.
                    AddressForm.Vkn = taxNumber;

                    // E-invoice users get the Commercial scenario, and the other branch sets
                    // EArchive.
                    if (result.IsEInvoiceUser)
                    {
                        // e-Fatura user
                        EditingEntity.DefaultEInvoiceScenario = EInvoiceScenario.Commercial;
                        if (result.Aliases?.Any() == true)
                        {
                            // The first alias returned is used; an empty or missing alias list
                            // leaves the current alias in place.
                            EditingEntity.EInvoiceAlias = result.Aliases.First().Alias;
                        }
                        var despatchInfo = result.IsEDespatchUser ? " + E-İrsaliye" : "";
                        TaxQueryMessage = $"✓ E-Fatura{despatchInfo} kullanıcısı: {result.Title ?? taxNumber}";
                        SuccessMessage = "Mükellef bilgileri başarıyla alındı.";
                    }
                    else
                    {
                        // E-Archive user
                        EditingEntity.DefaultEInvoiceScenario = EInvoiceScenario.EArchive;
                        // E-archive users need no alias, so any earlier one is removed.
                        EditingEntity.EInvoiceAlias = null; // Clear Alias for e-archive users
                        TaxQueryMessage = $"ℹ E-Arşiv kullanıcısı (e-Fatura mükellefi değil): {result.Title ?? taxNumber}";
                        SuccessMessage = "E-Arşiv kullanıcısı olarak belirlendi.";
                    }

                    OnPropertyChanged(nameof(EditingEntity));
                }
                else
                {
                    // Service returned null - treat as E-Archive user (not e-Invoice user)
                    if (EditingEntity != null)
                    {
                        // Both flags are forced off and the scenario set to EArchive; the alias
                        // and name fields are left as they were.
                        EditingEntity.IsEInvoiceUser = false;
                        EditingEntity.IsEDespatchUser = false;
                        EditingEntity.DefaultEInvoiceScenario = EInvoiceScenario.EArchive;
                        OnPropertyChanged(nameof(EditingEntity));
                    }
                    // The message states that the query did not return data, while the flags above
                    // still record e-archive.
                    TaxQueryMessage = $"ℹ E-Arşiv kullanıcısı (sorgulanamadı): {taxNumber}";
                }
            }
            catch (Exception ex)
            {
                SetError($"VKN sorgulama hatası: {ex.Message}");
            }
            finally
            {
                // Cleared in finally so the busy state ends even after an exception.
                IsQueryingTaxNumber = false;
            }
        }

        /// <summary>VKN varsayılan tekliğini uygular. Kaydedilen cari işaretli geldiyse aynı VKN'ye bağlı
        /// diğer tüm kayıtlardaki işareti kaldırır.</summary>
        internal static async Task VarsayilanVknTekliginiUygulaAsync(CyriviaDbContext context, BusinessPartnerEntity kaydedilen)
        {
            // Does nothing unless the saved record is flagged default and has a non-blank tax
            // number. It only changes tracked entities, so the caller must save the context.
            if (!kaydedilen.IsVknDefault || string.IsNullOrWhiteSpace(kaydedilen.TaxNumber)) return;

            var vkn = kaydedilen.TaxNumber.Trim();
            var kendiId = kaydedilen.Id;

            // Compares trimmed numbers and excludes the saved record's own Id; for a new record
            // that Id was assigned by the insert earlier.
            var digerleri = await context.BusinessPartners
                .Where(bp => bp.IsVknDefault && bp.Id != kendiId && bp.TaxNumber != null && bp.TaxNumber!.Trim() == vkn)
                .ToListAsync();

            // Turning off the other flags leaves at most one default among the partners with that
            // tax number.
            foreach (var d in digerleri)
                d.IsVknDefault = false;
        }

        /// <summary>
        /// Starts as an empty entity, so the non-null assertions on it hold even before
        /// initialization.
        /// </summary>
        [ObservableProperty]
        private BusinessPartnerEntity? _editingEntity = new();

        [ObservableProperty]
        private string _formHeaderTitle = "Müşteri Düzenle";

        [ObservableProperty]
        private ObservableCollection<CurrencyEntity> _currencies = new();

        [ObservableProperty]
        private ObservableCollection<PriceListEntity> _priceLists = new();

        [ObservableProperty]
        private ObservableCollection<PaymentTermEntity> _paymentTerms = new();

        [ObservableProperty]
        private ObservableCollection<DeliveryZone> _deliveryZones = new();

        [ObservableProperty]
        private ObservableCollection<City> _cities = new();

        /// <summary>
        /// Assigned from the constructor parameter; this view model subscribes to its
        /// PropertyChanged for city changes.
        /// </summary>
        [ObservableProperty]
        private CYRIVIA.Desktop.ViewModels.Shared.AddressFormViewModel _addressForm;

        /// <summary>
        /// Decides whether city changes regenerate the code and which branch SaveAsync takes.
        /// </summary>
        [ObservableProperty]
        private bool _isNewRecord;

        /// <summary>
        /// Path of the chosen plate file; on new records an empty value makes SaveAsync ask for
        /// confirmation.
        /// </summary>
        [ObservableProperty]
        private string? _selectedTaxPlateSourcePath;

        [ObservableProperty]
        private string? _selectedTaxPlateFileName;

        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Two-way partner of PaymentDueDaysInput; selecting a term writes its DueDays into the
        /// entity.
        /// </summary>
        [ObservableProperty]
        private PaymentTermEntity? _selectedPaymentTerm;

        /// <summary>DB'den okunan değerin listede karşılığı yoksa gösterimde kullanılan
        /// "Diğer (N gün)" kaydı — kaydedilmez.</summary>
        private PaymentTermEntity? _customPaymentTerm;

        /// <summary>
        /// An empty dictionary means "nothing to compare", which HasUnsavedChanges reports as no
        /// changes.
        /// </summary>
        private Dictionary<string, object?> _originalSnapshot = new();

        // Snapshot
        private void CaptureSnapshot()
        {
            // Records twelve fields only. Edits to other fields, such as MobilePhone, the address
            // form or AccountId, do not count as unsaved changes.
            _originalSnapshot = new Dictionary<string, object?>
            {
                [nameof(BusinessPartnerEntity.CompanyName)] = EditingEntity!.CompanyName,
                [nameof(BusinessPartnerEntity.CustomerType)] = EditingEntity.CustomerType,
                [nameof(BusinessPartnerEntity.TaxOffice)] = EditingEntity.TaxOffice,
                [nameof(BusinessPartnerEntity.TaxNumber)] = EditingEntity.TaxNumber,
                [nameof(BusinessPartnerEntity.IsVknDefault)] = EditingEntity.IsVknDefault,
                [nameof(BusinessPartnerEntity.Phone)] = EditingEntity.Phone,
                [nameof(BusinessPartnerEntity.Email)] = EditingEntity.Email,
                [nameof(BusinessPartnerEntity.CurrencyId)] = EditingEntity.CurrencyId,
                [nameof(BusinessPartnerEntity.CreditLimit)] = EditingEntity.CreditLimit,
                [nameof(BusinessPartnerEntity.PaymentDueDays)] = EditingEntity.PaymentDueDays,
                [nameof(BusinessPartnerEntity.IsEInvoiceUser)] = EditingEntity.IsEInvoiceUser,
                [nameof(BusinessPartnerEntity.IsActive)] = EditingEntity.IsActive,
            };
        }

        /// <summary>
        /// Compares each snapshot value with the current entity value using object.Equals on boxed
        /// values. For example, CreditLimit 1000 in the snapshot and 1500 now reports true.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            // Returns false before initialization and right after a save, cancel or confirmed
            // leave, all of which empty the snapshot.
            if (_originalSnapshot.Count == 0) return false;
            return !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.CompanyName)), EditingEntity!.CompanyName)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.CustomerType)), EditingEntity.CustomerType)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.TaxOffice)), EditingEntity.TaxOffice)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.TaxNumber)), EditingEntity.TaxNumber)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.IsVknDefault)), EditingEntity.IsVknDefault)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.Phone)), EditingEntity.Phone)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.Email)), EditingEntity.Email)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.CurrencyId)), EditingEntity.CurrencyId)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.CreditLimit)), EditingEntity.CreditLimit)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.PaymentDueDays)), EditingEntity.PaymentDueDays)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.IsEInvoiceUser)), EditingEntity.IsEInvoiceUser)
                || !Equals(_originalSnapshot.GetValueOrDefault(nameof(BusinessPartnerEntity.IsActive)), EditingEntity.IsActive);
        }

        #region INavigationGuard

        /// <summary>
        /// Navigation guard: leaves at once when nothing tracked changed, otherwise asks the user
        /// first.
        /// </summary>
        public void RequestLeave(Action onConfirmLeave)
        {
            if (!HasUnsavedChanges())
            {
                onConfirmLeave();
                return;
            }

            var result = MessageBox.Show(
                "Kaydedilmemiş değişiklikler var. Yine de çıkılsın mı?",
                "Kaydedilmemiş Değişiklik",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only Yes empties the snapshot and proceeds; No keeps the page open and never calls
            // the callback.
            if (result == MessageBoxResult.Yes)
            {
                _originalSnapshot = new Dictionary<string, object?>();
                onConfirmLeave();
            }
        }

        #endregion
    }

    /// <summary>A customer type choice: the code stored on the customer and the label shown.</summary>
    public record CustomerTypeItem(string Value, string DisplayName);

    /// <summary>An e-invoice scenario choice with its label.</summary>
    public record EInvoiceScenarioItem(EInvoiceScenario Value, string DisplayName);

    /// <summary>
    /// TDHP hesap seçimi için liste öğesi.
    /// </summary>
    public class AccountItem
    {
        /// <summary>
        /// Account primary key, matched against the partner's AccountId.
        /// </summary>
        public int Id { get; }
        public string Code { get; }
        public string Name { get; }
        /// <summary>
        /// Text shown in the account dropdown, built by the caller from code and name.
        /// </summary>
        public string DisplayText { get; }
        public AccountItem(int id, string code, string name, string displayText)
        {
            Id = id;
            Code = code;
            Name = name;
            DisplayText = displayText;
        }
    }
}
