/*
 * Turns a business partner record into the party DTOs used for e-invoice and e-archive documents.
 * ToPartyInfoDto wraps ToPartyDto, which builds each part of the party (display name, postal
 * address, tax office, identifiers, contact, person) by calling the helper extensions below it.
 * The other extensions map a scenario to its profile code, check whether a partner can receive
 * e-invoices or e-despatches, pick the partner's non-deleted profiles, and check the format of tax
 * numbers. Each method works only on its arguments, with no shared state and no required call
 * order.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// BusinessPartner entity'sinden e-Fatura/e-Arşiv DTO'ları oluşturan extension metodlar.
/// </summary>
public static class BusinessPartnerEInvoiceExtensions
{
    #region PartyInfoDto & PartyDto Conversions

    /// <summary>
    /// BusinessPartner'dan PartyInfoDto oluşturur.
    /// </summary>
    public static PartyInfoDto ToPartyInfoDto(this BusinessPartner partner, Address? billingAddress = null)
    {
        // Passes billingAddress through unchanged, so a null address also produces the Turkey-only
        // fallback address here.
        return new PartyInfoDto
        {
            Party = partner.ToPartyDto(billingAddress)
        };
    }

    /// <summary>
    /// BusinessPartner'dan PartyDto oluşturur.
    /// </summary>
    public static PartyDto ToPartyDto(this BusinessPartner partner, Address? billingAddress = null)
    {
        // When billingAddress is null, PostalAddress is a fallback that carries only the country.
        // PartyTaxScheme is null when TaxOffice is empty. Contact is null when phone, fax and
        // email are all empty. Person is filled only for real persons.
        var party = new PartyDto
        {
            PartyName = new PartyNameDto
            {
                Name = GetDisplayName(partner)
            },
            WebsiteUri = partner.WebsiteUrl,
            PostalAddress = billingAddress != null ? billingAddress.ToAddressDto() : GetDefaultAddress(),
            PartyTaxScheme = !string.IsNullOrEmpty(partner.TaxOffice) ? new PartyTaxSchemeDto
            {
                TaxScheme = new TaxSchemeDto { Name = partner.TaxOffice }
            } : null,
            PartyIdentifications = partner.GetPartyIdentifications(),
            Contact = partner.GetContactDto(),
            Person = partner.IsRealPerson ? partner.GetPersonDto() : null
        };

        return party;
    }

    /// <summary>
    /// Parti tanımlayıcılarını oluşturur (VKN, TCKN, MERSISNO, TICARETSICILNO)
    /// </summary>
    public static List<PartyIdentificationDto> GetPartyIdentifications(this BusinessPartner partner)
    {
        var identifications = new List<PartyIdentificationDto>();

        // Ana Vergi Numarası
        if (!string.IsNullOrEmpty(partner.TaxNumber))
        {
            // Any IdentificationType other than TCKN, including unset values, is labelled VKN, so
            // the scheme follows the stored type and not the length of the number.
            var schemeId = partner.IdentificationType == IdentificationType.TCKN ? "TCKN" : "VKN";
            identifications.Add(new PartyIdentificationDto
            {
                Id = new IdentificationDto
                {
                    Value = partner.TaxNumber,
                    SchemeId = schemeId
                }
            });
        }

        // MERSIS No
        if (!string.IsNullOrEmpty(partner.MersisNo))
        {
            identifications.Add(new PartyIdentificationDto
            {
                Id = new IdentificationDto
                {
                    Value = partner.MersisNo,
                    SchemeId = "MERSISNO"
                }
            });
        }

        // Ticaret Sicil No
        if (!string.IsNullOrEmpty(partner.TradeRegistryNo))
        {
            identifications.Add(new PartyIdentificationDto
            {
                Id = new IdentificationDto
                {
                    Value = partner.TradeRegistryNo,
                    SchemeId = "TICARETSICILNO"
                }
            });
        }

        // Ek Tanımlayıcılar
        if (partner.Identifications?.Any() == true)
        {
            // Primary entries are skipped. The remaining entries are appended in collection order
            // after the built-in VKN/TCKN, MERSISNO and TICARETSICILNO entries.
            foreach (var identification in partner.Identifications.Where(i => !i.IsPrimary))
            {
                // The check runs against the growing list. An extra entry whose SchemeId is
                // already present is dropped, whether that scheme came from a built-in field or
                // from an earlier extra entry, so the first value per scheme wins.
                if (!identifications.Any(x => x.Id.SchemeId == identification.SchemeId))
                {
                    identifications.Add(new PartyIdentificationDto
                    {
                        Id = new IdentificationDto
                        {
                            Value = identification.Value,
                            SchemeId = identification.SchemeId
                        }
                    });
                }
            }
        }

        return identifications;
    }

    /// <summary>
    /// Görünen adı oluşturur (Şahıs: Ad Soyad, Firma: Firma Adı)
    /// </summary>
    public static string GetDisplayName(this BusinessPartner partner)
    {
        if (partner.IsRealPerson && !string.IsNullOrEmpty(partner.FirstName))
        {
            // With FirstName "Ali", MiddleName null and LastName "Veli", interpolation gives "Ali
            // Veli", and Replace collapses the double space to "Ali Veli".
            return $"{partner.FirstName} {partner.MiddleName} {partner.LastName}".Trim().Replace("  ", " ");
        }
        // Used for companies and also for real persons whose FirstName is empty, so a real person
        // with no first name shows the company name.
        return partner.CompanyName;
    }

    /// <summary>
    /// İletişim bilgilerini oluşturur.
    /// </summary>
    public static ContactDto? GetContactDto(this BusinessPartner partner)
    {
        // Returns null only when all three fields are empty. Otherwise all three are copied as
        // they are, including any that are empty.
        if (string.IsNullOrEmpty(partner.Phone) && 
            string.IsNullOrEmpty(partner.Fax) && 
            string.IsNullOrEmpty(partner.Email))
        {
            return null;
        }

        return new ContactDto
        {
            Telephone = partner.Phone,
            Telefax = partner.Fax,
            ElectronicMail = partner.Email
        };
    }

    /// <summary>
    /// Gerçek kişi bilgilerini oluşturur.
    /// </summary>
    public static PersonDto? GetPersonDto(this BusinessPartner partner)
    {
        // Repeats the IsRealPerson check that ToPartyDto makes, so calling this method directly on
        // a company also yields null.
        if (!partner.IsRealPerson)
            return null;

        return new PersonDto
        {
            FirstName = partner.FirstName,
            MiddleName = partner.MiddleName,
            FamilyName = partner.LastName,
            Title = partner.Title,
            NationalityId = partner.NationalityId
        };
    }

    /// <summary>
    /// Address entity'sinden AddressDto oluşturur.
    /// </summary>
    public static AddressDto ToAddressDto(this Address address)
    {
        // District and city names are null when their related entities are not loaded or absent.
        // Country code and country name fall back to "TR" and "Türkiye" separately, so a country
        // entity with a null name still gets "Türkiye".
        return new AddressDto
        {
            Room = address.Room,
            StreetName = address.StreetName,
            BlockName = address.BlockName,
            BuildingName = address.BuildingName,
            BuildingNumber = address.BuildingNumber,
            CitySubdivisionName = address.District?.DistrictName,
            CityName = address.City?.CityName,
            PostalZone = address.PostalCode,
            Region = address.Region,
            Country = new CountryDto
            {
                IdentificationCode = address.Country?.CountryCode ?? "TR",
                Name = address.Country?.CountryName ?? "Türkiye"
            }
        };
    }

    /// <summary>
    /// Varsayılan adres oluşturur (Fatura adresi yoksa).
    /// </summary>
    private static AddressDto GetDefaultAddress()
    {
        // Only the country is set, so every street, city and postal field stays null in the
        // fallback address.
        return new AddressDto
        {
            Country = new CountryDto
            {
                IdentificationCode = "TR",
                Name = "Türkiye"
            }
        };
    }

    #endregion

    #region Profile & Scenario Extensions

    /// <summary>
    /// E-Fatura profil kodunu senaryoya göre belirler.
    /// </summary>
    public static string GetProfileId(this EInvoiceScenario scenario)
    {
        // Any value not listed falls back to TICARIFATURA, the same code as Ticari.
        return scenario switch
        {
            EInvoiceScenario.Ticari => "TICARIFATURA",
            EInvoiceScenario.Temel => "TEMELFATURA",
            EInvoiceScenario.Ihracat => "IHRACAT",
            EInvoiceScenario.YolcuBeraberi => "YOLCUBERABERI",
            EInvoiceScenario.EArsiv => "EARSIVFATURA",
            _ => "TICARIFATURA"
        };
    }

    /// <summary>
    /// Muhatabın e-Fatura alabilir mi kontrolü
    /// </summary>
    public static bool CanReceiveEInvoice(this BusinessPartner partner)
    {
        // All three conditions must hold. A partner flagged as an e-invoice user but missing
        // either the tax number or the alias is treated as unable to receive e-invoices.
        return partner.IsEInvoiceUser && 
               !string.IsNullOrEmpty(partner.TaxNumber) && 
               !string.IsNullOrEmpty(partner.EInvoiceAlias);
    }

    /// <summary>
    /// Muhatabın e-İrsaliye alabilir mi kontrolü
    /// </summary>
    public static bool CanReceiveEDespatch(this BusinessPartner partner)
    {
        // Unlike CanReceiveEInvoice, no alias is required here, only the user flag and a tax
        // number.
        return partner.IsEDespatchUser && 
               !string.IsNullOrEmpty(partner.TaxNumber);
    }

    /// <summary>
    /// Muhatabın varsayılan e-Fatura alias'ını getirir
    /// </summary>
    public static string? GetDefaultEInvoiceAlias(this BusinessPartner partner)
    {
        // A profile counts only if it is the default, is of the EInvoice type and has no
        // DeleteDate. When several qualify, the first one in collection order is used.
        var defaultProfile = partner.EInvoiceProfiles?
            .FirstOrDefault(p => p.IsDefault && p.DocumentType == EDocumentType.EInvoice && p.DeleteDate == null);
        // The fallback to the partner's own EInvoiceAlias may still return null when that field is
        // empty.
        return defaultProfile != null ? defaultProfile.Alias : partner.EInvoiceAlias; // Varsayılan profil yoksa muhatap alanı
    }

    /// <summary>
    /// Muhatabın aktif e-Fatura profillerini getirir
    /// </summary>
    public static IEnumerable<BusinessPartnerEInvoiceProfile> GetActiveEInvoiceProfiles(this BusinessPartner partner)
    {
        // Orders default profiles first, then newest RegisterDate first. A null profile collection
        // yields an empty sequence instead of null. The query is deferred and runs when
        // enumerated.
        return partner.EInvoiceProfiles?
            .Where(p => p.DocumentType == EDocumentType.EInvoice && p.DeleteDate == null)
            .OrderByDescending(p => p.IsDefault)
            .ThenByDescending(p => p.RegisterDate)
            ?? Enumerable.Empty<BusinessPartnerEInvoiceProfile>();
    }

    /// <summary>
    /// Muhatabın aktif e-İrsaliye profillerini getirir
    /// </summary>
    public static IEnumerable<BusinessPartnerEInvoiceProfile> GetActiveEDespatchProfiles(this BusinessPartner partner)
    {
        // Same filter and ordering as GetActiveEInvoiceProfiles, but for EDespatch profiles; the
        // results come from the same EInvoiceProfiles collection.
        return partner.EInvoiceProfiles?
            .Where(p => p.DocumentType == EDocumentType.EDespatch && p.DeleteDate == null)
            .OrderByDescending(p => p.IsDefault)
            .ThenByDescending(p => p.RegisterDate)
            ?? Enumerable.Empty<BusinessPartnerEInvoiceProfile>();
    }

    #endregion

    #region Validation Extensions

    /// <summary>
    /// Vergi numarasının geçerli formata sahip olup olmadığını kontrol eder.
    /// VKN: 10 haneli, TCKN: 11 haneli
    /// </summary>
    public static bool IsValidVkn(this string taxNumber)
    {
        // Checks only length and digits, with no checksum. "1234567890" passes, while "123456789"
        // and "12345678A0" fail.
        if (string.IsNullOrEmpty(taxNumber) || taxNumber.Length != 10)
            return false;

        // Sadece rakamlar mı kontrol et
        return taxNumber.All(char.IsDigit);
    }

    /// <summary>
    /// TCKN geçerliliğini kontrol eder (11 haneli)
    /// </summary>
    public static bool IsValidTckn(this string taxNumber)
    {
        // Unlike IsValidVkn, this adds the two-step check-digit test below after the length and
        // digit checks.
        if (string.IsNullOrEmpty(taxNumber) || taxNumber.Length != 11)
            return false;

        if (!taxNumber.All(char.IsDigit))
            return false;

        // TCKN checksum doğrulaması
        var digits = taxNumber.Select(c => int.Parse(c.ToString())).ToArray();

        // İlk hane 0 olamaz
        if (digits[0] == 0)
            return false;

        // 10. hane kontrolü
        var sumOdd = digits[0] + digits[2] + digits[4] + digits[6] + digits[8];
        // Worked example 12345678950: digits at even positions give sumOdd 1+3+5+7+9 = 25, and odd
        // positions give sumEven 2+4+6+8 = 20.
        var sumEven = digits[1] + digits[3] + digits[5] + digits[7];
        // Continuing the example, (25*7 - 20) % 10 = 155 % 10 = 5, which matches the tenth digit
        // 5.
        var digit10 = ((sumOdd * 7) - sumEven) % 10;
        // C# % keeps the sign of the dividend. If sumEven exceeds 7*sumOdd, for example sumOdd 1
        // and sumEven 36, the result is -29 % 10 = -9, and adding 10 gives 1.
        if (digit10 < 0) digit10 += 10;

        if (digits[9] != digit10)
            return false;

        // 11. hane kontrolü (ilk 10 hanenin toplamı mod 10)
        var sum10 = digits.Take(10).Sum() % 10;
        // In the example, the first ten digits sum to 50, and 50 % 10 = 0, which matches the
        // eleventh digit 0, so the number passes.
        if (digits[10] != sum10)
            return false;

        return true;
    }

    /// <summary>
    /// Vergi numarasından otomatik olarak IdentificationType belirler
    /// </summary>
    public static IdentificationType DetermineIdentificationType(this string taxNumber)
    {
        // A null or empty number defaults to VKN.
        if (string.IsNullOrEmpty(taxNumber))
            return IdentificationType.VKN;

        // Decides only by length: exactly 11 characters means TCKN, and any other length means
        // VKN. Digits and checksums are not checked, so callers wanting format checks use
        // IsValidVkn or IsValidTckn.
        return taxNumber.Length == 11 ? IdentificationType.TCKN : IdentificationType.VKN;
    }

    #endregion
}
