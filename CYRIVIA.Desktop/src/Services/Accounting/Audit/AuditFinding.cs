/*
 * Findings are immutable records that carry a rule, a severity, document and voucher references,
 * amounts and an optional navigation target, and AuditNavigator.GitAsync turns that target into a
 * screen change. GitAsync resolves MainViewModel from the given service provider and dispatches on
 * the target's Kind. Id-based kinds open an edit screen or the checks screen for that record, the
 * statement kind opens by account code, and the posting and period kinds run parameterless
 * commands. Navigation only opens screens and changes no data.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.Services.Accounting.Audit;

/// <summary>
/// Muhasebe denetiminin tek bir bulgusu: kural, önem derecesi, ilgili belge/fiş
/// bilgileri, tutarlar, önerilen aksiyon metni ve gezinme hedefi.
/// </summary>
public sealed class AuditFinding
{
    public string RuleCode { get; init; } = string.Empty;
    public string RuleName { get; init; } = string.Empty;
    public AuditSeverity Severity { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; }

    public string? DocumentKind { get; init; }
    public int? DocumentId { get; init; }
    public string? DocumentNumber { get; init; }
    public DateTime? DocumentDate { get; init; }
    public string? PartnerName { get; init; }
    public int? VoucherId { get; init; }
    public string? VoucherNumber { get; init; }
    public decimal? Amount { get; init; }

    /// <summary>
    /// These values are stored exactly as given; nothing here derives Variance from Amount and
    /// CounterAmount.
    /// </summary>
    public decimal? CounterAmount { get; init; }
    public decimal? Variance { get; init; }
    public string? AccountCode { get; init; }
    public string? AccountName { get; init; }
    /// <summary>
    /// Salt gösterim metni — otomatik fiş üretilmez.
    /// </summary>
    public string? SuggestedAction { get; init; }
    /// <summary>
    /// When this is null, GitAsync returns at once and opens nothing.
    /// </summary>
    public AuditNavigationTarget? NavigationTarget { get; init; }

    /// <summary>
    /// True only for Kritik; every other severity reads as non-critical.
    /// </summary>
    public bool IsCritical => Severity == AuditSeverity.Kritik;
}

public static class AuditNavigator
{
    /// <summary>
    /// Bir bulgunun gezinme hedefine göre doğru ekranı açar. <b>Hiçbir veri
    /// değiştirmez</b>: yalnız mevcut Düzenle/Gör ekranlarını açar.
    /// </summary>
    public static async System.Threading.Tasks.Task GitAsync(
        IServiceProvider sp, AuditNavigationTarget? hedef)
    {
        // A null target does nothing, and no service is resolved.
        if (hedef is null) return;

        // GetRequiredService throws if MainViewModel is not registered. It is resolved again on
        // every call.
        var mvm = sp.GetRequiredService<CYRIVIA.Desktop.ViewModels.MainViewModel>();
        // A kind with no case here falls through silently without navigating.
        switch (hedef.Kind)
        {
            case AuditNavigationKind.YevmiyeFisi:
                // Ids of 0 or below are skipped, so a target with Id 0 does nothing. The same
                // guard is used by every Id-based case.
                if (hedef.Id > 0)
                    await mvm.NavigateToEditLedgerTransaction(hedef.Id);
                break;
            case AuditNavigationKind.SatisFaturasi:
                if (hedef.Id > 0)
                    await mvm.NavigateToEditSalesInvoice(hedef.Id);
                break;
            case AuditNavigationKind.AlisFaturasi:
                if (hedef.Id > 0)
                    await mvm.NavigateToEditPurchaseInvoice(hedef.Id);
                break;
            case AuditNavigationKind.Irsaliye:
                if (hedef.Id > 0)
                    await mvm.NavigateToEditDeliveryNote(hedef.Id);
                break;
            case AuditNavigationKind.MalKabul:
                if (hedef.Id > 0)
                    await mvm.NavigateToEditGoodsReceipt(hedef.Id);
                break;
            case AuditNavigationKind.TahsilatMakbuzu:
                if (hedef.Id > 0)
                    await mvm.NavigateToEditPaymentReceiptForm(hedef.Id);
                break;
            case AuditNavigationKind.GiderFisi:
                if (hedef.Id > 0)
                    await mvm.NavigateToEditExpenseVoucherForm(hedef.Id);
                break;
            case AuditNavigationKind.Cek:
                // Unlike the other Id cases, this opens the checks screen focused on the check
                // rather than an edit form.
                if (hedef.Id > 0)
                    await mvm.NavigateToChecksForCheck(hedef.Id);
                break;
            case AuditNavigationKind.StokSayimi:
                if (hedef.Id > 0)
                    await mvm.NavigateToEditStockCount(hedef.Id);
                break;
            case AuditNavigationKind.HesapEkstresi:
                // This kind navigates by account code, not Id, so a blank or whitespace Code does
                // nothing.
                if (!string.IsNullOrWhiteSpace(hedef.Code))
                    await mvm.NavigateToAccountLedgerStatementForCode(hedef.Code);
                break;
            case AuditNavigationKind.MuhasebelestirEkrani:
                // These commands ignore both Id and Code, receive a null parameter and are not
                // awaited.
                mvm.NavigateToPostingCommand.Execute(null);
                break;
            case AuditNavigationKind.MuhasebeDonemleri:
                mvm.NavigateToAccountingPeriodsCommand.Execute(null);
                break;
        }
    }
}
