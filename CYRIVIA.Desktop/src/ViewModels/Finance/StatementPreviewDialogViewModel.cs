/*
 * Defines the row and helper models for a statement preview: each StatementLineItem is one
 * statement line carrying amounts, due and overdue state, order, invoice, delivery and e-document
 * fields, plus a Chain of linked document steps. Display properties are computed from the stored
 * values on each read. SourceType picks the icon and colours, TransactionType refines financial
 * rows, and the Chain list feeds the summary and tooltip text. ChainItem maps its StatusText to
 * badge colours, TransactionTypeStat holds period and all-time totals per type, and
 * TransactionTypeFilterItem is an observable, selectable filter entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CYRIVIA.Domain.Entities.Finance;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Plain settable data with no validation. RunningBalance, OpenAmount and the overdue flags are
/// stored as given and never recalculated from the debit and credit amounts.
/// </summary>
public class StatementLineItem
{
    public int Id { get; set; }
    public int RowNumber { get; set; }
    public DateTime TransactionDate { get; set; }

    /// <summary>Siralama ve gruplama icin kullanilan zaman bilgisi (saat dahil).</summary>
    public DateTime? SiraZamani { get; set; }

    /// <summary>Son odeme tarihi — Vade Takip Formu icin.</summary>
    public DateTime? DueDate { get; set; }

    public string TransactionNumber { get; set; } = string.Empty;
    public string TransactionTypeText { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    public CurrentTransactionType TransactionType { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public string? DocumentNumber { get; set; }

    public int? SourceDocumentId { get; set; }

    public string CurrencyCode { get; set; } = "TRY";
    /// <summary>
    /// The defaults describe a line in TRY at rate 1, so a line built without currency data reads
    /// as local currency.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1.0000m;

    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal RunningBalance { get; set; }

    public decimal OpenAmount { get; set; }
    public bool IsClosed { get; set; }

    public int? DaysOverdue { get; set; }
    public bool IsOverdue { get; set; }
    public bool IsApproachingDue { get; set; }
    public bool IsDevir { get; set; }
    public string StatusText { get; set; } = string.Empty;

    // Order line alanlari
    public decimal TotalAmount { get; set; }
    public bool IsFullyInvoiced { get; set; }
    public bool IsFullyShipped { get; set; }
    public decimal ShippedPercentage { get; set; }
    public decimal InvoicedPercentage { get; set; }

    // Invoice line alanlari
    public string? PaymentStatusText { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal RemainingAmount { get; set; }

    // Delivery note line alanlari
    public string? CarrierInfo { get; set; }

    // EDocument alanlari
    public string? EDocumentStatus { get; set; }
    public string? EDocumentStatusText { get; set; }
    public string? EDocumentUUID { get; set; }
    public bool HasEDocument { get; set; }

    // Zincir (chain) alanlari
    public string? RelatedOrderNumber { get; set; }
    public string? RelatedInvoiceNumber { get; set; }
    public string? RelatedDeliveryNoteNumber { get; set; }

    // Sube alani — Mutabakat/Hesap Ekstresi "Şubeye göre dök" toggle'i
    public int? CustomerBranchId { get; set; }
    public string? BranchName { get; set; }

    // Navigation/security için kaynak belge ID'leri (Chain listesi dışındaki doğrudan bağ alanları)
    public int? LinkedOrderId { get; set; }
    public int? LinkedDeliveryNoteId { get; set; }
    public int? LinkedGoodsReceiptId { get; set; }

    /// <summary>
    /// Chain starts as an empty list, so these properties return false or an empty string unless
    /// Chain is set to null, in which case reading them throws.
    /// </summary>
    public bool HasChain => Chain.Count > 0;
    /// <summary>
    /// Joins steps with two spaces, a pipe and two spaces, showing Number when present and
    /// StatusText otherwise; Label "SİP" with Number "S-1" and Label "FAT" with no number but
    /// StatusText "Taslak" give "SİP: S-1  |  FAT: Taslak".
    /// </summary>
    public string ChainSummary => Chain.Count == 0 ? string.Empty
        : string.Join("  |  ", Chain.Select(c => string.IsNullOrEmpty(c.Number)
            ? $"{c.Label}: {c.StatusText}"
            : $"{c.Label}: {c.Number}"));
    /// <summary>
    /// Puts one step per line using FullLabel, and shows the status in parentheses after a number;
    /// the same two steps give "Sipariş: S-1 (Taslak)" and "Fatura: Taslak".
    /// </summary>
    public string ChainToolTip => Chain.Count == 0 ? string.Empty
        : string.Join("\n", Chain.Select(c => string.IsNullOrEmpty(c.Number)
            ? $"{c.FullLabel}: {c.StatusText}"
            : $"{c.FullLabel}: {c.Number} ({c.StatusText})"));

    // Icon helpers
    public bool IsPaymentLine => SourceType == "CARI_HAREKET" &&
        (TransactionType == CurrentTransactionType.Collection || TransactionType == CurrentTransactionType.Payment);
    /// <summary>
    /// Like the other Is*Line flags, this tests only SourceType; IsPaymentLine above also needs
    /// TransactionType to be Collection or Payment.
    /// </summary>
    public bool IsOrderLine => SourceType is "SIPARIS" or "SATIN_ALMA_SIPARISI";
    public bool IsDeliveryNoteLine => SourceType is "IRSALIYE" or "MAL_KABUL";
    public bool IsInvoiceLine => SourceType == "FATURA";
    public bool IsReturnLine => SourceType == "IADE";
    public bool IsFinancialLine => SourceType == "CARI_HAREKET";
    /// <summary>
    /// Only a "CARI_HAREKET" row looks at TransactionType, and any unlisted SourceType gets the
    /// generic document icon. The IsDevir flag is not read here; only SourceType "DEVIR" selects
    /// its icon.
    /// </summary>
    public string IconKind => SourceType switch
    {
        "DEVIR" => "BankTransferIn",
        "SIPARIS" or "SATIN_ALMA_SIPARISI" => "CartOutline",
        "IRSALIYE" or "MAL_KABUL" => "TruckDeliveryOutline",
        "FATURA" => "ReceiptTextOutline",
        "IADE" => "UndoVariant",
        "CARI_HAREKET" => TransactionType switch
        {
            CurrentTransactionType.Collection or CurrentTransactionType.Payment => "CashMultiple",
            CurrentTransactionType.SalesInvoice or CurrentTransactionType.PurchaseInvoice => "ReceiptTextOutline",
            _ => "SwapHorizontal"
        },
        _ => "FileDocumentOutline"
    };
    /// <summary>
    /// A "CARI_HAREKET" invoice-type row gets the receipt icon from IconKind but keeps the neutral
    /// grey background, because the colour here depends only on IsPaymentLine.
    /// </summary>
    public string IconBackground => SourceType switch
    {
        "DEVIR" => "#E2E8F0",
        "SIPARIS" or "SATIN_ALMA_SIPARISI" => "#DBEAFE",
        "IRSALIYE" or "MAL_KABUL" => "#FEF3C7",
        "FATURA" => "#EDE9FE",
        "IADE" => "#FFE4E6",
        "CARI_HAREKET" => IsPaymentLine ? "#DCFCE7" : "#F1F5F9",
        _ => "#F1F5F9"
    };
    /// <summary>
    /// Each case pairs with the same case in IconBackground, so a new SourceType should be added to
    /// IconKind, IconBackground and IconForeground together.
    /// </summary>
    public string IconForeground => SourceType switch
    {
        "DEVIR" => "#334155",
        "SIPARIS" or "SATIN_ALMA_SIPARISI" => "#1D4ED8",
        "IRSALIYE" or "MAL_KABUL" => "#B45309",
        "FATURA" => "#7C3AED",
        "IADE" => "#DC2626",
        "CARI_HAREKET" => IsPaymentLine ? "#15803D" : "#64748B",
        _ => "#64748B"
    };

    // EDocument badge stilleri
    public string EDocumentBadgeBackground => EDocumentStatus switch
    {
        "Sent" or "Pending" => "#DBEAFE",
        "Approved" or "Received" => "#DCFCE7",
        "Rejected" => "#FEE2E2",
        _ => "#F1F5F9"
    };
    /// <summary>
    /// A null or unrecognized EDocumentStatus falls to the grey default, as in the background
    /// switch above.
    /// </summary>
    public string EDocumentBadgeForeground => EDocumentStatus switch
    {
        "Sent" or "Pending" => "#1D4ED8",
        "Approved" or "Received" => "#15803D",
        "Rejected" => "#DC2626",
        _ => "#64748B"
    };

    /// <summary>
    /// Because the default is "CARI_HAREKET", a line whose source is never set counts as a
    /// financial line, and its icon then follows TransactionType.
    /// </summary>
    public string SourceType { get; set; } = "CARI_HAREKET";
    public bool IsFinancialTransaction { get; set; } = true;
    public List<ChainItem> Chain { get; set; } = new();
}

/// <summary>
/// One step in a line's document chain. IsNavigable needs both an EntityId and a non-empty
/// EntityType.
/// </summary>
public class ChainItem
{
    public string Label { get; set; } = "";
    public string? Number { get; set; }
    /// <summary>
    /// The "—" default is a listed case in both StatusBg and StatusFg, so a step with no status
    /// gets the neutral badge instead of falling through.
    /// </summary>
    public string StatusText { get; set; } = "—";
    public DateTime? Date { get; set; }
    public bool IsSelf { get; set; }
    /// <summary>
    /// StatusBg uses fixed hex values, while StatusFg passes a brush key and a hex literal to
    /// ThemeColorHelper.ResolveHex for every case except "Taslak", which is a fixed hex value.
    /// </summary>
    public string DotColor { get; set; } = "#9CA3AF";
    public string Description { get; set; } = "";

    /// <summary>Navigasyon icin entity ID (null = navigasyon yok).</summary>
    public int? EntityId { get; set; }
    /// <summary>Navigasyon icin entity turu: CYRIVIA.Desktop.CrmEntityTypes.Siparis/Irsaliye/CariHareket vb.</summary>
    public string EntityType { get; set; } = "";
    /// <summary>EntityId dolu ve tipi bilinen ise true.</summary>
    public bool IsNavigable => EntityId.HasValue && !string.IsNullOrEmpty(EntityType);

    /// <summary>Xaml'da kisa durum rozeti metni: Number varsa onu, yoksa StatusText gosterilir.</summary>
    public string DisplayText => string.IsNullOrEmpty(Number) ? StatusText : Number;

    /// <summary>Zincir adimi icin Turkce tam degisim: "SİP"/"İRS"/"FAT"/"M.KAB" -> "Sipariş"/"İrsaliye"/"Fatura"/"Mal Kabul".</summary>
    public string FullLabel => Label switch
    {
        "SİP" => "Sipariş",
        "İRS" => "İrsaliye",
        "FAT" => "Fatura",
        "M.KAB" => "Mal Kabul",
        _ => Label
    };

    /// <summary>StatusText'e gore status badge arka plan rengi (hex).</summary>
    public string StatusBg => StatusText switch
    {
        "Teslim Edildi" or "Teslim Alındı" or "Ödendi" or "Onaylandı" or "Tamamlandı" => "#DCFCE7",
        "Gönderildi" or "Sevk Edildi" or "Kısmi Kabul" or "Kısmi Ödendi" or "İşlemde" => "#DBEAFE",
        "Taslak" => "#FEF3C7",
        "Beklemede" or "—" or "Ödenmedi" => "#F1F5F9",
        "Vadesi Geçmiş" or "Reddedildi" or "İptal" => "#FEE2E2",
        _ => "#F1F5F9",
    };

    /// <summary>StatusText'e gore status badge yazi rengi (hex).</summary>
    public string StatusFg => StatusText switch
    {
        "Teslim Edildi" or "Teslim Alındı" or "Ödendi" or "Onaylandı" or "Tamamlandı" => Helpers.ThemeColorHelper.ResolveHex("SuccessDarkBrush", "#15803D"),
        "Gönderildi" or "Sevk Edildi" or "Kısmi Kabul" or "Kısmi Ödendi" or "İşlemde" => Helpers.ThemeColorHelper.ResolveHex("InfoBrush", "#1D4ED8"),
        "Taslak" => "#B45309",
        "Beklemede" or "—" or "Ödenmedi" => Helpers.ThemeColorHelper.ResolveHex("TextSecondaryBrush", "#94A3B8"),
        "Vadesi Geçmiş" or "Reddedildi" or "İptal" => Helpers.ThemeColorHelper.ResolveHex("DangerBrush", "#DC2626"),
        _ => Helpers.ThemeColorHelper.ResolveHex("TextSecondaryBrush", "#94A3B8"),
    };
}

/// <summary>
/// Per-type counts and debit and credit sums for the selected period and for all time.
/// HasPeriodDebit and HasPeriodCredit are true only for amounts strictly above zero, so zero and
/// negative sums read as false.
/// </summary>
public class TransactionTypeStat
{
    public string TypeName { get; set; } = "";
    public long PeriodCount { get; set; }
    public decimal PeriodDebit { get; set; }
    public decimal PeriodCredit { get; set; }
    public long AllTimeCount { get; set; }
    public decimal AllTimeDebit { get; set; }
    public decimal AllTimeCredit { get; set; }
    public bool HasPeriodDebit => PeriodDebit > 0m;
    public bool HasPeriodCredit => PeriodCredit > 0m;
}

public partial class TransactionTypeFilterItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notification; because the
    /// field starts true, every new filter item begins selected.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;

    public string Name { get; set; } = string.Empty;
    public string FilterKey { get; set; } = string.Empty;
    public bool IsBalanceAffecting { get; set; }
}
