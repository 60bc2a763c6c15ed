/*
 * Data carriers for despatch (e-İrsaliye) work against the Gartevia service: results of sending
 * and status queries, paged summary rows, despatch detail with its lines, outgoing line input, and
 * the product, order, over-receipt and accounting previews built when a despatch is taken into
 * local stock. Almost every type is a plain property bag. The logic sits in a few computed
 * properties and one static method. These turn raw status texts and codes into Turkish labels,
 * build partner and sender display text, and map local unit codes to despatch unit codes.
 * EDespatchSummary notifies a bound view only for its vehicle, trailer and driver fields, so those
 * can be filled in after the row is shown.
 */
using System.Collections.Generic;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// SendDespatchDocument SOAP sonucu.
/// </summary>
public class EDespatchSendResult
{
    public string? Uuid { get; set; }
    public string? DespatchNumber { get; set; }
    public string? EnvelopeId { get; set; }
    public string? Status { get; set; }
    public int? StatusCode { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// A missing status code counts as success, and so does any code below 400. For example, 200
    /// gives true and 400 gives false, whatever ErrorMessage holds.
    /// </summary>
    public bool IsSuccess => StatusCode == null || StatusCode < 400;
}

/// <summary>
/// GetDespatchDocumentStatus sonucu.
/// </summary>
public class EDespatchStatusResult
{
    public string? Uuid { get; set; }
    public string? Status { get; set; }
    public int? StatusCode { get; set; }
    public string? StatusDescription { get; set; }
    public string? EnvelopeId { get; set; }
    public System.DateTime? ResponseDate { get; set; }
    public string? GibResponseCode { get; set; }
    public string? GibResponseDescription { get; set; }
}

/// <summary>
/// Gelen/giden irsaliye sonuç sayfası.
/// </summary>
public class EDespatchPage
{
    /// <summary>
    /// The paging numbers are stored as received. Nothing here checks that Items.Count matches
    /// PageSize or that PageIndex stays below TotalPages.
    /// </summary>
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Items starts as an empty list, so a page can be enumerated without a null check.
    /// </summary>
    public List<EDespatchSummary> Items { get; set; } = new();
}

/// <summary>
/// Gelen/giden e-İrsaliye satırı. INotifyPropertyChanged: Taşıt/Sürücü
/// verisi sonradan doldurulabilir, UI değişikliği görür.
/// </summary>
public class EDespatchSummary : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each notifying setter announces
    /// its own property without passing a string.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    public string? Uuid { get; set; }
    public string? DespatchNumber { get; set; }
    public System.DateTime? DespatchDate { get; set; }
    public string? DespatchType { get; set; }
    /// <summary>
    /// The default "Bilinmiyor" keeps this non-null. IsSelfTransfer and SenderKindDisplay both read
    /// it.
    /// </summary>
    public string SenderKind { get; set; } = "Bilinmiyor";   // Tedarikçi / Müşteri / Kendi Transferi / Bilinmiyor
    public string? TargetVknTckn { get; set; }     // Karşı carinin VKN
    public string? TargetTitle   { get; set; }     // Karşı carinin ÜNVAN
    private string? _vehiclePlate;
    /// <summary>
    /// Only VehiclePlate, DriverName, TrailerPlate and DriverTcNo raise PropertyChanged, and only
    /// when the new value differs. Assigning the same plate again raises nothing. Every other
    /// property, computed ones included, is silent, so a bound view does not see later changes to
    /// them.
    /// </summary>
    public string? VehiclePlate  { get => _vehiclePlate; set { if (_vehiclePlate != value) { _vehiclePlate = value; OnPropertyChanged(); } } }
    private string? _driverName;
    public string? DriverName    { get => _driverName;   set { if (_driverName   != value) { _driverName   = value; OnPropertyChanged(); } } }
    private string? _trailerPlate;
    public string? TrailerPlate  { get => _trailerPlate; set { if (_trailerPlate != value) { _trailerPlate = value; OnPropertyChanged(); } } }
    public string? Status        { get; set; }
    public int? StatusCode       { get; set; }
    public string? EnvelopeId    { get; set; }
    public System.DateTime? CreatedDate { get; set; }
    public System.DateTime? ActualDespatchDate { get; set; }
    public string? EnvelopeIdentifier { get; set; }
    private string? _driverTcNo;
    public string? DriverTcNo { get => _driverTcNo; set { if (_driverTcNo != value) { _driverTcNo = value; OnPropertyChanged(); } } }
    /// <summary>
    /// A plain flag with no change notification.
    /// </summary>
    public bool DetailLoaded { get; set; }

