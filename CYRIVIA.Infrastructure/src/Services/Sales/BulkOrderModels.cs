using CYRIVIA.Infrastructure.Services.Gartevia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CYRIVIA.Infrastructure.Services.Sales;

// ═══════════════════════════════════════════════════════════════════════════
// TOPLU SİPARİŞ İÇE AKTARMA — DTO'lar
//
// Bu sınıflar şablon → siparişleri önizleyip onaylı olarak kaydetmek
// arasındaki sözleşme. Önizleme ürün ve mağaza eşleştirmelerini, aday
// listelerini ve mağaza bazındaki koli/palet toplamlarını taşır.
// ═══════════════════════════════════════════════════════════════════════════

#region Önizleme

/// <summary>Bir şablon dosyasından üretilen, onay öncesi önizleme.</summary>
public class BulkOrderImportPreview
{
    // ── Tanımlayıcılar ──
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FileHash { get; set; } = "";

    public int? TemplateId { get; set; }
    public string TemplateName { get; set; } = "";

    /// <summary>Dosya daha önce sisteme girdiyse o toplu grubun bilgisi; null ise temiz.</summary>
    public string? DuplicateBatchInfo { get; set; }

    // ── Düzen ──
    public BulkOrderTemplateLayout Layout { get; set; } = new();

    // ── Eşleştirilen başlıklar ──
    public List<BulkImportProductColumn> Products { get; set; } = new();
    public List<BulkImportStoreRow> Stores { get; set; } = new();

    public List<string> Warnings { get; set; } = new();

    // ── Palet adet satırı ──
    /// <summary>Mağaza başına palet adet satırı eklensin mi (flag).</summary>
    public bool AddPalletLine { get; set; } = true;
    /// <summary>
    /// Used only while AddPalletLine is true; all may stay null when no pallet product is chosen.
    /// </summary>
    public int? PalletProductId { get; set; }
    public string? PalletProductCode { get; set; }
    public string? PalletProductName { get; set; }
    public int? PalletUnitId { get; set; }
    public decimal PalletUnitPrice { get; set; }
    public decimal PalletTaxRate { get; set; }
}

/// <summary>Palet ürünü seçimi için ürün bilgisi.</summary>
public class BulkImportPalletProductInfo
{
    public int Id { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Display text for the pallet product picker; with both fields empty it still shows the dash.
    /// </summary>
    public string Display => $"{ProductCode} — {ProductName}";
}

/// <summary>Şablondaki bir ürün sütunu + eşleşme sonucu.</summary>
public class BulkImportProductColumn
{
    public int ColumnIndex { get; set; }
    public string ExternalCode { get; set; } = "";
    public string ExternalName { get; set; } = "";

    /// <summary>Palet başına koli sayısı. null = şablonda bilinmiyor.</summary>
    public decimal? CasesPerPallet { get; set; }
    /// <summary>
    /// Defaults to 1, so a template without a units-per-case row treats each case as one unit.
    /// </summary>
    public decimal UnitsPerCase { get; set; } = 1;

    // ── Eşleşen ürün ──
    public int? ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }

    /// <summary>Seçili ürünün birimi. null = henüz seçim yok.</summary>
    public int? UnitId { get; set; }

    /// <summary>
    /// Matching is decided by ProductId alone; ProductCode and ProductName can be set while this
    /// stays false.
    /// </summary>
    public bool IsMatched => ProductId.HasValue;

    /// <summary>Otomatik eşleştirme açıklaması ("tam: kod", "alias", "alias: bulk-store:...").</summary>
    public string? MatchReason { get; set; }

    public List<ProductMatchCandidate> Candidates { get; set; } = new();

    // ── Fiyat ──
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Zero until a price is looked up, so an unpriced column adds no tax.
    /// </summary>
    public decimal TaxRate { get; set; } = 0m;
    public int? TaxId { get; set; }

    public string? PriceSource { get; set; }
    /// <summary>Müşteri-özel iskonto yüzdesi (0-100).</summary>
    public decimal DiscountPercentage { get; set; }

    /// <summary>İskonto sonrası birim fiyat.</summary>
    public decimal EffectiveUnitPrice { get; set; }

