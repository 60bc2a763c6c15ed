using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.CRM
{
    /// <summary>
    /// These enums are zero-based, so an unassigned field reads as the first member, such as Call
    /// or Planned.
    /// </summary>
    public enum ActivityType
    {
        [System.ComponentModel.Description("Arama")]
        Call = 0,
        [System.ComponentModel.Description("Toplantı")]
        Meeting = 1,
        [System.ComponentModel.Description("E-Posta")]
        Email = 2,
        [System.ComponentModel.Description("Görev")]
        Task = 3,
        [System.ComponentModel.Description("Ziyaret")]
        Visit = 4,
        [System.ComponentModel.Description("Demo")]
        Demo = 5,
        [System.ComponentModel.Description("Diğer")]
        Other = 6,
    }

    /// <summary>
    /// Cancelled and Completed are both terminal-sounding values, but nothing here enforces status
    /// transitions.
    /// </summary>
    public enum ActivityStatus
    {
        [System.ComponentModel.Description("Planlandı")]
        Planned = 0,
        [System.ComponentModel.Description("İşlemde")]
        InProgress = 1,
        [System.ComponentModel.Description("Tamamlandı")]
        Completed = 2,
        [System.ComponentModel.Description("İptal Edildi")]
        Cancelled = 3,
    }

    /// <summary>
    /// Numbers rise with urgency, so ordering by the stored value sorts from low to urgent.
    /// </summary>
    public enum ActivityPriority
    {
        [System.ComponentModel.Description("Düşük")]
        Low = 0,
        [System.ComponentModel.Description("Normal")]
        Normal = 1,
        [System.ComponentModel.Description("Yüksek")]
        High = 2,
        [System.ComponentModel.Description("Acil")]
        Urgent = 3,
    }

    /// <summary>
    /// Converted and Disqualified sit at the end; inserting new members in between would shift
    /// stored numbers.
    /// </summary>
    public enum LeadStatus
    {
        [System.ComponentModel.Description("Yeni")]
        New = 0,
        [System.ComponentModel.Description("İletişime Geçildi")]
        Contacted = 1,
        [System.ComponentModel.Description("Nitelendi")]
        Qualified = 2,
        [System.ComponentModel.Description("Dönüştürüldü")]
        Converted = 3,
        [System.ComponentModel.Description("Diskalifiye")]
        Disqualified = 4,
    }

    /// <summary>
    /// Other is 6 here and 7 in CampaignType, so shared names do not imply shared values across
    /// enums.
    /// </summary>
    public enum LeadSource
    {
        [System.ComponentModel.Description("Web Sitesi")]
        Website = 0,
        [System.ComponentModel.Description("Referans")]
        Referral = 1,
        [System.ComponentModel.Description("Reklam")]
        Advertisement = 2,
        [System.ComponentModel.Description("Fuar")]
        TradeShow = 3,
        [System.ComponentModel.Description("Soğuk Arama")]
        ColdCall = 4,
        [System.ComponentModel.Description("Sosyal Medya")]
        SocialMedia = 5,
        [System.ComponentModel.Description("Diğer")]
        Other = 6,
    }

    /// <summary>
    /// Stages are numbered in pipeline order, with the two closed outcomes last.
    /// </summary>
    public enum OpportunityStage
    {
        [System.ComponentModel.Description("Araştırma")]
        Prospecting = 0,
        [System.ComponentModel.Description("Nitelendirme")]
        Qualification = 1,
        [System.ComponentModel.Description("İhtiyaç Analizi")]
        NeedsAnalysis = 2,
        [System.ComponentModel.Description("Teklif")]
        Proposal = 3,
        [System.ComponentModel.Description("Müzakere")]
        Negotiation = 4,
        [System.ComponentModel.Description("Kazanıldı")]
        ClosedWon = 5,
        [System.ComponentModel.Description("Kaybedildi")]
        ClosedLost = 6,
    }

    /// <summary>
    /// Stored as integers, so reordering members would silently change the meaning of existing
    /// rows.
    /// </summary>
    public enum CampaignType
    {
        [System.ComponentModel.Description("E-Posta")]
        Email = 0,
        [System.ComponentModel.Description("Sosyal Medya")]
        Social = 1,
        [System.ComponentModel.Description("Etkinlik")]
        Event = 2,
        [System.ComponentModel.Description("Webinar")]
        Webinar = 3,
        [System.ComponentModel.Description("Reklam")]
        Advertisement = 4,
        [System.ComponentModel.Description("Doğrudan Posta")]
        DirectMail = 5,
        [System.ComponentModel.Description("Telefonla Pazarlama")]
        Telemarketing = 6,
        [System.ComponentModel.Description("Diğer")]
        Other = 7,
    }

    /// <summary>
    /// Draft is zero, so an unset campaign status reads as Draft.
    /// </summary>
    public enum CampaignStatus
    {
        [System.ComponentModel.Description("Taslak")]
        Draft = 0,
        [System.ComponentModel.Description("Planlandı")]
        Planned = 1,
        [System.ComponentModel.Description("Aktif")]
        Active = 2,
        [System.ComponentModel.Description("Tamamlandı")]
        Completed = 3,
        [System.ComponentModel.Description("İptal Edildi")]
        Cancelled = 4,
    }
}