    /// <summary>
    /// Yerelde stok girişine alınmış mı.
    /// </summary>
    public bool IsImported { get; set; }

    /// <summary>Yereldeki bu irsaliyeye bağlı mal alımı fişi (hızlı navigasyon).</summary>
    public int? GoodsReceiptId { get; set; }
    public string? ImportedReceiptNumber { get; set; }

    /// <summary>
    /// The comparison ignores case, so "kendi transferi" also counts. Any other text, including the
    /// default "Bilinmiyor", gives false.
    /// </summary>
    public bool IsSelfTransfer =>
        string.Equals(SenderKind, "Kendi Transferi", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// İrsaliyenin Gartevia durumuna göre görüntü metni:
    /// 1000 = Beklemede, 200 = Kabul Edildi, 400 = Reddedildi, CANCELLED = İptal.
    /// </summary>
    public string StatusDisplay
    {
        get
        {
            // Status is trimmed first. When it is null, empty or only whitespace, the label falls
            // back to StatusCode. Only 1000 gives "Beklemede"; any other code, or none, gives an
            // empty string.
            var s = Status?.Trim();
            if (string.IsNullOrEmpty(s))
                return StatusCode == 1000 ? "Beklemede" : "";
            // The match runs on the upper-invariant text, so several spellings share one label.
            // For example, "  accepted " becomes "ACCEPTED" and then "Kabul Edildi". Text with no
            // case, such as "Queued", is returned trimmed but in its original casing.
            return s.ToUpperInvariant() switch
            {
                "1000" or "WAITING" or "WAITINGFORAPPROVEMENT" or "BEKLEMEDE" => "Beklemede",
                "ONAYLANDI" or "200" or "ACCEPTED" or "KABUL" or "KABUL EDİLDİ" => "Kabul Edildi",
                "400" or "RED" or "REJECTED" or "REDDEDILDI" or "REDDEDİLDİ" => "Reddedildi",
                "SENDING" or "GONDERILIYOR" => "Gönderiliyor",
                "SENT" or "GONDERILDI" => "Gönderildi",
                "CANCELLED" or "IPTAL" => "İptal",
                _ => s
            };
        }
    }

    /// <summary>Eşleşen cari (müşteri / satıcı / tanımsız).</summary>
    public int? MatchedPartnerId { get; set; }
    public string? MatchedPartnerName { get; set; }
    public bool MatchedPartnerIsCustomer { get; set; }
    /// <summary>
    /// Null, zero and negative ids all count as no partner.
    /// </summary>
    public bool HasMatchedPartner => MatchedPartnerId is > 0;
    /// <summary>
    /// With id 5, name "Acme" and MatchedPartnerIsCustomer true, this gives "Acme (Müşteri)". A
    /// null name concatenates as empty, giving " (Satıcı)" for a supplier.
    /// </summary>
    public string MatchedPartnerDisplay =>
        !HasMatchedPartner ? "cari tanımsız"
        : MatchedPartnerName + " (" + (MatchedPartnerIsCustomer ? "Müşteri" : "Satıcı") + ")";

    /// <summary>
    /// Self transfers get a fixed label. Any other kind shows SenderKind as stored.
    /// </summary>
    public string SenderKindDisplay => IsSelfTransfer ? "KENDİ · Depo Transferi" : SenderKind;
}

/// <summary>
/// İrsaliye detayı — taşıt, sürücü, taraflar ve satırlar.
/// </summary>
public class EDespatchDetail
{
    public string? VehiclePlate { get; set; }
    public string? TrailerPlate { get; set; }
    /// <summary>
    /// Unlike Lines, this list has no default and can stay null.
    /// </summary>
    public List<string>? ExtraTrailerPlates { get; set; }
    public string? DriverName { get; set; }
    public string? DriverTcNo { get; set; }
    public string? CarrierName { get; set; }
    public string? CarrierVkn { get; set; }
    public string? ReceiverVkn { get; set; }
    public string? ReceiverName { get; set; }
    public string? SenderName { get; set; }
    public string? SenderAddressText { get; set; }
    public string? ReceiverAddressText { get; set; }

    /// <summary>Sürücü adı yoksa taşıyıcı adı.</summary>
    public string? EffectiveDriver => string.IsNullOrWhiteSpace(DriverName) ? CarrierName : DriverName;

