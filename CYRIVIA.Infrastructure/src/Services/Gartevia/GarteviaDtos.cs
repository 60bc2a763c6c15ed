/*
 * Shared result and list-row types for Gartevia work: generic success or failure wrappers,
 * e-invoice send and status results, inbox and outbox pages, and the preview returned for a
 * self-transfer despatch. EInvoiceSummary is the one type with behaviour. Its setters raise
 * PropertyChanged both for themselves and for the computed properties that read them, so a bound
 * row updates its partner, type and return labels when matching or type resolution fills them in
 * later. Its display properties turn profile, invoice-type and status texts into Turkish labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public class ServiceResult
{
    public bool IsSuccess { get; set; }
    public string? Message { get; set; }
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Success sets only IsSuccess and the optional message. ErrorCode stays null.
    /// </summary>
    public static ServiceResult Success(string? message = null) =>
        new() { IsSuccess = true, Message = message };

    /// <summary>
    /// A failure must carry a message; the error code is optional.
    /// </summary>
    public static ServiceResult Failure(string message, string? errorCode = null) =>
        new() { IsSuccess = false, Message = message, ErrorCode = errorCode };
}

public class ServiceResult<T>
{
    public bool IsSuccess { get; set; }
    public string? Message { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// Failure leaves Data at its default, which is null for reference types and zero-like for
    /// value types. It should be read only after checking IsSuccess.
    /// </summary>
    public T? Data { get; set; }

    public static ServiceResult<T> Success(T data, string? message = null) =>
        new() { IsSuccess = true, Data = data, Message = message };

    public static ServiceResult<T> Failure(string message, string? errorCode = null) =>
        new() { IsSuccess = false, Message = message, ErrorCode = errorCode };
}

public class EInvoiceSendResult
{
    public string? Uuid { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? EnvelopeId { get; set; }
    public string? Status { get; set; }
    public int? StatusCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The same rule as for despatch send results: no status code, or any code below 400, counts as
    /// success.
    /// </summary>
    public bool IsSuccess => StatusCode == null || StatusCode < 400;
}

public class EInvoiceStatusResult
{
    public string? Uuid { get; set; }
    public string? Status { get; set; }
    public int? StatusCode { get; set; }
    public string? StatusDescription { get; set; }
    public string? EnvelopeId { get; set; }
    public DateTime? ResponseDate { get; set; }
    public string? GibResponseCode { get; set; }
    public string? GibResponseDescription { get; set; }
}

/// <summary>
/// Inbox and outbox pages carry only a total and the items, with no page index or size.
/// </summary>
public class InboxInvoicePage
{
    public int TotalCount { get; set; }
    public List<EInvoiceSummary> Items { get; set; } = new();
}

public class OutboxInvoicePage
{
    public int TotalCount { get; set; }
    public List<EInvoiceSummary> Items { get; set; } = new();
}

public class EInvoiceSummary : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Setters call this once for their own property and again for each computed property that
    /// depends on them.
    /// </summary>
    private void Raise(string name) => PropertyChanged?.Invoke(this, new(name));

    public string? Uuid { get; set; }
    public string? InvoiceNumber { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public string? InvoiceType { get; set; }
    public string? ProfileId { get; set; }
    public string? TargetVknTckn { get; set; }
    public string? TargetTitle { get; set; }
    public decimal? TotalAmount { get; set; }
    public decimal? TaxAmount { get; set; }
    public decimal? PayableAmount { get; set; }
    public string? CurrencyCode { get; set; }
    public string? Status { get; set; }
    public int? StatusCode { get; set; }
    public string? EnvelopeId { get; set; }
    public int? Scenario { get; set; }
    public int? InvoiceTipType { get; set; }

    private int? _matchedPartnerId;
    public int? MatchedPartnerId
    {
        get => _matchedPartnerId;
        // This setter raises on every assignment, even the same value. It also raises
        // HasMatchedPartner and MatchedPartnerDisplay, because both are computed from the id.
        set { _matchedPartnerId = value; Raise(nameof(MatchedPartnerId)); Raise(nameof(HasMatchedPartner)); Raise(nameof(MatchedPartnerDisplay)); }
    }
    private string? _matchedPartnerName;
    public string? MatchedPartnerName
    {
        get => _matchedPartnerName;
        // The display text includes the name, so it is announced together with it.
        set { _matchedPartnerName = value; Raise(nameof(MatchedPartnerName)); Raise(nameof(MatchedPartnerDisplay)); }
    }
    private bool _matchedPartnerIsCustomer;
    public bool MatchedPartnerIsCustomer
    {
        get => _matchedPartnerIsCustomer;
        set { _matchedPartnerIsCustomer = value; Raise(nameof(MatchedPartnerIsCustomer)); Raise(nameof(MatchedPartnerDisplay)); }
    }
    public bool HasMatchedPartner => MatchedPartnerId is > 0;
    public string MatchedPartnerDisplay =>
        !HasMatchedPartner ? "cari tanımsız"
        : MatchedPartnerName + " (" + (MatchedPartnerIsCustomer ? "Müşteri" : "Satıcı") + ")";

    /// <summary>
    /// Either condition alone marks the invoice as e-Archive. If both are null, the result is
    /// false.
    /// </summary>
    public bool IsEArchive =>
        Scenario == 1
        || InvoiceTipType == 3;

    private bool _isImported;
    public bool IsImported
    {
        get => _isImported;
        // Unlike the partner setters, an unchanged value returns early and raises nothing.
        set { if (_isImported == value) return; _isImported = value; Raise(nameof(IsImported)); }
    }

    /// <summary>Yerelde oluşan alış faturasının kimliği.</summary>
    private int? _purchaseInvoiceId;
    public int? PurchaseInvoiceId
    {
        get => _purchaseInvoiceId;
        set { _purchaseInvoiceId = value; Raise(nameof(PurchaseInvoiceId)); }
    }
    /// <summary>Ekranda tıklanabilir fatura numarası.</summary>
    private string? _purchaseInvoiceNumber;
    public string? PurchaseInvoiceNumber
    {
        get => _purchaseInvoiceNumber;
        set { _purchaseInvoiceNumber = value; Raise(nameof(PurchaseInvoiceNumber)); }
    }

    /// <summary>
    /// Fatura tipinin yerel karşılığı.
    /// </summary>
    private string? _resolvedTypeCode;
    public string? ResolvedTypeCode
    {
        get => _resolvedTypeCode;
        set
        {
            // The early return avoids raising four events when the code does not change. The three
            // dependent properties below are all computed from this field.
            if (_resolvedTypeCode == value) return;
            _resolvedTypeCode = value;
            Raise(nameof(ResolvedTypeCode));
            Raise(nameof(IsTypeResolved));
            Raise(nameof(IsResolvedNonReturn));
            Raise(nameof(ResolvedTypeDisplay));
        }
    }
    /// <summary>Fatura iade mi.</summary>
    private bool _isReturn;
    public bool IsReturn
    {
        get => _isReturn;
        // IsResolvedNonReturn reads this flag, so it is raised here as well.
        set { if (_isReturn == value) return; _isReturn = value; Raise(nameof(IsReturn)); Raise(nameof(IsResolvedNonReturn)); }
    }
    /// <summary>
    /// Any non-null code counts as resolved.
    /// </summary>
    public bool IsTypeResolved => ResolvedTypeCode is not null;
    /// <summary>Türü çözülmüş ve iade olmayan fatura.</summary>
    public bool IsResolvedNonReturn => IsTypeResolved && !IsReturn;
    /// <summary>
    /// This gives an empty string until a code is set. After that, the display text comes from
    /// InvoiceTypeMapper.TurkishName.
    /// </summary>
    public string ResolvedTypeDisplay => ResolvedTypeCode is null ? ""
        : CYRIVIA.Shared.Extensions.InvoiceTypeMapper.TurkishName(ResolvedTypeCode);

    public string TypeDisplay
    {
        get
        {
            // Anything not marked e-Archive is shown as e-Fatura, including rows with no scenario
            // data.
            if (IsEArchive) return "e-Arşiv";
            return "e-Fatura";
        }
    }

    public string TypeSubDisplay
    {
        get
        {
            // Holds at most one profile label and one type label. For example, ProfileId
            // "ticarifatura" with InvoiceType "IADE" gives "Ticari · İade". An unknown or null
            // value adds nothing, so both unknown gives an empty string.
            var parts = new List<string>();
            switch (ProfileId?.Trim().ToUpperInvariant())
            {
                case "TICARIFATURA": parts.Add("Ticari"); break;
                case "TEMELFATURA": parts.Add("Temel"); break;
                case "IHRACAT": parts.Add("İhracat"); break;
                case "YOLCUBERABERI": parts.Add("Yolcu Beraberi"); break;
                case "HKS": parts.Add("HKS"); break;
                case "KAMU": parts.Add("Kamu"); break;
            }
            switch (InvoiceType?.Trim().ToUpperInvariant())
            {
                case "IADE": parts.Add("İade"); break;
                case "TEVKIFAT": parts.Add("Tevkifat"); break;
                case "ISTISNA": parts.Add("İstisna"); break;
                case "OZELMATRAH": parts.Add("Özel Matrah"); break;
                case "IHRACKAYITLI": parts.Add("İhraç Kayıtlı"); break;
            }
            return string.Join(" · ", parts);
        }
    }

    public string StatusDisplay
    {
        get
        {
            var raw = Status?.Trim();
            // Unlike the despatch summary, an empty Status gives an empty label, with no fallback
            // to StatusCode.
            if (string.IsNullOrEmpty(raw)) return "";
            // Numeric and text statuses share labels. For example, "1100" and "1200" both give
            // "Kabul", and " approved " gives "Kabul" after trimming. Unmatched text is returned
            // trimmed, in its original casing.
            return raw.ToUpperInvariant() switch
            {

                "1000" => "Bekliyor",
                "1100" or "1200" => "Kabul",
                "1300" => "Red",

                "PENDING" or "WAITING" or "BEKLIYOR" => "Bekliyor",
                "DRAFT" or "TASLAK" => "Taslak",
                "APPROVED" or "ACCEPTED" or "KABUL" or "ONAYLANDI" => "Kabul",
                "REJECTED" or "RED" => "Red",
                "SENT" => "Gönderildi",
                "DELIVERED" => "Teslim Edildi",
                "IPTAL" or "CANCELLED" => "İptal",
                "HATA" or "ERROR" => "Hata",
                "PROCESSING" or "INPROGRESS" => "İşleniyor",
                _ => raw
            };
        }
    }
}

public class EInvoiceUserAlias
{
    public string? Alias { get; set; }
    public string? Title { get; set; }
    public string? Type { get; set; }
    public DateTime? FirstCreationTime { get; set; }
    public DateTime? AliasCreationTime { get; set; }
}

/// <summary>
/// Kendi transferi irsaliyesinin önizleme sonucu.
/// </summary>
public class SelfTransferPreviewResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string Uuid { get; set; } = "";
    public string DespatchNumber { get; set; } = "";
    public DateTime DespatchDate { get; set; }

    public int? SuggestedFromWarehouseId { get; set; }
    public int? SuggestedToWarehouseId { get; set; }
    public string? SenderAddressText { get; set; }
    public string? ReceiverAddressText { get; set; }

    /// <summary>
    /// Both counts are recomputed from MatchedLines on every read. Together they always add up to
    /// MatchedLines.Count.
    /// </summary>
    public int MatchedCount => MatchedLines.Count(l => l.MatchedProductId.HasValue);
    public int UnmatchedCount => MatchedLines.Count(l => !l.MatchedProductId.HasValue);

    public List<ProductMatchResult> MatchedLines { get; set; } = new();

    /// <summary>
    /// When AlreadyExists is false, ExistingTransferId stays at its default of 0.
    /// </summary>
    public bool AlreadyExists { get; set; }
    public int ExistingTransferId { get; set; }
    public string? ExistingTransferNumber { get; set; }
}
