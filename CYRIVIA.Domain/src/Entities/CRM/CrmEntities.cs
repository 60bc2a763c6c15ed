/*
 * Defines the CRM records (leads, opportunities, campaigns and activities), all plain data with no
 * behaviour. An opportunity can point to the lead it came from and to a campaign, and an activity
 * can point to a customer, a lead and an opportunity at once. Users are reached through
 * AssignedToId with a matching navigation property, while a campaign's OwnerId has none. Status,
 * stage, source and type enums hold their zero value unless set.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.System;

namespace CYRIVIA.Domain.Entities.CRM;

/// <summary>
/// Satış adayı (lead): firma/iletişim bilgisi, kaynağı, durumu ve sorumlusu.
/// </summary>
public class Lead : BaseEntity
{
    /// <summary>
    /// LeadCode starts as an empty string rather than null, so a new lead is never missing the
    /// value before a code is assigned.
    /// </summary>
    public string LeadCode { get; set; } = string.Empty;
    public string? Subject { get; set; }
    public string? CompanyName { get; set; }
    public string? ContactName { get; set; }
    public string? ContactTitle { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Website { get; set; }
    public string? Address { get; set; }
    public int? CityId { get; set; }
    public virtual City? City { get; set; }
    public int? CountryId { get; set; }
    public virtual Country? Country { get; set; }
    public string? Industry { get; set; }
    public int? EmployeeCount { get; set; }
    public decimal? AnnualRevenue { get; set; }
    public LeadSource Source { get; set; }
    public LeadStatus Status { get; set; }
    /// <summary>
    /// Score is a plain integer with no range check here.
    /// </summary>
    public int Score { get; set; }
    public int? CampaignId { get; set; }
    public virtual Campaign? Campaign { get; set; }
    public int? AssignedToId { get; set; }
    public virtual User? AssignedTo { get; set; }
    public DateTime? NextFollowUpDate { get; set; }
    public DateTime? LastContactDate { get; set; }
    /// <summary>
    /// ConvertedDate is stored on its own; nothing here ties it to Status or creates an
    /// opportunity.
    /// </summary>
    public DateTime? ConvertedDate { get; set; }
    public string? Description { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Satış fırsatı: müşteri, tutar, olasılık ve aşama.
/// </summary>
public class Opportunity : BaseEntity
{
    public string OpportunityCode { get; set; } = string.Empty;
    public string OpportunityName { get; set; } = string.Empty;
    /// <summary>
    /// CustomerId and LeadId are both optional and unchecked, so an opportunity may have either,
    /// both or neither.
    /// </summary>
    public int? CustomerId { get; set; }
    public virtual BusinessPartner? Customer { get; set; }
    public int? LeadId { get; set; }
    public virtual Lead? Lead { get; set; }
    public int? CampaignId { get; set; }
    public virtual Campaign? Campaign { get; set; }
    public decimal Amount { get; set; }
    public int? CurrencyId { get; set; }
    public virtual Currency? Currency { get; set; }
    /// <summary>
    /// Probability is a decimal with no bounds enforced in this class.
    /// </summary>
    public decimal Probability { get; set; }
    public OpportunityStage Stage { get; set; }
    public DateTime? ExpectedCloseDate { get; set; }
    public DateTime? ActualCloseDate { get; set; }
    public int? AssignedToId { get; set; }
    public virtual User? AssignedTo { get; set; }
    public string? NextStep { get; set; }
    public string? CompetitorInfo { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Pazarlama kampanyası: tür, durum, tarih aralığı, bütçe ve gelir.
/// </summary>
public class Campaign : BaseEntity
{
    public string CampaignCode { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public CampaignType Type { get; set; }
    public CampaignStatus Status { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// Budgeted and actual cost and revenue are all nullable, so a campaign may be saved before any
    /// figures are known.
    /// </summary>
    public decimal? BudgetedCost { get; set; }
    public decimal? ActualCost { get; set; }
    public decimal? ExpectedRevenue { get; set; }
    public decimal? ActualRevenue { get; set; }
    public string? Objective { get; set; }
    public string? TargetAudience { get; set; }
    /// <summary>
    /// OwnerId has no navigation property, unlike AssignedToId on the other CRM records.
    /// </summary>
    public int? OwnerId { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// CRM aktivitesi (arama, toplantı, görev …): ilgili müşteri/aday/fırsat, plan ve gerçekleşme.
/// </summary>
public class Activity : BaseEntity
{
    public string ActivityCode { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public ActivityType Type { get; set; }
    public ActivityStatus Status { get; set; }
    public ActivityPriority Priority { get; set; }
    /// <summary>
    /// These three links are independent and optional, and nothing requires an activity to
    /// reference any of them.
    /// </summary>
    public int? CustomerId { get; set; }
    public virtual BusinessPartner? Customer { get; set; }
    public int? LeadId { get; set; }
    public virtual Lead? Lead { get; set; }
    public int? OpportunityId { get; set; }
    public virtual Opportunity? Opportunity { get; set; }
    public int? AssignedToId { get; set; }
    public virtual User? AssignedTo { get; set; }
    public DateTime? ScheduledStart { get; set; }
    public DateTime? ScheduledEnd { get; set; }
    public DateTime? ActualStart { get; set; }
    public DateTime? ActualEnd { get; set; }
    /// <summary>
    /// DurationMinutes is stored separately from the start and end times and is not derived from
    /// them here.
    /// </summary>
    public int? DurationMinutes { get; set; }
    public string? Location { get; set; }
    public string? Outcome { get; set; }
    public string? Description { get; set; }
}