    /// <summary>
    /// Starts empty. It reuses the incoming line type, so its price and tax fields are present even
    /// though a despatch line carries none.
    /// </summary>
    public List<IncomingLineItem> Lines { get; set; } = new();
}

/// <summary>
/// Gönderim satırı — irsaliyede fiyat/KDV/tutar taşınmaz; ürün + miktar + birim yeterli.
/// </summary>
public class DespatchLineInput
{
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Birim kodu — bilinmeyen birim C62 (Adet).
    /// </summary>
    public string UnitCode { get; set; } = "C62";
    /// <summary>
    /// No sign or range check is made here, so zero or negative quantities pass through.
    /// </summary>
    public decimal Quantity { get; set; }
    public string? Note { get; set; }
    public string? SellerProductCode { get; set; }

    /// <summary>
    /// Works in two stages. First, an exact match on the trimmed upper-case code. If that fails, a
    /// substring search over the code and name together. For example, ("kg", null) gives "KGM" in
    /// the first stage, and ("", "Kilogram") fails there, then finds "KILO" in " KILOGRAM" and also
    /// gives "KGM".
    /// </summary>
    public static string MapUnitCode(string? unitCode, string? unitName)
    {
        // A null unit code is treated as empty, so it never matches a case and goes on to the name
        // search.
        var code = (unitCode ?? "").Trim().ToUpperInvariant();
        switch (code)
        {
            case "KG": return "KGM";
            case "GR": return "GRM";
            case "TON": return "TNE";
            case "LT": return "LTR";
            case "ML": return "MLT";
            case "MT": case "MTR": return "MTR";
            case "CM": return "CMT";
            // AD/PA/KOL/KAS/PKT/PLT → C62 (Adet).
            case "AD": case "PA": case "KOL": case "KAS": case "PKT": case "PLT":
                return "C62";
        }
        var haystack = (code + " " + (unitName ?? "")).ToUpperInvariant();
        // The bare "KG" test matches anywhere in the code or name, not only as a whole word.
        if (haystack.Contains("KİLO") || haystack.Contains("KILO") || haystack.Contains("KG")) return "KGM";
        // "KİLOGRAM" also contains "GRAM", but the kilo test runs first, so kilograms map to KGM
        // rather than GRM.
        if (haystack.Contains("GRAM")) return "GRM";
        // Millilitre is tested before litre because "MİLİLİTRE" contains "LİTRE". Swapping the two
        // lines would map millilitres to LTR.
        if (haystack.Contains("MİLİLİTRE") || haystack.Contains("MILILITRE")) return "MLT";
        if (haystack.Contains("LİTRE") || haystack.Contains("LITRE")) return "LTR";
        if (haystack.Contains("METRE")) return "MTR";
        // Anything unrecognised falls back to C62, including a null code with a null name.
        return "C62";
    }
}

public class EDespatchUserAlias
{
    public string? Alias { get; set; }
    public string? Title { get; set; }
    public string? Type { get; set; }
    public System.DateTime? FirstCreationTime { get; set; }
    public System.DateTime? AliasCreationTime { get; set; }
}

/// <summary>Gelen belge satırı.</summary>
public class IncomingLineItem
{
    public int LineNumber { get; set; }

    /// <summary>Satıcının kendi ürün kodu.</summary>
    public string? SellerProductCode { get; set; }

    /// <summary>Alıcının ürün kodu — eşleştirme için.</summary>
    public string? BuyerProductCode { get; set; }

    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public string UnitCode { get; set; } = "C62";
    public string? Description { get; set; }
    public string? LineNote { get; set; }
    /// <summary>
    /// The price, tax, discount and charge amounts are independent stored values. No relation such
    /// as LineTotal = Quantity × UnitPrice is computed or enforced here.
    /// </summary>
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal GrossLineTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal ChargeAmount { get; set; }
}

/// <summary>Atıfta bulunulan irsaliye özeti.</summary>
public class IncomingDespatchRef
{
    public string Number { get; set; } = "";
    public System.DateTime? IssueDate { get; set; }

    /// <summary>Yerelde karşılığı olan mal alımı fişi.</summary>
    public int LocalGoodsReceiptId { get; set; }
    /// <summary>
    /// Any positive id counts as local. The default 0 reads as not local.
    /// </summary>
    public bool IsLocal => LocalGoodsReceiptId > 0;