    // ── Eşleşme öğrenme ──
    /// <summary>true ise commit'te bu ürünün eşleşmesi kalıcı olarak öğrenilir.</summary>
    public bool LearnOnCommit { get; set; }

    // ── Paket uyuşmazlığı uyarısı ──
    /// <summary>
    /// Koli başına adet ile ürünün paket bilgisi uyuşmuyorsa dolu gelir. NULL normal.
    /// Commit hatası DEĞİL, önizleme uyarısı.
    /// </summary>
    public string? PackMismatchWarning { get; set; }
}

/// <summary>Mağaza satırı + eşleşen şube.</summary>
public class BulkImportStoreRow
{
    public int RowNumber { get; set; }
    public string ExternalCode { get; set; } = "";
    public string ExternalName { get; set; } = "";

    public int? BranchPartnerId { get; set; }
    public string? BranchName { get; set; }
    public string? MatchReason { get; set; }
    /// <summary>
    /// Same rule for stores: only BranchPartnerId decides the match, not BranchName.
    /// </summary>
    public bool IsMatched => BranchPartnerId.HasValue;

    /// <summary>Şubenin varsayılan teslimat adresi.</summary>
    public int? ShippingAddressId { get; set; }
    /// <summary>
    /// A matched branch can still lack a default shipping address, so check both flags before
    /// saving.
    /// </summary>
    public bool HasShippingAddress => ShippingAddressId.HasValue;

    public List<BulkImportBranchCandidate> Candidates { get; set; } = new();

    // ── Kolileme (hücre bazında ham değerler) ──
    public Dictionary<int, decimal> CasesByColumn { get; set; } = new();
    public decimal TotalCases { get; set; }
    public decimal TotalUnits { get; set; }
    public decimal TotalPallets { get; set; }
    /// <summary>Sipariş satırına taşınan palet adedi.</summary>
    public int PalletLineQty { get; set; }

    /// <summary>Bu mağaza için net/KDV/toplam.</summary>
    public decimal SubtotalNet { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }

    /// <summary>true ise mağaza commit'e dahil edilir.</summary>
    public bool IsSelected { get; set; } = true;
    public string? CommitInfo { get; set; }

    // ── Eşleşme öğrenme ──
    /// <summary>
    /// Bkz. <see cref="BulkImportProductColumn.LearnOnCommit"/> — şube satırı için aynı.
    /// </summary>
    public bool LearnOnCommit { get; set; }
}

/// <summary>Şube aday satırı (fuzzy düzeltme önerileri için).</summary>
public class BulkImportBranchCandidate
{
    public int BranchPartnerId { get; set; }
    public string BranchName { get; set; } = "";
    public double Score { get; set; }
}

/// <summary>Ataması eksik ürün bilgisi.</summary>
public class BulkImportMissingAssignment
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
}

/// <summary>Şube seçenekleri.</summary>
public class BulkImportBranchInfo
{
    public int Id { get; set; }
    public string PartnerCode { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public int? ShippingAddressId { get; set; }
}

/// <summary>Şablon düzeni bilgisi.</summary>
public class BulkOrderTemplateLayout
{
    /// <summary>
    /// "MatrixStoresInRows": satır = mağaza, sütun = ürün.
    /// "MatrixStoresInColumns": devrik eşdeğeri.
    /// </summary>
    public string Orientation { get; set; } = "MatrixStoresInRows";

    public int ProductCodeRow { get; set; } = 3;
    public int ProductNameRow { get; set; } = 4;
    public int UnitsPerCaseRow { get; set; } = 5;
    public int CasesPerPalletRow { get; set; } = 6;
    /// <summary>
    /// With FirstProductColumn 2 and ProductColumnStep 2, product columns are 2, 4, 6 and so on,
    /// leaving a gap between them.
    /// </summary>
    public int FirstProductColumn { get; set; } = 2;
    /// <summary>Ürün sütunları arası artırım.</summary>
    public int ProductColumnStep { get; set; } = 2;
    public string StoreColumn { get; set; } = "A";
    /// <summary>
    /// Data starts below the header rows 3 to 6 (code, name, units per case, cases per pallet).
    /// </summary>
    public int DataStartRow { get; set; } = 7;
    /// <summary>
    /// Shown only as a string; other values are not limited by this type.
    /// </summary>
    public string QuantityUnit { get; set; } = "CASE";

