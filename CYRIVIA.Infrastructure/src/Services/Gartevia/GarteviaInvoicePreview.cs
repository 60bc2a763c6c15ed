/*
 * Data holders for previewing and importing outbox invoices. The preview result gathers the
 * invoice header, the customer match state and suggestions, product line matches, despatch
 * references and delivery note choices before an import. The import result reports what the import
 * did and turns its flags into a single Turkish status line. None of the types share state, and
 * every derived property is recomputed from its own object's fields on each read.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Infrastructure.Services.Accounting;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public class OutboxInvoicePreviewResult
{
    public bool Success { get; set; }
    public bool Skipped { get; set; }
    public string? Error { get; set; }

    /// <summary>Faturanın evrensel kimliği.</summary>
    public string Uuid { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public bool IsExport { get; set; }
    /// <summary>
    /// CurrencyCode and InvoiceTypeCode start with these defaults, so a result that is never filled
    /// in still carries a currency and a type code rather than null.
    /// </summary>
    public string CurrencyCode { get; set; } = "TRY";
    public string InvoiceTypeCode { get; set; } = "SATIS";
    public string CustomerName { get; set; } = "";
    public string CustomerVkn { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public int CustomerId { get; set; }
    public bool CustomerExists { get; set; }

    /// <summary>Faturadaki irsaliye referansları.</summary>
    public List<OutboxDespatchRef> DespatchReferences { get; set; } = new();

    /// <summary>Vergi kimliği veya ticari ünvan benzerliği ile en yakın cariler.</summary>
    public List<CustomerSuggestion> CustomerSuggestions { get; set; } = new();

    public List<ProductMatchResult> MatchedLines { get; set; } = new();
    /// <summary>
    /// Both counts scan MatchedLines again on every read and always add up to its total. A line
    /// counts as matched only when MatchedProductId has a value.
    /// </summary>
    public int MatchedCount => MatchedLines.Count(l => l.MatchedProductId.HasValue);
    public int UnmatchedCount => MatchedLines.Count(l => !l.MatchedProductId.HasValue);

    public AccountingPreview? AccountingPreview { get; set; }

    /// <summary>Manuel irsaliye bağı (seçim listesinden).</summary>
    public int? SelectedDeliveryNoteId { get; set; }
    public string? SelectedDeliveryNoteNumber { get; set; }

    public List<DeliveryNoteOption> AvailableDeliveryNotes { get; set; } = new();
}

/// <summary>Faturanın eşleştirilmiş irsaliyesi: yerel veya Outbox'taki
/// GARTEVIA irsaliyesi.</summary>
public class DeliveryNoteOption
{
    public int Id { get; set; }
    public string DeliveryNoteNumber { get; set; } = "";
    public DateTime DeliveryDate { get; set; }
    public int ItemCount { get; set; }
    public DeliveryNoteSource Source { get; set; }

    /// <summary>Outbox kaynaklı ise: Gartevia DespatchAdvice UUID'si.</summary>
    public string? OutboxUuid { get; set; }

    public string? TargetVkn { get; set; }

    /// <summary>
    /// Only the Outbox source gets the label instead of the item count. Any other value, including
    /// the default Local, shows the item count in parentheses.
    /// </summary>
    public string Display => Source == DeliveryNoteSource.Outbox
        ? $"{DeliveryNoteNumber} — {DeliveryDate:dd.MM.yyyy} (GARTEVIA'tan çekilecek)"
        : $"{DeliveryNoteNumber} — {DeliveryDate:dd.MM.yyyy} ({ItemCount} kalem)";
}

public class OutboxDespatchRef
{
    public string Number { get; set; } = "";
    public DateTime? IssueDate { get; set; }

    /// <summary>0 → yerel irsaliyeye bağlı değil; >0 → yerel DeliveryNote.Id.</summary>
    public int LocalDeliveryNoteId { get; set; }
    /// <summary>
    /// Only positive ids count as linked, so zero and any negative value both make IsLocal false.
    /// </summary>
    public bool IsLocal => LocalDeliveryNoteId > 0;

    public string? OutboxUuid { get; set; }

    public bool FoundInGartevia { get; set; }
}

/// <summary>Faturadaki ad/VKN'nin sistemdeki benzerleri.</summary>
public class CustomerSuggestion
{
    public int Id { get; set; }
    public string CompanyName { get; set; } = "";
    public string? TaxNumber { get; set; }
    public string? PartnerCode { get; set; }
    public double Score { get; set; }
    /// <summary>
    /// The tax number and the partner code are each added only when they are not blank, with the
    /// same separator. A card that has neither shows just the company name.
    /// </summary>
    public string Display => CompanyName
        + (string.IsNullOrWhiteSpace(TaxNumber) ? "" : "  ·  VKN " + TaxNumber)
        + (string.IsNullOrWhiteSpace(PartnerCode) ? "" : "  ·  " + PartnerCode);
    /// <summary>
    /// Score is treated as a fraction, and N0 rounds it to a whole percentage. For example, 0.876
    /// becomes 87.6 and then "%88".
    /// </summary>
    public string ScoreText => $"%{Score * 100:N0}";
}

public class OutboxImportResult
{
    public bool Success { get; set; }
    public bool Skipped { get; set; }
    public bool IsDraft { get; set; }
    public bool Issued { get; set; }
    public bool Accounted { get; set; }
    public bool CustomerCreated { get; set; }   // Sistemde yoktu, kart oluşturuldu
    public int? CreatedInvoiceId { get; set; }
    public string? InvoiceNumber { get; set; }
    public int MatchedLineCount { get; set; }
    public int UnmatchedLineCount { get; set; }
    public string? Error { get; set; }
    public string? Info { get; set; }       // "Atlandı (zaten var)" gibi

    /// <summary>Bu belge bir depo transferi (fatura değil).</summary>
    public bool IsSelfDespatch { get; set; }
    public int? MatchedStockTransferId { get; set; }
    public string? MatchedStockTransferNumber { get; set; }

    /// <summary>
    /// The checks run in a fixed priority: error, then self-despatch, skipped, draft, issued, and
    /// finally the plain imported text. When several flags are set, the earliest one decides the
    /// message, so a skipped draft reads as skipped.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (!string.IsNullOrEmpty(Error))
                return "Hata: " + Error;
            if (IsSelfDespatch)
            {
                // The transfer number is added to the text as it is. If it is null, the
                // parentheses are shown empty.
                return MatchedStockTransferId.HasValue
                    ? "Depo transferi — senkronize (" + MatchedStockTransferNumber + ")"
                    : "Depo transferi — StockTransfer'de yok (elle ekleyin)";
            }
            if (Skipped)
                return "Atlandı (zaten var)";
            if (IsDraft)
            {
                // A draft with no unmatched lines gets the message for a draft that could be
                // neither issued nor accounted.
                return UnmatchedLineCount > 0
                    ? $"Taslak ({UnmatchedLineCount} kalem eşleşmedi)"
                    : "Taslak — kesilemedi (muhasebeleşmedi)";
            }
            if (Issued)
                return Accounted ? "Kesildi (muhasebeleşti)" : "Kesildi — FİŞ OLUŞMADI";
            return "İçeri alındı";
        }
    }
}

/// <summary>İrsaliyenin kaynağı: yerel kayıt veya Gartevia giden kutusu.</summary>
public enum DeliveryNoteSource
{
    Local,
    Outbox
}