    /// <summary>Gartevia'ta bulundu mu, gelen kutusu UUID'si.</summary>
    public bool FoundInGartevia { get; set; }
    public string? InboxUuid { get; set; }
}

/// <summary>
/// Bağlanabilecek yerel mal alımı fişi.
/// </summary>
public class LinkableGoodsReceiptInfo
{
    public int Id { get; set; }
    public string ReceiptNumber { get; set; } = "";
    public System.DateTime ReceiptDate { get; set; }
    public string Status { get; set; } = "";
    public int LineCount { get; set; }
    public int MatchedLineCount { get; set; }
    /// <summary>Otomatik bağlama puanı (70000 ve üstü tek aday otomatik bağlanır).</summary>
    public int Score { get; set; }
}

/// <summary>Yerel açık satınalma siparişi.</summary>
public class OpenPurchaseOrderInfo
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = "";
    public System.DateTime OrderDate { get; set; }
    public int MatchedLineCount { get; set; }
    public int OpenLineCount { get; set; }
    public bool IsFull { get; set; }
    public string RemainingSummary { get; set; } = "";
}

/// <summary>
/// Sipariş tahsis önizlemesi — hangi siparişten ne kadar karşılanacağı.
/// </summary>
public class OrderAllocationPreview
{
    /// <summary>
    /// The three totals are stored separately. This class does not require ToplamTahsis plus
    /// SiparisDisi to equal ToplamIrsaliye.
    /// </summary>
    public decimal ToplamTahsis { get; set; }
    public decimal ToplamIrsaliye { get; set; }
    public decimal SiparisDisi { get; set; }
    public System.Collections.Generic.List<OrderAllocationPreviewLine> Satirlar { get; set; } = new();
    public string Ozet { get; set; } = "";
}

/// <summary>Tahsis önizlemesinin tek sipariş satırı (kalan_önce → tahsis → kalan_sonra).</summary>
public class OrderAllocationPreviewLine
{
    public int PurchaseOrderId { get; set; }
    public string OrderNumber { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string UnitCode { get; set; } = "";
    /// <summary>
    /// KalanSonra is stored, not derived from KalanOnce minus Tahsis.
    /// </summary>
    public decimal KalanOnce { get; set; }
    public decimal Tahsis { get; set; }
    public decimal KalanSonra { get; set; }
}

/// <summary>
/// Sipariş fazlası: kalanı aşanlar ve siparişte hiç olmayanlar.
/// </summary>
public class OverReceiptInfo
{
    public decimal ToplamFazla { get; set; }
    public System.Collections.Generic.List<string> KalanAsanlar { get; set; } = new();
    public System.Collections.Generic.List<string> SiparisteOlmayanlar { get; set; } = new();
}

/// <summary>
/// Ürün eşleştirme sonucu.
/// </summary>
public class ProductMatchResult
{
    /// <summary>
    /// "Product" | "Service".
    /// </summary>
    public string LineType { get; set; } = "Product";
    /// <summary>
    /// RowNumber has no storage of its own and always returns this value.
    /// </summary>
    public int LineNumber { get; set; }
    /// <summary>Kaynak satırın sıra numarası (LineNumber ile aynı).</summary>
    public int RowNumber => LineNumber;
    /// <summary>
    /// The null-forgiving default means this must be assigned before use. Reading it on a fresh
    /// instance gives null despite the non-nullable type.
    /// </summary>
    public IncomingLineItem SourceLine { get; set; } = null!;

    public int? MatchedProductId { get; set; }
    public string? MatchedProductCode { get; set; }
    public string? MatchedProductName { get; set; }

    public int? MatchedUnitId { get; set; }
    public int? MatchedTaxId { get; set; }

    /// <summary>
    /// Defaults to None, the enum's zero member, until a match is recorded.
    /// </summary>
    public ProductMatchType MatchType { get; set; }
    public string? MatchReason { get; set; }
    public System.Collections.Generic.List<ProductMatchCandidate> Candidates { get; set; } = new();

    public string? AccountCode { get; set; }
    public string? AccountName { get; set; }
    public string? DebitAccountOverride { get; set; }

    public string? ReturnLotNumber { get; set; }
    public System.DateTime? ReturnExpiryDate { get; set; }
    public System.DateTime? ReturnManufacturingDate { get; set; }
    public string? ReturnDispositionCode { get; set; }

