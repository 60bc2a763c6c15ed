/*
 * Creates customer business partners in two stages, and only when no business partner exists yet.
 * It first writes four hand-built sample customers. Each one is saved at once so its generated Id
 * can key the address, e-document profile, contact, bank-account and note rows added after it, and
 * the next save flushes those child rows. It then reads customer rows from a separate SQL Server
 * database through ADO.NET, skips the four sample codes and maps each row to a BusinessPartner. It
 * saves all of those partners before adding one billing address per partner, in saves of up to
 * 500. Both stages share the context, the country, the Ankara city and currency lookups, and a
 * dictionary from city name to city Id.
 */
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Common;
using CYRIVIA.Domain.Entities.Depot;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Security;
using CYRIVIA.Domain.Enums;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Seeds the four sample customers, then imports the remaining customers from the legacy
    /// VALRETOR2013 database. It runs only when the BusinessPartners table is empty, so a second run
    /// changes nothing.
    /// </summary>
    public async Task SeedCustomersFromLegacyAsync()
    {
        // The guard below checks the whole BusinessPartners set with no filter, so a partner of
        // any type, not only a customer, makes the method skip all seeding.
        Console.WriteLine("[SEEDER] Seeding customers from VALRETOR2013...");

        // Check if already seeded
        if (await _context.BusinessPartners.AnyAsync())
        {
            // Nothing is written on this path, so running the method again after a completed seed
            // leaves the data as it is.
            Console.WriteLine("[SEEDER] Customers already seeded, skipping...");
            return;
        }

        // Get reference data for addresses/contacts
        var country = await _context.Countries.FirstOrDefaultAsync(c => c.CountryCode == "TR");
        // Each lookup returns null when no row matches; only the country, Ankara and the currency
        // are treated as required below.
        var ankara = await _context.Cities.FirstOrDefaultAsync(c => c.CityName == "Ankara");
        var istanbul = await _context.Cities.FirstOrDefaultAsync(c => c.CityName == "Istanbul");
        // Gaziantep may be null; the secondary customer's billing address then falls back to
        // Ankara's Id.
        var gaziantep = await _context.Cities.FirstOrDefaultAsync(c => c.CityName == "Gaziantep");
        var trMoney = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "TRY");

        // These three are required because every seeded address uses the country and Ankara as the
        // fallback city, and every partner uses the currency Id.
        if (country == null || ankara == null || trMoney == null)
        {
            // Returning here leaves the database untouched, so a later run will try again once the
            // lookup rows exist.
            Console.WriteLine("[SEEDER] WARNING: Required lookup data not found, skipping customer seeding");
            return;
        }

        // === 4 DETAILED CUSTOMERS ===
        
        // 1. Primary Customer
        var cities = await _context.Cities.ToListAsync();
        // The keys are trimmed and upper-cased, and the comparer ignores case, so the later lookup
        // of a raw city name matches regardless of casing or surrounding spaces.
        var cityDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first city loaded for a name, so when two cities share a trimmed name,
        // the other one's Id is never returned.
        foreach (var ct in cities)
            cityDict.TryAdd(ct.CityName.Trim().ToUpper(), ct.Id);

        // The district is optional: when it is not found, the chain customer's addresses get a
        // null DistrictId instead of aborting the seed.
        var yenimahalle = await _context.Districts.FirstOrDefaultAsync(d => d.DistrictName == "Yenimahalle" && d.CityId == ankara.Id);

        var primaryCustomer = new BusinessPartner
        {
            PartnerCode = "120-001-0003",
            PartnerType = BusinessPartnerType.Customer,
            CompanyName = "Ornek Gida Sanayi ve Ticaret A.S.",
            TaxOffice = "Cubuk Vergi Dairesi",
            TaxNumber = "1111111111",
            IdentificationType = IdentificationType.Vkn,
            MersisNo = "1111111111000001",
            TradeRegistryNo = "ANKARA-123456",
            // E-Document Settings
            IsEInvoiceUser = true,
            IsEDespatchUser = true,
            DefaultEInvoiceScenario = EInvoiceScenario.Commercial,
            EInvoiceAlias = "urn:mail:ornekgida@kep.example",
            EInvoiceStartDate = new DateTime(2020, 1, 1),
            EInvoiceAliasUpdateDate = DateTime.UtcNow,
            // Contact
            IsRealPerson = false,
            Phone = "0312 555 10 00",
            Fax = "0312 555 10 01",
            Email = "info@ornekgida.example",
            WebsiteUrl = "www.ornekgida.example",
            // Customer Settings
            CustomerType = "TOPTANCI",
            CreditLimit = 500000.00m,
            CurrencyId = trMoney.Id,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
        // The partner is saved before its child rows are built because those rows copy
        // primaryCustomer.Id, which is only populated once the insert has been saved.
        _context.BusinessPartners.Add(primaryCustomer);
        // After this save the Id is set. The addresses, profiles, contacts, bank account and note
        // added next stay pending until the secondary customer's save flushes them.
        await _context.SaveChangesAsync();

        // Primary customer addresses
        _context.Addresses.Add(new Address
        {
            AddressType = "FATURA",
            IsBillingAddress = true,
            EntityType = "BusinessPartner",
            EntityId = primaryCustomer.Id,
            AddressLine1 = "Sanayi Yolu 21.Km Cubuk",
            Neighborhood = "Sanayi",
            StreetName = "Sanayi Yolu",
            BuildingNumber = "21",
            CityId = ankara.Id,
            CountryId = country.Id,
            PostalCode = "06750",
            IsDefault = true
        });
        // The same customer gets a second address with IsShippingAddress set. Both addresses have
        // IsDefault true, one per address type.
        _context.Addresses.Add(new Address
        {
            AddressType = "SEVKIYAT",
            IsShippingAddress = true,
            EntityType = "BusinessPartner",
            EntityId = primaryCustomer.Id,
            AddressLine1 = "Sanayi Yolu 21.Km Depo Girisi",
            Neighborhood = "Sanayi",
            StreetName = "Sanayi Yolu",
            BuildingNumber = "21/A",
            CityId = ankara.Id,
            CountryId = country.Id,
            PostalCode = "06750",
            IsDefault = true
        });

        // E-Invoice Profiles for the primary customer
        _context.Set<BusinessPartnerEInvoiceProfile>().Add(new BusinessPartnerEInvoiceProfile
        {
            BusinessPartnerId = primaryCustomer.Id,
            Alias = "urn:mail:ornekgida@kep.example",
            AliasType = "PK",
            IntegratorName = "Logo Yazilim",
            RegisterDate = new DateTime(2020, 1, 1),
            IsDefault = true,
            DocumentType = EDocumentType.EFatura
        });
        // This second profile has a different DocumentType, so the customer has one default
        // profile per document type.
        _context.Set<BusinessPartnerEInvoiceProfile>().Add(new BusinessPartnerEInvoiceProfile
        {
            BusinessPartnerId = primaryCustomer.Id,
            Alias = "urn:mail:ornekgida.irsaliye@kep.example",
            AliasType = "PK",
            IntegratorName = "Logo Yazilim",
            RegisterDate = new DateTime(2021, 6, 1),
            IsDefault = true,
            DocumentType = EDocumentType.EIrsaliye
        });

        // Contacts for the primary customer
        _context.Set<Domain.Entities.Customer.CustomerContact>().Add(new Domain.Entities.Customer.CustomerContact
        {
            CustomerId = primaryCustomer.Id,
            FirstName = "Kemal",
            LastName = "Ornek",
            Title = "Satin Alma Muduru",
            Department = "Satin Alma",
            Phone = "0312 555 10 10",
            Mobile = "0555 000 00 01",
            Email = "kemal.ornek@ornekgida.example",
            IsPrimary = true,
            IsDecisionMaker = true
        });
        // This second contact is marked neither primary nor decision maker, so the first contact
        // stays the only primary one.
        _context.Set<Domain.Entities.Customer.CustomerContact>().Add(new Domain.Entities.Customer.CustomerContact
        {
            CustomerId = primaryCustomer.Id,
            FirstName = "Ayse",
            LastName = "Kaya",
            Title = "Muhasebe Sorumlusu",
            Department = "Muhasebe",
            Phone = "0312 555 10 15",
            Mobile = "0555 000 00 02",
            Email = "ayse.kaya@ornekgida.example",
            IsPrimary = false,
            IsDecisionMaker = false
        });

        // Bank Account for the primary customer
        _context.Set<Domain.Entities.Customer.CustomerBankAccount>().Add(new Domain.Entities.Customer.CustomerBankAccount
        {
            CustomerId = primaryCustomer.Id,
            BankName = "Ziraat Bankasi",
            BranchName = "Cubuk Subesi",
            BranchCode = "0640",
            AccountNumber = "12345678-5001",
            IBAN = "TR00 0000 0000 0000 0000 0000 01",
            CurrencyId = trMoney.Id,
            IsPrimary = true
        });

        // Customer Note
        _context.Set<Domain.Entities.Customer.CustomerNote>().Add(new Domain.Entities.Customer.CustomerNote
        {
            CustomerId = primaryCustomer.Id,
            NoteType = Domain.Entities.Customer.CustomerNoteType.Other,
            Subject = "Onemli Musteri",
            Content = "Ankara bolgesinin en buyuk toptancisidir. Haftalik duzenli siparis verir. Ozel fiyat listesi uygulanmaktadir.",
            Priority = Domain.Entities.Customer.CustomerNotePriority.High,
            IsPrivate = false
        });

        // 2. Secondary Customer
        var secondaryCustomer = new BusinessPartner
        {
            PartnerCode = "120-001-1262",
            PartnerType = BusinessPartnerType.Customer,
            CompanyName = "Deneme Gida Pazarlama Sanayi ve Ticaret Ltd. Sti.",
            TaxOffice = "Sehitkamil Vergi Dairesi",
            TaxNumber = "2222222222",
            IdentificationType = IdentificationType.Vkn,
            IsEInvoiceUser = true,
            IsEDespatchUser = false,
            DefaultEInvoiceScenario = EInvoiceScenario.TemelFatura,
            EInvoiceAlias = "urn:mail:denemegida@kep.example",
            EInvoiceStartDate = new DateTime(2022, 3, 15),
            IsRealPerson = false,
            Phone = "0342 555 20 00",
            Email = "info@denemegida.example",
            CustomerType = "TOPTANCI",
            CreditLimit = 250000.00m,
            CurrencyId = trMoney.Id,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
        // The secondary partner is added to the same context as the still-pending child rows of
        // the primary customer.
        _context.BusinessPartners.Add(secondaryCustomer);
        // This single save inserts the primary customer's children and the secondary partner, and
        // gives the secondary partner its Id.
        await _context.SaveChangesAsync();

        // The city uses the looked-up Gaziantep Id and falls back to Ankara's Id when that city is
        // missing.
        _context.Addresses.Add(new Address
        {
            AddressType = "FATURA",
            IsBillingAddress = true,
            EntityType = "BusinessPartner",
            EntityId = secondaryCustomer.Id,
            AddressLine1 = "Sanayi Mah. 10001 Sk. No:6",
            Neighborhood = "Sanayi",
            StreetName = "10001 Sokak",
            BuildingNumber = "6",
            CityId = gaziantep?.Id ?? ankara.Id,
            CountryId = country.Id,
            PostalCode = "27090",
            IsDefault = true
        });

        // This customer has e-invoicing on and e-despatch off, so it gets only the invoice profile
        // and no second profile.
        _context.Set<BusinessPartnerEInvoiceProfile>().Add(new BusinessPartnerEInvoiceProfile
        {
            BusinessPartnerId = secondaryCustomer.Id,
            Alias = "urn:mail:denemegida@kep.example",
            AliasType = "PK",
            IntegratorName = "Gartevia",
            RegisterDate = new DateTime(2022, 3, 15),
            IsDefault = true,
            DocumentType = EDocumentType.EFatura
        });

        _context.Set<Domain.Entities.Customer.CustomerContact>().Add(new Domain.Entities.Customer.CustomerContact
        {
            CustomerId = secondaryCustomer.Id,
            FirstName = "Can",
            LastName = "Deneme",
            Title = "Sirket Sahibi",
            Phone = "0342 555 20 00",
            Mobile = "0555 000 00 03",
            Email = "can@denemegida.example",
            IsPrimary = true,
            IsDecisionMaker = true
        });

        // A bank account is added only for the primary and secondary customers; the other two
        // samples get none.
        _context.Set<Domain.Entities.Customer.CustomerBankAccount>().Add(new Domain.Entities.Customer.CustomerBankAccount
        {
            CustomerId = secondaryCustomer.Id,
            BankName = "Halkbank",
            BranchName = "Sehitkamil Subesi",
            BranchCode = "0830",
            AccountNumber = "00000002",
            IBAN = "TR00 0000 0000 0000 0000 0000 02",
            CurrencyId = trMoney.Id,
            IsPrimary = true
        });

        // 3. Individual (Retail)
        var retailCustomer = new BusinessPartner
        {
            PartnerCode = "120-001-0863",
            PartnerType = BusinessPartnerType.Customer,
            CompanyName = "Kuzey Gida - Deniz Kuzey",
            TaxOffice = "Golbasi Vergi Dairesi",
            TaxNumber = "11111111111",
            IdentificationType = IdentificationType.TcKimlik,
            IsEInvoiceUser = false,
            IsEDespatchUser = false,
            DefaultEInvoiceScenario = EInvoiceScenario.Basic,
            IsRealPerson = true,
            FirstName = "Deniz",
            LastName = "Kuzey",
            Phone = "0555 000 00 04",
            Email = "kuzeygida@mail.example",
            CustomerType = "PERAKENDE",
            CreditLimit = 50000.00m,
            CurrencyId = trMoney.Id,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
        // The retail sample is a real person: its tax number is the longer personal identifier,
        // the identification type matches it, and e-document use is off.
        _context.BusinessPartners.Add(retailCustomer);
        // This save inserts the secondary customer's pending children and assigns
        // retailCustomer.Id before the rows below reference it.
        await _context.SaveChangesAsync();

        // Billing and shipping addresses carry the same street data. They are still two rows, so
        // each address type has its own default.
        _context.Addresses.Add(new Address
        {
            AddressType = "FATURA",
            IsBillingAddress = true,
            EntityType = "BusinessPartner",
            EntityId = retailCustomer.Id,
            AddressLine1 = "Merkez Mah. Cumhuriyet Cad. No:10",
            Neighborhood = "Merkez",
            StreetName = "Cumhuriyet Caddesi",
            BuildingNumber = "10",
            CityId = ankara.Id,
            CountryId = country.Id,
            PostalCode = "06830",
            IsDefault = true
        });
        // This is the retail customer's shipping address, a separate row with IsShippingAddress
        // set.
        _context.Addresses.Add(new Address
        {
            AddressType = "SEVKIYAT",
            IsShippingAddress = true,
            EntityType = "BusinessPartner",
            EntityId = retailCustomer.Id,
            AddressLine1 = "Merkez Mah. Cumhuriyet Cad. No:10",
            Neighborhood = "Merkez",
            StreetName = "Cumhuriyet Caddesi",
            BuildingNumber = "10",
            CityId = ankara.Id,
            CountryId = country.Id,
            PostalCode = "06830",
            IsDefault = true
        });

        // The contact repeats the partner's own name and mobile, because for a real person the
        // contact and the account holder are the same.
        _context.Set<Domain.Entities.Customer.CustomerContact>().Add(new Domain.Entities.Customer.CustomerContact
        {
            CustomerId = retailCustomer.Id,
            FirstName = "Deniz",
            LastName = "Kuzey",
            Title = "Isletme Sahibi",
            Phone = "0312 555 30 00",
            Mobile = "0555 000 00 04",
            Email = "kuzeygida@mail.example",
            IsPrimary = true,
            IsDecisionMaker = true
        });

        // The note is added with normal priority, unlike the high-priority note on the primary
        // customer.
        _context.Set<Domain.Entities.Customer.CustomerNote>().Add(new Domain.Entities.Customer.CustomerNote
        {
            CustomerId = retailCustomer.Id,
            NoteType = Domain.Entities.Customer.CustomerNoteType.Other,
            Subject = "Duzenli Musteri",
            Content = "Golbasi bolgesinde supermarket isletiyor. Haftada 2 kez siparis verir. Nakit odeme tercih eder.",
            Priority = Domain.Entities.Customer.CustomerNotePriority.Normal,
            IsPrivate = false
        });

        // 4. Chain Customer
        var chainCustomer = new BusinessPartner
        {
            PartnerCode = "120-001-0102",
            PartnerType = BusinessPartnerType.Customer,
            CompanyName = "Guney Gida Sanayi ve Ticaret Ltd. Sti.",
            TaxOffice = "Yenimahalle Vergi Dairesi",
            TaxNumber = "4444444444",
            IdentificationType = IdentificationType.Vkn,
            IsEInvoiceUser = true,
            IsEDespatchUser = true,
            DefaultEInvoiceScenario = EInvoiceScenario.Commercial,
            EInvoiceAlias = "urn:mail:guneygida@kep.example",
            EInvoiceStartDate = new DateTime(2019, 7, 1),
            IsRealPerson = false,
            Phone = "0312 555 40 00",
            Fax = "0312 555 40 01",
            Email = "info@guneygida.example",
            CustomerType = "ZINCIR",
            CreditLimit = 1000000.00m,
            CurrencyId = trMoney.Id,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
        // The chain sample has the highest credit limit of the four and uses the looked-up
        // district on both of its addresses.
        _context.BusinessPartners.Add(chainCustomer);
        // This save inserts the retail customer's pending children and gives the chain customer
        // its Id.
        await _context.SaveChangesAsync();

        // DistrictId is nullable here; the null-conditional keeps the address valid when the
        // district lookup found nothing.
        _context.Addresses.Add(new Address
        {
            AddressType = "FATURA",
            IsBillingAddress = true,
            EntityType = "BusinessPartner",
            EntityId = chainCustomer.Id,
            AddressLine1 = "Yenimahalle Merkez Mah. Istasyon Cad. No:15",
            Neighborhood = "Merkez",
            StreetName = "Istasyon Caddesi",
            BuildingNumber = "15",
            CityId = ankara.Id,
            CountryId = country.Id,
            DistrictId = yenimahalle?.Id,
            PostalCode = "06170",
            IsDefault = true
        });
        // This shipping address is separate from the billing address above it, with its own
        // building number.
        _context.Addresses.Add(new Address
        {
            AddressType = "SEVKIYAT",
            IsShippingAddress = true,
            EntityType = "BusinessPartner",
            EntityId = chainCustomer.Id,
            AddressLine1 = "Yenimahalle Merkez Mah. Istasyon Cad. No:15 Depo",
            Neighborhood = "Merkez",
            StreetName = "Istasyon Caddesi",
            BuildingNumber = "15/A",
            CityId = ankara.Id,
            CountryId = country.Id,
            DistrictId = yenimahalle?.Id,
            PostalCode = "06170",
            IsDefault = true
        });

        // This customer has both e-invoicing and e-despatch flags set but gets only the invoice
        // profile.
        _context.Set<BusinessPartnerEInvoiceProfile>().Add(new BusinessPartnerEInvoiceProfile
        {
            BusinessPartnerId = chainCustomer.Id,
            Alias = "urn:mail:guneygida@kep.example",
            AliasType = "PK",
            IntegratorName = "Gartevia",
            RegisterDate = new DateTime(2019, 7, 1),
            IsDefault = true,
            DocumentType = EDocumentType.EFatura
        });

        // The chain customer gets one contact, marked both primary and decision maker.
        _context.Set<Domain.Entities.Customer.CustomerContact>().Add(new Domain.Entities.Customer.CustomerContact
        {
            CustomerId = chainCustomer.Id,
            FirstName = "Emre",
            LastName = "Guney",
            Title = "Genel Mudur",
            Phone = "0312 555 40 00",
            Mobile = "0555 000 00 05",
            Email = "emre@guneygida.example",
            IsPrimary = true,
            IsDecisionMaker = true
        });

        // This save is needed because the chain customer's children were added after its own save.
        // Without it they would only be written by the first legacy save, or not at all if the
        // external read fails.
        await _context.SaveChangesAsync();

        // From here on the four sample customers are committed, so a failure in the import below
        // does not remove them.
        Console.WriteLine("[SEEDER] 4 detailed customers seeded");

        // === MIGRATE REMAINING CUSTOMERS FROM VALRETOR2013 ===
        var migratedCodes = new HashSet<string> { "120-001-0003", "120-001-1262", "120-001-0863", "120-001-0102" };

        Console.WriteLine("[SEEDER] Reading all customers from VALRETOR2013 DB_CARI_SICIL...");

        // Each tuple holds one source row as trimmed strings plus three integers. The codes set
        // above holds the four sample partner codes, so those source rows are not imported twice.
        var legacyCustomers = new List<(string Code, string Name, string VD, string VN, string Tel, string Fax, string Mail, string Adr, string Sehir, string Tckimlik, int Fiy1, int Fiy2, int Fiy3)>();

        // Connecting, running the query and reading all rows share one try block, so any failure
        // among them ends the method before a single imported partner is added.
        try
        {
            // The connection targets a fixed local server with Windows authentication. The await
            // using declarations dispose the connection, command and reader when the try block
            // exits, including on an exception.
            await using var conn = new SqlConnection("Server=localhost;Database=VALRETOR2013;Integrated Security=True;TrustServerCertificate=True");
            await conn.OpenAsync();

            // The LIKE pattern matches codes that begin with 120, a dash, any three characters and
            // a dash. The length filter then drops values that are too short. ISNULL turns missing
            // numeric values into 0, so Convert.ToInt32 below never receives DBNull.
            await using var cmd = new SqlCommand(@"
                SELECT CS_NUM, CS_ADI, CS_VD, CS_VN, CS_TEL, CS_FAX, CS_MAIL,
                       CS_ADR1, CS_SEHR, CS_TCKIMLIK,
                       ISNULL(CS_FIY1, 0) as CS_FIY1, ISNULL(CS_FIY2, 0) as CS_FIY2, ISNULL(CS_FIY3, 0) as CS_FIY3
                FROM DB_CARI_SICIL WITH (NOLOCK)
                WHERE CS_NUM LIKE '120-___-%' AND LEN(CS_NUM) > 8
                ORDER BY CS_NUM", conn);

            // Rows are read forward-only in code order and buffered into the list, so the reader
            // is finished before any entity is added to the context.
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The "as string" cast yields null for DBNull, and the fallback turns that into an
                // empty string before trimming. The code matching below therefore compares trimmed
                // text.
                var code = (reader["CS_NUM"] as string ?? "").Trim();
                // Skipping on the trimmed code means a source code with trailing spaces still
                // matches a sample code and is not imported again.
                if (migratedCodes.Contains(code)) continue; // Skip already migrated ones

                legacyCustomers.Add((
                    code,
                    (reader["CS_ADI"] as string ?? "").Trim(),
                    (reader["CS_VD"] as string ?? "").Trim(),
                    (reader["CS_VN"] as string ?? "").Trim(),
                    (reader["CS_TEL"] as string ?? "").Trim(),
                    (reader["CS_FAX"] as string ?? "").Trim(),
                    (reader["CS_MAIL"] as string ?? "").Trim(),
                    (reader["CS_ADR1"] as string ?? "").Trim(),
                    (reader["CS_SEHR"] as string ?? "").Trim(),
                    (reader["CS_TCKIMLIK"] as string ?? "").Trim(),
                    Convert.ToInt32(reader["CS_FIY1"]),
                    Convert.ToInt32(reader["CS_FIY2"]),
                    Convert.ToInt32(reader["CS_FIY3"])
                ));
            }

            // The logged count excludes the skipped sample codes, so it equals the number of
            // partners created next.
            Console.WriteLine($"[SEEDER] Read {legacyCustomers.Count} customer records from VALRETOR2013");
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. Rows read before the failure are discarded,
            // because the method returns without touching the list.
            Console.WriteLine($"[SEEDER] WARNING: Could not connect to VALRETOR2013: {ex.Message}");
            Console.WriteLine("[SEEDER] Continuing with only detailed customers");
            // Returning here still leaves the four sample customers and their children in the
            // database. Because partners now exist, the guard at the top prevents any later import
            // attempt.
            return;
        }

        // Insert remaining customers WITHOUT navigation addresses (to avoid FK issues)
        var createdPartners = new List<(BusinessPartner Partner, string Address, string City)>();

        // Partners are only added to the context here; nothing is saved until the loop below.
        foreach (var cust in legacyCustomers)
        {
            // A non-blank personal identifier decides three fields at once: the tax number source,
            // the identification type and IsRealPerson.
            var tckNo = !string.IsNullOrWhiteSpace(cust.Tckimlik);

            // Blank optional fields become null rather than empty strings, and CompanyName falls
            // back to the code so it is never empty. Example: Name blank and Code 120-002-0001
            // gives CompanyName 120-002-0001.
            var partner = new BusinessPartner
            {
                PartnerCode = cust.Code,
                PartnerType = BusinessPartnerType.Customer,
                CompanyName = !string.IsNullOrWhiteSpace(cust.Name) ? cust.Name : cust.Code,
                TaxOffice = !string.IsNullOrWhiteSpace(cust.VD) ? cust.VD : null,
                TaxNumber = tckNo ? cust.Tckimlik : (!string.IsNullOrWhiteSpace(cust.VN) ? cust.VN : null),
                IdentificationType = tckNo ? IdentificationType.TcKimlik : IdentificationType.Vkn,
                IsRealPerson = tckNo,
                Phone = !string.IsNullOrWhiteSpace(cust.Tel) ? cust.Tel : null,
                Fax = !string.IsNullOrWhiteSpace(cust.Fax) ? cust.Fax : null,
                Email = !string.IsNullOrWhiteSpace(cust.Mail) ? cust.Mail : null,
                CustomerType = cust.Fiy3 == 1 ? "Distribütör" : (cust.Fiy2 == 1 ? "TOPTAN" : "PERAKENDE"),
                CurrencyId = trMoney.Id,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            // No credit limit is set for imported partners, unlike the four samples.
            _context.BusinessPartners.Add(partner);
            // The raw address and city text are kept with the partner object, because its Id only
            // exists after the save and the address needs that Id.
            createdPartners.Add((partner, cust.Adr, cust.Sehir));
        }

        // First batch save partners without addresses
        int batchCount = 0;
        // Every partner was already added before this loop, so the first save writes all pending
        // partners. Example with 1200 partners: saves fire at i 499, 999 and 1199, and the later
        // two have nothing new to write. With no partners the loop body never runs.
        for (int i = 0; i < createdPartners.Count; i++)
        {
            batchCount++;
            // The second condition makes sure the last partner triggers a save even when the count
            // is not a multiple of 500.
            if (batchCount >= 500 || i == createdPartners.Count - 1)
            {
                await _context.SaveChangesAsync();
                batchCount = 0;
            }
        }

        // At this point every partner in the list has its database Id, which the address loop
        // reads.
        Console.WriteLine($"[SEEDER] {createdPartners.Count} customers saved, creating addresses...");

        // Create addresses separately with explicit foreign key setting
        batchCount = 0;
        // The addresses loop runs only after all partners are saved, because each address copies
        // partner.Id.
        foreach (var (partner, adr, sehr) in createdPartners)
        {
            // The city Id stays null when the source city is blank or not found in the dictionary;
            // Ankara's Id is used instead further down.
            int? cityId = null;
            if (!string.IsNullOrWhiteSpace(sehr))
            {
                // Example: a source city of " ankara " becomes ANKARA and matches the key built
                // from the Cities table.
                var cityKey = sehr.ToUpper().Trim();
                if (cityDict.TryGetValue(cityKey, out var cid)) cityId = cid;
            }

            // Each imported partner gets exactly one billing address. A blank source address is
            // replaced by a fixed placeholder line, so AddressLine1 is never empty.
            var address = new Address
            {
                AddressType = "FATURA",
                IsBillingAddress = true,
                EntityType = "BusinessPartner",
                EntityId = partner.Id,
                AddressLine1 = !string.IsNullOrWhiteSpace(adr) ? adr : "Adres bilgisi yok",
                CityId = cityId ?? ankara.Id,
                CountryId = country.Id,
                IsDefault = true
            };
            
            // The address must be added before the entry call below, so that the entry being
            // changed is the one the context will insert.
            _context.Addresses.Add(address);
            
            // Explicitly set the foreign key
            _context.Entry(address).Property("BusinessPartnerId").CurrentValue = partner.Id;
            
            // Unlike the partner loop, this counter saves as it goes, so each save writes at most
            // 500 new addresses.
            batchCount++;
            
            // Example: 1203 addresses save at the 500th and 1000th, and the remaining 203 are
            // written by the final save.
            if (batchCount >= 500)
            {
                await _context.SaveChangesAsync();
                batchCount = 0;
            }
        }

        // Final save
        if (batchCount > 0)
        {
            // This save writes the leftover addresses below 500. It is skipped when the count is
            // an exact multiple of 500 or no partners were imported.
            await _context.SaveChangesAsync();
        }

        // The total adds the four samples to the imported partners. Example: 1203 imported rows
        // report 1207 customers.
        Console.WriteLine($"[SEEDER] {4 + createdPartners.Count} total customers seeded from VALRETOR2013 with addresses");
    }
}