    /// <summary>Mağaza kodu ayrıştırma deseni.</summary>
    public string StoreCodeRegex { get; set; } = @"^\s*(\d{2,})\s*[-–]";

    /// <summary>Atlanacak satırların işaretleri.</summary>
    public List<string> SkipRowMarkers { get; set; } = new() { "TOPLAM" };

    /// <summary>Şablonu tanımlayan hücre imzaları.</summary>
    public List<BulkOrderSignatureCell> SignatureCells { get; set; } = new();
}

/// <summary>Şablon imza hücresi: hücre ve içermesi beklenen metin.</summary>
public class BulkOrderSignatureCell
{
    /// <summary>
    /// Both may be null; no check is made here that the cell reference or text is filled in.
    /// </summary>
    public string? Cell { get; set; }       // ör. "E1"
    public string? Contains { get; set; }   // ör. "BUNU KULLANIN"
}

#endregion

#region Commit

/// <summary>Toplu sipariş kaydı için kullanıcı tarafından seçilen seçenekler.</summary>
public class BulkOrderCommitOptions
{
    public int? WarehouseId { get; set; }
    /// <summary>
    /// Both defaults come from the local clock when the object is built, not when the commit runs.
    /// </summary>
    public DateTime OrderDate { get; set; } = DateTime.Now;
    public DateTime RequestedDeliveryDate { get; set; } = DateTime.Today.AddDays(1);
    public string? CustomerReference { get; set; }
    public int? CreatedBy { get; set; }
    /// <summary>true = mükerrer dosya kontrolünü atla.</summary>
    public bool ForceDuplicate { get; set; }
}

/// <summary>Commit ilerleme bilgisi.</summary>
public class BulkOrderCommitProgress
{
    public int Processed { get; set; }
    public int Total { get; set; }
    public string Current { get; set; } = "";
}

/// <summary>Tek bir mağaza satırının commit sonucu — başarılı ya da hatalı.</summary>
public class BulkOrderStoreResult
{
    public string ExternalCode { get; set; } = "";
    public string StoreName { get; set; } = "";
    public int? OrderId { get; set; }
    public string? OrderNumber { get; set; }
    public decimal OrderTotal { get; set; }
    public string? Message { get; set; }

    /// <summary>Sipariş onaylandı mı.</summary>
    public bool IsConfirmed { get; set; }
}

/// <summary>Toplu sipariş kaydı sonucu.</summary>
public class BulkOrderCommitResult
{
    public int BatchId { get; set; }

    public List<BulkOrderStoreResult> StoreResults { get; set; } = new();
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Success is judged only by OrderId being set, so an order that was written but not confirmed
    /// still counts here and also in UnconfirmedCount.
    /// </summary>
    public int SuccessCount => StoreResults.Count(r => r.OrderId.HasValue);
    /// <summary>
    /// A result counts as failed only when it has no order and its external code is not "-";
    /// entries coded "-" carry batch-level messages and are left out of both counts.
    /// </summary>
    public int FailedCount => StoreResults.Count(r => r.OrderId is null && r.ExternalCode != "-");

    /// <summary>Sipariş yazıldı ama onaylanamadı.</summary>
    public int UnconfirmedCount => StoreResults.Count(r => r.OrderId.HasValue && !r.IsConfirmed);

    /// <summary>
    /// Only results with an order are summed, so a failed store's OrderTotal never reaches the
    /// realized total.
    /// </summary>
    public decimal RealizedTotal => StoreResults.Where(r => r.OrderId.HasValue).Sum(r => r.OrderTotal);

    public string? BlockedReason { get; set; }
    /// <summary>
    /// An empty string counts as not blocked, the same as null.
    /// </summary>
    public bool IsBlocked => !string.IsNullOrEmpty(BlockedReason);
}
#endregion