    public string? SupplierLotNumber { get; set; }
    public System.DateTime? ReceiptExpiryDate { get; set; }
    public System.DateTime? ReceiptManufacturingDate { get; set; }
}

/// <summary>
/// Eşleştirme için aday ürün.
/// </summary>
public class ProductMatchCandidate
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? GTIN { get; set; }
    public int? BaseUnitId { get; set; }
    public decimal? ListPrice { get; set; }
    /// <summary>
    /// A double score, unlike the integer score on LinkableGoodsReceiptInfo, so the two scales are
    /// not comparable as stored.
    /// </summary>
    public double Score { get; set; }

    public int? MasterProductId { get; set; }
    public string? MasterProductName { get; set; }
}

/// <summary>
/// Muhasebe önizleme satırı.
/// </summary>
public class AccountingPreviewLine
{
    public int LineNumber { get; set; }
    public string ProductName { get; set; } = "";
    public bool IsMatched { get; set; }
    public string? StockAccountCode { get; set; }
    public string? StockAccountName { get; set; }
    public string? VatAccountCode { get; set; }
    public string? VatAccountName { get; set; }
    public decimal VatRate { get; set; }
    public decimal NetAmount { get; set; }
    public decimal VatAmount { get; set; }
}

/// <summary>Tek bir fiş satırı (borç veya alacak tarafı).</summary>
public class AccountingPreviewVoucherRow
{
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
}

public class AccountingPreview
{
    public System.Collections.Generic.List<AccountingPreviewLine> Lines { get; set; } = new();
    public System.Collections.Generic.List<AccountingPreviewVoucherRow> VoucherRows { get; set; } = new();
    /// <summary>
    /// The totals are stored, not summed from VoucherRows, so they must be kept in step with the
    /// rows by whoever fills them.
    /// </summary>
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    /// <summary>
    /// The difference is rounded to two decimals with decimal Math.Round's default half-to-even
    /// rule. A difference of 0.004 or 0.005 rounds to 0.00 and counts as balanced; 0.006 rounds to
    /// 0.01 and does not.
    /// </summary>
    public bool Balanced => System.Math.Round(TotalDebit - TotalCredit, 2) == 0;
}

/// <summary>
/// Şablon üründen alternatif ürün oluşturma isteği.
/// </summary>
public class AlternativeProductRequest
{
    public int TemplateProductId { get; set; }
    public int? SupplierId { get; set; }
    public string? SellerProductCode { get; set; }
    public string SellerProductName { get; set; } = string.Empty;
    public string? NewProductName { get; set; }
    public string? NewProductCode { get; set; }
    public string? Barcode { get; set; }
    public decimal? CostHint { get; set; }
    /// <summary>
    /// Both copy options default to true, so packaging and unit conversions are copied unless a
    /// request switches them off.
    /// </summary>
    public bool CopyPackaging { get; set; } = true;
    public bool CopyUnitConversions { get; set; } = true;
    public int? BaseUnitIdOverride { get; set; }
}

/// <summary>
/// Alternatif ürün oluşturma sonucu.
/// </summary>
public class AlternativeProductResult
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int BaseUnitId { get; set; }
    public int MasterProductId { get; set; }
    public bool AlreadyExisted { get; set; }
}

/// <summary>Satırın ürünle eşleşme biçimi.</summary>
public enum ProductMatchType
{
    /// <summary>
    /// None is the zero value, so an unset ProductMatchType field reads as None.
    /// </summary>
    None,
    Auto,
    Manual
}

/// <summary>Sipariş miktarını aşan (veya siparişsiz) irsaliye kalemi için verilen karar.</summary>
public enum OverReceiptAction
{
    /// <summary>Karar verilmedi: aşım varsa aktarım "OVER_RECEIPT|" ile durur, kullanıcıya sorulur.</summary>
    None = 0,
    /// <summary>
    /// Secilmedi is the same value, 0, as None, so a test against either name matches. Turning the
    /// value back into a name cannot show which one was written.
    /// </summary>
    Secilmedi = None,
    Reject = 1,
    /// <summary>Aşan kısım için yeni satın alma siparişi açılır.</summary>
    CreateOrder = 2,
    /// <summary>
    /// YeniSiparis and CreateOrder share the value 2, in the same way as Secilmedi and None.
    /// </summary>
    YeniSiparis = CreateOrder,
    /// <summary>Aşan kısım siparişsiz kabul edilir.</summary>
    Siparissiz = 3
}
