/*
 * Carries customer discount rules between layers. CustomerDiscountDto and CustomerDiscountTierDto
 * are the read shape, pairing each enum with a text field for display. The create and update DTOs
 * are input shapes that nest tier rows in a Tiers list, so each tier belongs to its rule by
 * containment. AppliedDiscountDto reports a price before and after discounting, with three
 * numbered steps and one row per applied tier. The exclusion DTOs describe a per-customer block
 * narrowed by ExclusionScope, with optional product or category ids.
 */
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.DTOs.Sales;

/// <summary>
/// Müşteri Vadeli İndirim DTO
/// </summary>
public class CustomerDiscountDto
{
    public int Id { get; set; }
    public int CustomerId { get; set; }

    // İlişkili bilgiler
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerCode { get; set; }

    public CustomerDiscountType DiscountType { get; set; }
    /// <summary>
    /// Display form of DiscountType; compare the enum, show the text.
    /// </summary>
    public string DiscountTypeText { get; set; } = string.Empty;

    /// <summary>
    /// Product and category ids are both nullable, so a rule can carry either, both or neither.
    /// Nothing in this class ties them to DiscountType.
    /// </summary>
    public int? ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }

    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }

    public DiscountCascadeStrategy CascadeStrategy { get; set; }
    public string CascadeStrategyText { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike the three step percentages below, which are plain decimals and default to 0
    /// when not set.
    /// </summary>
    public decimal? MaxDiscountPercentage { get; set; }

    /// <summary>İlk indirim yüzdesi</summary>
    public decimal Discount1Percentage { get; set; }
    /// <summary>Vade farkı / Faiz indirimi yüzdesi</summary>
    public decimal Discount2Percentage { get; set; }
    /// <summary>Rutin/Promosyon indirimi yüzdesi</summary>
    public decimal Discount3Percentage { get; set; }

    /// <summary>
    /// Either bound can be null on its own, so a quantity range may be open at one end.
    /// </summary>
    public decimal? MinQuantity { get; set; }
    public decimal? MaxQuantity { get; set; }
    /// <summary>
    /// EffectiveDate always holds a value, while ExpiryDate may be null, leaving the rule with no
    /// end date in this DTO.
    /// </summary>
    public DateTime EffectiveDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public bool IsActive { get; set; }
    public int Priority { get; set; }
    public string? Description { get; set; }

    // Kademeli indirimler
    /// <summary>Seçili stratejiye ait kademeler (Tiers koleksiyonu)</summary>
    public List<CustomerDiscountTierDto> Tiers { get; set; } = new();

    /// <summary>
    /// Audit fields; ModifiedDate and ModifiedBy stay null until a change is recorded.
    /// </summary>
    public DateTime CreatedDate { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public int? ModifiedBy { get; set; }
}

/// <summary>
/// Müşteri Vadeli İndirim Kademe DTO
/// </summary>
public class CustomerDiscountTierDto
{
    public int Id { get; set; }
    public int DiscountId { get; set; }
    public int TierSequence { get; set; }
    public decimal DiscountPercentage { get; set; }
    public string? TierName { get; set; }
}

/// <summary>
/// Kademe oluşturma/güncelleme DTO
/// </summary>
public class CreateCustomerDiscountTierDto
{
    /// <summary>
    /// Has no Id or DiscountId, because tiers are sent nested inside a create or update DTO, which
    /// supplies the parent rule.
    /// </summary>
    public int TierSequence { get; set; }
    public decimal DiscountPercentage { get; set; }
    public string? TierName { get; set; }
}

/// <summary>
/// Müşteri Vadeli İndirim oluşturma DTO
/// </summary>
public class CreateCustomerDiscountDto
{
    /// <summary>
    /// Only the create DTO carries CustomerId; UpdateCustomerDiscountDto has none, so an update
    /// sends no customer.
    /// </summary>
    public int CustomerId { get; set; }
    public CustomerDiscountType DiscountType { get; set; }
    public int? ProductId { get; set; }
    public int? CategoryId { get; set; }

    /// <summary>Kademeli indirim uygulama stratejisi</summary>
    public DiscountCascadeStrategy CascadeStrategy { get; set; } = DiscountCascadeStrategy.Multiplicative;
    /// <summary>
    /// Same optional cap as on the read DTO; null sends no cap.
    /// </summary>
    public decimal? MaxDiscountPercentage { get; set; }

    /// <summary>İlk indirim yüzdesi (Tier 1 / mevcut indirim)</summary>
    public decimal Discount1Percentage { get; set; }
    /// <summary>Vade farkı / Faiz indirimi yüzdesi</summary>
    public decimal Discount2Percentage { get; set; }
    /// <summary>Rutin/Promosyon indirimi yüzdesi</summary>
    public decimal Discount3Percentage { get; set; }

    public decimal? MinQuantity { get; set; }
    public decimal? MaxQuantity { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int Priority { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Starts as an empty list, so a rule without tiers sends an empty collection rather than null.
    /// </summary>
    public List<CreateCustomerDiscountTierDto> Tiers { get; set; } = new();
}

/// <summary>
/// Müşteri Vadeli İndirim güncelleme DTO
/// </summary>
public class UpdateCustomerDiscountDto
{
    /// <summary>
    /// Mirrors the create DTO's fields except CustomerId, and adds IsActive.
    /// </summary>
    public CustomerDiscountType DiscountType { get; set; }
    public int? ProductId { get; set; }
    public int? CategoryId { get; set; }

    /// <summary>
    /// Also defaults to Multiplicative, so a client that omits the strategy still sends that value.
    /// </summary>
    public DiscountCascadeStrategy CascadeStrategy { get; set; } = DiscountCascadeStrategy.Multiplicative;

    public decimal? MaxDiscountPercentage { get; set; }
    public decimal Discount1Percentage { get; set; }
    public decimal Discount2Percentage { get; set; }
    public decimal Discount3Percentage { get; set; }

    public decimal? MinQuantity { get; set; }
    public decimal? MaxQuantity { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// IsActive exists only here and on the read DTO; a newly created rule cannot set it through
    /// CreateCustomerDiscountDto.
    /// </summary>
    public bool IsActive { get; set; }
    public int Priority { get; set; }
    public string? Description { get; set; }

    public List<CreateCustomerDiscountTierDto> Tiers { get; set; } = new();
}

/// <summary>
/// Uygulanan indirim detayı (indirim uygulama servisinden dönen sonuç)
/// </summary>
public class AppliedDiscountDto
{
    /// <summary>
    /// OriginalPrice and FinalPrice bracket the whole calculation, and the two totals summarise
    /// every step between them.
    /// </summary>
    public decimal OriginalPrice { get; set; }
    public decimal FinalPrice { get; set; }
    public decimal TotalDiscountAmount { get; set; }
    public decimal TotalDiscountPercentage { get; set; }

    /// <summary>
    /// Each numbered step holds a percentage, an amount and the price after that step. All are
    /// nullable, so an unset step reads as null rather than zero.
    /// </summary>
    public decimal? Discount1Percentage { get; set; }
    public decimal? Discount1Amount { get; set; }
    public decimal? AfterDiscount1 { get; set; }

    public decimal? Discount2Percentage { get; set; }
    public decimal? Discount2Amount { get; set; }
    public decimal? AfterDiscount2 { get; set; }

    public decimal? Discount3Percentage { get; set; }
    public decimal? Discount3Amount { get; set; }
    public decimal? AfterDiscount3 { get; set; }

    /// <summary>
    /// Records which strategy produced the figures in this result.
    /// </summary>
    public DiscountCascadeStrategy CascadeStrategy { get; set; }
    public List<AppliedDiscountTierDto> AppliedTiers { get; set; } = new();
    /// <summary>
    /// İndirimin hangi katmandan geldiği.
    /// </summary>
    public string DiscountSource { get; set; } = string.Empty;
}

/// <summary>
/// Uygulanan kademe detayı
/// </summary>
public class AppliedDiscountTierDto
{
    /// <summary>
    /// Repeats TierSequence and TierName from the tier definition, so an applied row can be matched
    /// back to its tier.
    /// </summary>
    public int TierSequence { get; set; }
    public string? TierName { get; set; }
    public decimal DiscountPercentage { get; set; }
    /// <summary>
    /// BeforePrice, DiscountAmount and AfterPrice are stored values, not computed here, so they
    /// hold whatever the applying service wrote.
    /// </summary>
    public decimal BeforePrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal AfterPrice { get; set; }
}

/// <summary>
/// Müşteri Vadeli İndirim Hariç Tutma DTO
/// </summary>
public class CustomerDiscountExclusionDto
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>
    /// ScopeText is the display form of Scope. ProductId and CategoryId below are the targets the
    /// scope may point to.
    /// </summary>
    public ExclusionScope Scope { get; set; }
    public string ScopeText { get; set; } = string.Empty;
    public int? ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? Reason { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedDate { get; set; }
    public int? CreatedBy { get; set; }
}

/// <summary>
/// Müşteri Vadeli İndirim Hariç Tutma oluşturma DTO
/// </summary>
public class CreateCustomerDiscountExclusionDto
{
    /// <summary>
    /// Id, IsActive and the audit fields are absent here; they exist only on the stored record
    /// shape, CustomerDiscountExclusionDto.
    /// </summary>
    public int CustomerId { get; set; }
    /// <summary>
    /// All is the default, so a bare exclusion blocks every discount for the customer.
    /// </summary>
    public ExclusionScope Scope { get; set; } = ExclusionScope.All;
    /// <summary>Scope=SpecificProduct ise dolu; diğer scope'larda null</summary>
    public int? ProductId { get; set; }
    /// <summary>Scope=SpecificCategory ise dolu; diğer scope'larda null</summary>
    public int? CategoryId { get; set; }
    /// <summary>
    /// DateTime.Today is read when the object is constructed, so the default is midnight of that
    /// local day.
    /// </summary>
    public DateTime EffectiveDate { get; set; } = DateTime.Today;
    public DateTime? ExpiryDate { get; set; }
    public string? Reason { get; set; }
}
