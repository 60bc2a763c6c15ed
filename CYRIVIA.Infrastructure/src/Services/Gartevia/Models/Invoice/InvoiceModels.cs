/*
 * Mirrors the UBL-TR invoice tree as nested plain classes. An InvoiceDto holds parties, delivery,
 * payment, exchange rates, tax totals, monetary totals and lines, and each of these nests smaller
 * value objects. Required sub-objects and lists are initialised to empty instances, so building
 * code can append without null checks, while optional branches stay null. Several types carry
 * defaults (profile, type code, currency, tax scheme, unit code, payment means code, delivery
 * type) that apply unless set. Amounts are decimal, while dates and times are kept as strings.
 */
namespace CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

// UBL-TR fatura gövdesi: SendInvoice/SaveAsDraft isteklerinde camelCase JSON olarak gönderilir,
// GetInbox/OutboxInvoice detayından da aynı yapıya okunur.

public class InvoiceDto
{
    public string Uuid { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string IssueDate { get; set; } = string.Empty;
    public string IssueTime { get; set; } = string.Empty;
    /// <summary>
    /// The profile and type defaults apply whenever the builder leaves them untouched. The import
    /// code treats any ProfileId containing IHRACAT as an export invoice.
    /// </summary>
    public string ProfileId { get; set; } = "TICARIFATURA";
    public string InvoiceTypeCode { get; set; } = "SATIS";
    /// <summary>
    /// The currency defaults to TRY. The exchange-rate objects below are separate and stay null
    /// unless filled.
    /// </summary>
    public string DocumentCurrencyCode { get; set; } = "TRY";
    public List<string>? Notes { get; set; }
    public OrderReferenceDto? OrderReference { get; set; }
    public List<DocumentReferenceDto>? DespatchDocumentReferences { get; set; }
    public List<BillingReferenceDto>? BillingReferences { get; set; }
    public PartyInfoDto? AccountingSupplierParty { get; set; }
    public PartyInfoDto? AccountingCustomerParty { get; set; }
    public PartyInfoDto? BuyerCustomerParty { get; set; }
    public DeliveryDto? Delivery { get; set; }
    public PaymentMeansDto? PaymentMeans { get; set; }
    public EArchiveInfoDto? EArchiveInvoiceInfo { get; set; }
    public ExchangeRateDto? PricingExchangeRate { get; set; }
    public ExchangeRateDto? TaxExchangeRate { get; set; }
    /// <summary>
    /// TaxTotals, LegalMonetaryTotal and InvoiceLines are never null on a new instance. The
    /// withholding totals are optional and stay null when unused.
    /// </summary>
    public List<TaxTotalDto> TaxTotals { get; set; } = new();
    public List<TaxTotalDto>? WithholdingTaxTotals { get; set; }
    public MonetaryTotalDto LegalMonetaryTotal { get; set; } = new();
    public List<InvoiceLineDto> InvoiceLines { get; set; } = new();
}

public class PartyInfoDto
{
    /// <summary>
    /// Wraps PartyDto one level deeper to follow the UBL nesting of SupplierParty/CustomerParty →
    /// Party. The despatch models reuse the same wrapper.
    /// </summary>
    public PartyDto Party { get; set; } = new();
}

public class PartyDto
{
    public string? WebsiteUri { get; set; }
    /// <summary>
    /// The import code reads only the first entry's Id.Value as the party's tax number, after
    /// stripping non-digits.
    /// </summary>
    public List<PartyIdentificationDto> PartyIdentifications { get; set; } = new();
    public PartyNameDto? PartyName { get; set; }
    public AddressDto? PostalAddress { get; set; }
    public PartyTaxSchemeDto? PartyTaxScheme { get; set; }
    public ContactDto? Contact { get; set; }
    public PersonDto? Person { get; set; }
}

public class PartyIdentificationDto
{
    /// <summary>
    /// The identifier value is paired with an optional SchemeId that names what kind of identifier
    /// it is.
    /// </summary>
    public IdentificationDto Id { get; set; } = new();
}

public class IdentificationDto
{
    public string Value { get; set; } = string.Empty;
    public string? SchemeId { get; set; }
}

public class PartyNameDto
{
    public string Name { get; set; } = string.Empty;
}

public class AddressDto
{
    public string? StreetName { get; set; }
    public string? BuildingName { get; set; }
    public string? BuildingNumber { get; set; }
    public string? BlockName { get; set; }
    public string? Room { get; set; }
    public string? CitySubdivisionName { get; set; }
    public string? CityName { get; set; }
    public string? Region { get; set; }
    public string? PostalZone { get; set; }
    public CountryDto? Country { get; set; }
}

public class CountryDto
{
    public string? IdentificationCode { get; set; }
    public string? Name { get; set; }
}

public class PartyTaxSchemeDto
{
    public TaxSchemeDto TaxScheme { get; set; } = new();
}

public class TaxSchemeDto
{
    public string Name { get; set; } = string.Empty;
}

public class ContactDto
{
    public string? Telephone { get; set; }
    public string? Telefax { get; set; }
    public string? ElectronicMail { get; set; }
}

public class PersonDto
{
    public string? FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string? FamilyName { get; set; }
    public string? Title { get; set; }
    public string? NationalityId { get; set; }
}

public class TaxTotalDto
{
    /// <summary>
    /// TaxAmount is the total for the whole tax, and the subtotals break it down per rate or
    /// category.
    /// </summary>
    public decimal TaxAmount { get; set; }
    public List<TaxSubtotalDto> TaxSubtotals { get; set; } = new();
}

public class TaxSubtotalDto
{
    public decimal TaxableAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Percent { get; set; }
    public TaxCategoryDto TaxCategory { get; set; } = new();
}

public class TaxCategoryDto
{
    public string? TaxExemptionReasonCode { get; set; }
    public string? TaxExemptionReason { get; set; }
    /// <summary>
    /// Initialised so TaxCategory.TaxScheme is always present, even when no exemption is given.
    /// </summary>
    public TaxSchemeDetailDto TaxScheme { get; set; } = new();
}

public class TaxSchemeDetailDto
{
    /// <summary>
    /// Id and Name default as a pair. Setting only one of them leaves the other at its default.
    /// </summary>
    public string Id { get; set; } = "0015";
    public string Name { get; set; } = "KDV";
    public string? TaxTypeCode { get; set; }
}

public class MonetaryTotalDto
{
    public decimal LineExtensionAmount { get; set; }
    public decimal TaxExclusiveAmount { get; set; }
    public decimal TaxInclusiveAmount { get; set; }
    /// <summary>
    /// Only the allowance total is nullable, so it can be left out. The other totals default to 0.
    /// </summary>
    public decimal? AllowanceTotalAmount { get; set; }
    public decimal PayableAmount { get; set; }
}

public class ExchangeRateDto
{
    public string? SourceCurrencyCode { get; set; }
    public string? TargetCurrencyCode { get; set; }
    /// <summary>
    /// The rate is a decimal and its date stays a string, the same as the document dates.
    /// </summary>
    public decimal CalculationRate { get; set; }
    public string? Date { get; set; }
}

public class OrderReferenceDto
{
    public string Id { get; set; } = string.Empty;
    public string? IssueDate { get; set; }
}

public class DocumentReferenceDto
{
    public string Id { get; set; } = string.Empty;
    public string? IssueDate { get; set; }
}

public class BillingReferenceDto
{
    /// <summary>
    /// Per UBL, a billing reference points to an earlier invoice document by its Id and optional
    /// date and type.
    /// </summary>
    public BillingDocRefDto InvoiceDocumentReference { get; set; } = new();
}

public class BillingDocRefDto
{
    public string Id { get; set; } = string.Empty;
    public string? IssueDate { get; set; }
    public string? DocumentType { get; set; }
}

public class InvoiceLineDto
{
    public string Id { get; set; } = string.Empty;
    public List<string>? Notes { get; set; }
    /// <summary>
    /// The quantity starts as a new QuantityDto, so it carries the default unit code until one is
    /// set.
    /// </summary>
    public QuantityDto InvoicedQuantity { get; set; } = new();
    public decimal LineExtensionAmount { get; set; }
    /// <summary>
    /// Line-level discounts or surcharges are optional. The line's TaxTotal is also optional,
    /// separate from the invoice-level TaxTotals.
    /// </summary>
    public List<AllowanceChargeDto>? AllowanceCharges { get; set; }
    public TaxTotalDto? TaxTotal { get; set; }
    public ItemDto Item { get; set; } = new();
    /// <summary>
    /// PriceAmount is the price of one unit of InvoicedQuantity.
    /// </summary>
    public PriceDto Price { get; set; } = new();
}

public class QuantityDto
{
    public decimal Value { get; set; }
    /// <summary>
    /// The unit code has a default that applies when the caller sets none.
    /// </summary>
    public string UnitCode { get; set; } = "C62";
}

public class PriceDto
{
    public decimal PriceAmount { get; set; }
}

public class ItemDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ItemIdentificationDto? SellersItemIdentification { get; set; }
    public ItemIdentificationDto? BuyersItemIdentification { get; set; }
    public List<CommodityClassificationDto>? CommodityClassifications { get; set; }
}

