/*
 * Holds the enums for budget categories and status, cash-flow category, status and type, and
 * forecast status. Every enum here starts at 1, so 0 is not a named member. The two category enums
 * group their members in numbered bands, so a value's group can be tested by its range.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Finance
{
    /// <summary>
    /// Revenue categories are 1 and 2, expense categories 10 to 21, and capital items 30 and 31.
    /// For example, RentExpense (12) falls in the 10 to 21 band.
    /// </summary>
    public enum BudgetCategory
    {
        // Gelirler
        [Description("Satış Geliri")]
        SalesRevenue = 1,
        [Description("Diğer Gelir")]
        OtherRevenue = 2,
        
        // Giderler
        [Description("SMM")]
        CostOfGoodsSold = 10,
        [Description("Personel Gideri")]
        PersonnelExpense = 11,
        [Description("Kira Gideri")]
        RentExpense = 12,
        [Description("Enerji Gideri")]
        UtilityExpense = 13,
        [Description("Pazarlama Gideri")]
        MarketingExpense = 14,
        [Description("Bakım Gideri")]
        MaintenanceExpense = 15,
        [Description("Seyahat Gideri")]
        TravelExpense = 16,
        [Description("Ofis Gideri")]
        OfficeExpense = 17,
        [Description("Amortisman")]
        DepreciationExpense = 18,
        [Description("Faiz Gideri")]
        InterestExpense = 19,
        [Description("Vergi Gideri")]
        TaxExpense = 20,
        [Description("Diğer Gider")]
        OtherExpense = 21,
        
        // CAPEX
        [Description("Sermaye Harcaması")]
        CapitalExpenditure = 30,
        [Description("Ar-Ge")]
        ResearchDevelopment = 31,
    }

    /// <summary>
    /// Exceeded is 5 and comes after Closed (4).
    /// </summary>
    public enum BudgetStatus
    {
        [Description("Taslak")]
        Draft = 1,
        [Description("Onaylandı")]
        Approved = 2,
        [Description("Aktif")]
        Active = 3,
        [Description("Kapandı")]
        Closed = 4,
        [Description("Aşıldı")]
        Exceeded = 5,
    }

    /// <summary>
    /// Inflow categories are 1 to 6 and outflow categories 10 to 18. For example, SalaryPayment
    /// (11) is an outflow because it is 10 or above.
    /// </summary>
    public enum CashFlowCategory
    {
        // Giriş
        [Description("Satış Tahsilatı")]
        SalesCollection = 1,
        [Description("Diğer Gelir")]
        OtherIncome = 2,
        [Description("Alınan Kredi")]
        LoanReceived = 3,
        [Description("Sermaye Artışı")]
        CapitalInjection = 4,
        [Description("Faiz Geliri")]
        InterestIncome = 5,
        [Description("Alınan İade")]
        RefundReceived = 6,
        
        // Çıkış
        [Description("Satın Alma Ödemesi")]
        PurchasePayment = 10,
        [Description("Maaş Ödemesi")]
        SalaryPayment = 11,
        [Description("Vergi Ödemesi")]
        TaxPayment = 12,
        [Description("Kira Ödemesi")]
        RentPayment = 13,
        [Description("Fatura Ödemesi")]
        UtilityPayment = 14,
        [Description("Kredi Geri Ödemesi")]
        LoanRepayment = 15,
        [Description("Faiz Gideri")]
        InterestExpense = 16,
        [Description("Ekipman Alımı")]
        EquipmentPurchase = 17,
        [Description("Diğer Gider")]
        OtherExpense = 18,
    }

    /// <summary>
    /// The statuses run from Planned (1) to Cancelled (4).
    /// </summary>
    public enum CashFlowStatus
    {
        [Description("Planlı")]
        Planned = 1,
        [Description("Onaylandı")]
        Confirmed = 2,
        [Description("Tamamlandı")]
        Completed = 3,
        [Description("İptal Edildi")]
        Cancelled = 4,
    }

    /// <summary>
    /// Inflow is 1 and Outflow is 2, and no value stands for both.
    /// </summary>
    public enum CashFlowType
    {
        [Description("Giriş")]
        Inflow = 1,
        [Description("Çıkış")]
        Outflow = 2,
    }

    /// <summary>
    /// Draft is 1, so an unset ForecastStatus, which is 0, matches no member.
    /// </summary>
    public enum ForecastStatus
    {
        [Description("Taslak")]
        Draft = 1,
        [Description("Aktif")]
        Active = 2,
        [Description("Arşivlendi")]
        Archived = 3,
    }
}
