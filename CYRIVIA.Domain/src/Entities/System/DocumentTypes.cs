/*
 * Holds fixed string keys for document types and maps each key to a Turkish display label. GetAll
 * walks every key through GetDisplayName to produce value/text pairs. Adding a type therefore
 * needs three edits to show up everywhere: a constant, a switch arm and a yield line.
 */
namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Numara serisi için döküman türü sabitleri.
/// </summary>
public static class DocumentTypes
{
    /// <summary>
    /// Each value is spelled the same as its constant name. Changing a value changes which input
    /// strings GetDisplayName recognizes and which keys GetAll emits.
    /// </summary>
    public const string PriceList       = "PriceList";
    public const string ProductList     = "ProductList";
    public const string Product         = "Product";
    public const string Customer        = "Customer";
    public const string Supplier        = "Supplier";
    public const string SalesOrder      = "SalesOrder";
    public const string PurchaseOrder   = "PurchaseOrder";
    public const string DeliveryNote    = "DeliveryNote";
    public const string SalesInvoice    = "SalesInvoice";
    public const string PurchaseInvoice = "PurchaseInvoice";
    public const string ProductionOrder = "ProductionOrder";
    public const string Warehouse       = "Warehouse";
    public const string StockTransfer   = "StockTransfer";
    public const string Batch           = "Batch";
    public const string Lot             = "Lot";
    public const string Contract        = "Contract";
    public const string Quotation       = "Quotation";
    public const string EDispatch       = "EDispatch";
    public const string EInvoice        = "EInvoice";
    public const string EArchive        = "EArchive";
    public const string ExportInvoice   = "ExportInvoice";

    /// <summary>
    /// The input is compared exactly, with case, against the constants. Any other string, such as
    /// "salesorder" or an unknown key, falls to the discard arm and is returned unchanged rather
    /// than throwing. A null input also lands there and comes back as null.
    /// </summary>
    public static string GetDisplayName(string documentType) => documentType switch
    {
        PriceList       => "Fiyat Listesi",
        ProductList     => "Ürün Listesi",
        Product         => "Ürün",
        Customer        => "Müşteri",
        Supplier        => "Satıcı",
        SalesOrder      => "Satış Siparişi",
        PurchaseOrder   => "Satın Alma Siparişi",
        DeliveryNote    => "İrsaliye",
        SalesInvoice    => "Satış Faturası",
        PurchaseInvoice => "Alış Faturası",
        ProductionOrder => "Üretim Emri",
        Warehouse       => "Depo",
        StockTransfer   => "Stok Transferi",
        Batch           => "Parti",
        Lot             => "Lot",
        Contract        => "Sözleşme",
        Quotation       => "Teklif",
        EDispatch       => "e-İrsaliye",
        EInvoice        => "e-Fatura",
        EArchive        => "e-Arşiv Fatura",
        ExportInvoice   => "İhracat e-Fatura",
        _               => documentType
    };

    /// <summary>
    /// This is a lazy iterator: it produces pairs only as the caller enumerates, and each new
    /// enumeration recomputes the labels.
    /// </summary>
    public static IEnumerable<(string Value, string Text)> GetAll()
    {
        // The yield order here is the order callers receive, and it follows the declaration order
        // of the constants.
        yield return (PriceList,       GetDisplayName(PriceList));
        yield return (ProductList,     GetDisplayName(ProductList));
        yield return (Product,         GetDisplayName(Product));
        yield return (Customer,        GetDisplayName(Customer));
        yield return (Supplier,        GetDisplayName(Supplier));
        yield return (SalesOrder,      GetDisplayName(SalesOrder));
        yield return (PurchaseOrder,   GetDisplayName(PurchaseOrder));
        yield return (DeliveryNote,    GetDisplayName(DeliveryNote));
        yield return (SalesInvoice,    GetDisplayName(SalesInvoice));
        yield return (PurchaseInvoice, GetDisplayName(PurchaseInvoice));
        yield return (ProductionOrder, GetDisplayName(ProductionOrder));
        yield return (Warehouse,       GetDisplayName(Warehouse));
        yield return (StockTransfer,   GetDisplayName(StockTransfer));
        yield return (Batch,           GetDisplayName(Batch));
        yield return (Lot,             GetDisplayName(Lot));
        yield return (Contract,        GetDisplayName(Contract));
        yield return (Quotation,       GetDisplayName(Quotation));
        yield return (EDispatch,       GetDisplayName(EDispatch));
        yield return (EInvoice,        GetDisplayName(EInvoice));
        yield return (EArchive,        GetDisplayName(EArchive));
        // This is the last of 21 pairs, one per constant. A constant left out of this list would
        // still get a label from GetDisplayName but would never be listed.
        yield return (ExportInvoice,   GetDisplayName(ExportInvoice));
    }
}