public class ItemIdentificationDto
{
    public string? Id { get; set; }
}

public class CommodityClassificationDto
{
    public ClassificationCodeDto ItemClassificationCode { get; set; } = new();
}

public class ClassificationCodeDto
{
    public string Value { get; set; } = string.Empty;
    public string? ListId { get; set; }
}

public class AllowanceChargeDto
{
    /// <summary>
    /// Per UBL, false marks an allowance (discount) and true a charge. Amount can be derived as
    /// MultiplierFactorNumeric × BaseAmount, e.g. 0.10 × 200 = 20.
    /// </summary>
    public bool ChargeIndicator { get; set; }
    public string? AllowanceChargeReason { get; set; }
    public decimal? MultiplierFactorNumeric { get; set; }
    public decimal Amount { get; set; }
    public decimal? BaseAmount { get; set; }
}

public class DeliveryDto
{
    public AddressDto? DeliveryAddress { get; set; }
    /// <summary>
    /// The same delivery type serves both InvoiceDto.Delivery and ShipmentDto.Delivery.
    /// </summary>
    public PartyDto? DeliveryParty { get; set; }
    public DespatchInfoDto? Despatch { get; set; }
    public List<DeliveryTermsDto>? DeliveryTerms { get; set; }
    public string? ActualDeliveryDate { get; set; }
    public string? ActualDeliveryTime { get; set; }
}

