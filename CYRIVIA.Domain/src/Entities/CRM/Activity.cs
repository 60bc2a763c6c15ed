/*
 * Holds the CRM enums for activities, leads, opportunities and campaigns. Each member has a
 * Turkish display label in System.ComponentModel's Description attribute. That attribute is
 * written with its global:: qualified name because the file imports only the DataAnnotations
 * namespaces. Every enum here starts at 0, so an unassigned field of any of these types reads as
 * its first member.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.CRM
{
    /// <summary>
    /// Call is 0, so an activity whose type is never set reads as Call.
    /// </summary>
    public enum ActivityType
    {
        [global::System.ComponentModel.Description("Arama")]
        Call = 0,
        [global::System.ComponentModel.Description("Toplantı")]
        Meeting = 1,
        [global::System.ComponentModel.Description("E-Posta")]
        Email = 2,
        [global::System.ComponentModel.Description("Görev")]
        Task = 3,
        [global::System.ComponentModel.Description("Ziyaret")]
        Visit = 4,
        [global::System.ComponentModel.Description("Demo")]
        Demo = 5,
        [global::System.ComponentModel.Description("Diğer")]
        Other = 6,
    }

    /// <summary>
    /// The statuses are numbered in the order Planned, InProgress, Completed, Cancelled. The
    /// default is Planned.
    /// </summary>
    public enum ActivityStatus
    {
        [global::System.ComponentModel.Description("Planlandı")]
        Planned = 0,
        [global::System.ComponentModel.Description("İşlemde")]
        InProgress = 1,
        [global::System.ComponentModel.Description("Tamamlandı")]
        Completed = 2,
        [global::System.ComponentModel.Description("İptal Edildi")]
        Cancelled = 3,
    }

    /// <summary>
    /// The numbers rise from Low (0) to Urgent (3), so comparing the numbers ranks priorities. An
    /// unset priority reads as Low, not Normal.
    /// </summary>
    public enum ActivityPriority
    {
        [global::System.ComponentModel.Description("Düşük")]
        Low = 0,
        [global::System.ComponentModel.Description("Normal")]
        Normal = 1,
        [global::System.ComponentModel.Description("Yüksek")]
        High = 2,
        [global::System.ComponentModel.Description("Acil")]
        Urgent = 3,
    }

    /// <summary>
    /// New is 0, so a lead whose status is never set reads as New.
    /// </summary>
    public enum LeadStatus
    {
        [global::System.ComponentModel.Description("Yeni")]
        New = 0,
        [global::System.ComponentModel.Description("İletişime Geçildi")]
        Contacted = 1,
        [global::System.ComponentModel.Description("Nitelendi")]
        Qualified = 2,
        [global::System.ComponentModel.Description("Dönüştürüldü")]
        Converted = 3,
        [global::System.ComponentModel.Description("Diskalifiye")]
        Disqualified = 4,
    }

    /// <summary>
    /// Other is 6 here and also 6 in ActivityType. The two are separate types, so moving a value
    /// between them needs a cast.
    /// </summary>
    public enum LeadSource
    {
        [global::System.ComponentModel.Description("Web Sitesi")]
        Website = 0,
        [global::System.ComponentModel.Description("Referans")]
        Referral = 1,
        [global::System.ComponentModel.Description("Reklam")]
        Advertisement = 2,
        [global::System.ComponentModel.Description("Fuar")]
        TradeShow = 3,
        [global::System.ComponentModel.Description("Soğuk Arama")]
        ColdCall = 4,
        [global::System.ComponentModel.Description("Sosyal Medya")]
        SocialMedia = 5,
        [global::System.ComponentModel.Description("Diğer")]
        Other = 6,
    }

    /// <summary>
    /// ClosedWon (5) and ClosedLost (6) come after all the other stages. A stage below 5 is
    /// therefore one of the five stages before either closed result.
    /// </summary>
    public enum OpportunityStage
    {
        [global::System.ComponentModel.Description("Araştırma")]
        Prospecting = 0,
        [global::System.ComponentModel.Description("Nitelendirme")]
        Qualification = 1,
        [global::System.ComponentModel.Description("İhtiyaç Analizi")]
        NeedsAnalysis = 2,
        [global::System.ComponentModel.Description("Teklif")]
        Proposal = 3,
        [global::System.ComponentModel.Description("Müzakere")]
        Negotiation = 4,
        [global::System.ComponentModel.Description("Kazanıldı")]
        ClosedWon = 5,
        [global::System.ComponentModel.Description("Kaybedildi")]
        ClosedLost = 6,
    }

    /// <summary>
    /// Other is 7 here, one higher than Other in ActivityType and LeadSource.
    /// </summary>
    public enum CampaignType
    {
        [global::System.ComponentModel.Description("E-Posta")]
        Email = 0,
        [global::System.ComponentModel.Description("Sosyal Medya")]
        Social = 1,
        [global::System.ComponentModel.Description("Etkinlik")]
        Event = 2,
        [global::System.ComponentModel.Description("Webinar")]
        Webinar = 3,
        [global::System.ComponentModel.Description("Reklam")]
        Advertisement = 4,
        [global::System.ComponentModel.Description("Doğrudan Posta")]
        DirectMail = 5,
        [global::System.ComponentModel.Description("Telefonla Pazarlama")]
        Telemarketing = 6,
        [global::System.ComponentModel.Description("Diğer")]
        Other = 7,
    }

    /// <summary>
    /// Draft is 0 and is a separate value from Planned (1). An unset campaign status reads as
    /// Draft.
    /// </summary>
    public enum CampaignStatus
    {
        [global::System.ComponentModel.Description("Taslak")]
        Draft = 0,
        [global::System.ComponentModel.Description("Planlandı")]
        Planned = 1,
        [global::System.ComponentModel.Description("Aktif")]
        Active = 2,
        [global::System.ComponentModel.Description("Tamamlandı")]
        Completed = 3,
        [global::System.ComponentModel.Description("İptal Edildi")]
        Cancelled = 4,
    }
}