public class DespatchInfoDto
{
    public string? ActualDespatchDate { get; set; }
}

public class DeliveryTermsDto
{
    public IdentificationDto Id { get; set; } = new();
}

public class ShipmentDto
{
    /// <summary>
    /// The shipment id defaults to "1" when not set.
    /// </summary>
    public string Id { get; set; } = "1";
    public List<ShipmentStageDto>? ShipmentStages { get; set; }
    public DeliveryDto? Delivery { get; set; }
}

public class ShipmentStageDto
{
    public string? TransportModeCode { get; set; }
    public TransportMeansDto? TransportMeans { get; set; }
    /// <summary>
    /// Each driver entry carries only a first name and a national id.
    /// </summary>
    public List<DriverPersonDto>? DriverPersons { get; set; }
}

public class TransportMeansDto
{
    public RoadTransportDto? RoadTransport { get; set; }
}

public class RoadTransportDto
{
    public string? LicensePlateId { get; set; }
}

public class DriverPersonDto
{
    public string? FirstName { get; set; }
    public string? NationalityId { get; set; }
}

public class PaymentMeansDto
{
    /// <summary>
    /// The payment means code defaults to "1". The bank account details are optional.
    /// </summary>
    public string PaymentMeansCode { get; set; } = "1";
    public string? InstructionNote { get; set; }
    public FinancialAccountDto? PayeeFinancialAccount { get; set; }
}

public class FinancialAccountDto
{
    public string? Id { get; set; }
    public string? CurrencyCode { get; set; }
    public FinancialInstitutionDto? FinancialInstitutionBranch { get; set; }
}

public class FinancialInstitutionDto
{
    public string? Name { get; set; }
    public FinancialInstitutionDetailDto? FinancialInstitution { get; set; }
}

public class FinancialInstitutionDetailDto
{
    public string? Name { get; set; }
}

public class EArchiveInfoDto
{
    /// <summary>
    /// The delivery type defaults to "ELEKTRONIK". The e-mail address is optional.
    /// </summary>
    public string DeliveryType { get; set; } = "ELEKTRONIK";
    public string? EmailAddress { get; set; }
}
