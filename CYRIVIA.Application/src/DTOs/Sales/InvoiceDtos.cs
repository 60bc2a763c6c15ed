using System.Collections.Generic;

namespace CYRIVIA.Application.DTOs.Sales
{
    /// <summary>
    /// İrsaliye detayı DTO'su
    /// </summary>
    public class DeliveryNoteDetailDto
    {
        public int Id { get; set; }
        public int DeliveryNoteId { get; set; }
        public int LineNumber { get; set; }

        // Sipariş Referansı
        public int? SalesOrderDetailId { get; set; }

        // Ürün
        public int ProductId { get; set; }
        public string? ProductCode { get; set; }
        public string? ProductName { get; set; }
        public string? ProductDescription { get; set; }

        // Miktar
        public decimal QuantityShipped { get; set; }
        public int UnitId { get; set; }
        public string? UnitCode { get; set; }
        public string? UnitName { get; set; }

        // Faturalanma Durumu
        public decimal InvoicedQuantity { get; set; }
        /// <summary>
        /// For example, 10 shipped and 4 invoiced leaves 6; the result can go negative if
        /// over-invoiced.
        /// </summary>
        public decimal OpenToInvoice => QuantityShipped - InvoicedQuantity;

        // Koli
        public decimal? CaseQuantity { get; set; }
        public int? UnitsPerCase { get; set; }
        public int? PackageDefinitionId { get; set; }

        // Lot
        public int? InventoryLotId { get; set; }
        public string? LotNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? ProductionDate { get; set; }

        // Lokasyon
        public int? WarehouseLocationId { get; set; }
        public string? WarehouseLocationCode { get; set; }

        public string? Notes { get; set; }

        // Hesaplanan
        public int? DaysUntilExpiry => ExpiryDate.HasValue
            ? (ExpiryDate.Value.Date - DateTime.Now.Date).Days
            : null;
    }

    /// <summary>
    /// İrsaliye oluşturma DTO'su
    /// </summary>
    public class CreateDeliveryNoteDto
    {
        public int? SalesOrderId { get; set; }
        /// <summary>
        /// Carries several orders for one note; SalesOrderId covers the single-order case.
        /// </summary>
        public List<int>? SalesOrderIds { get; set; }
        public int CustomerId { get; set; }
        public int? CustomerBranchId { get; set; }
        public int? WarehouseId { get; set; }

        // Teslimat Bilgileri - YENİ STANDART ALANLAR
        public int ShippingAddressId { get; set; }  // Standart teslimat adresi (FK -> CustomerAddresses)
        /// <summary>
        /// Captured when the object is built, not when it is saved.
        /// </summary>
        public DateTime DeliveryDate { get; set; } = DateTime.Now;
        public int? VehicleId { get; set; }             // Araç (FK -> Vehicle)
        public int? DriverId { get; set; }              // Sürücü (FK -> DriverEmployee)
        public string? ShippingMethod { get; set; }
        public string? Carrier { get; set; }
        public string? TrackingNumber { get; set; }
        public string? VehiclePlate { get; set; }
        public string? DriverName { get; set; }
        public string? DriverPhone { get; set; }
        public string? DriverTcNo { get; set; }
        public string? TrailerPlate { get; set; }
        public string? Notes { get; set; }

        public List<CreateDeliveryNoteDetailDto> Details { get; set; } = new();
    }

    /// <summary>
    /// İrsaliye detay oluşturma DTO'su
    /// </summary>
    public class CreateDeliveryNoteDetailDto
    {
        public int LineNumber { get; set; }
        public int? SalesOrderDetailId { get; set; }
        public int ProductId { get; set; }
        public decimal QuantityShipped { get; set; }
        public int UnitId { get; set; }
        public decimal? CaseQuantity { get; set; }
        public int? UnitsPerCase { get; set; }
        public int? PackageDefinitionId { get; set; }
        public int? InventoryLotId { get; set; }
        public string? LotNumber { get; set; }
        public int? WarehouseLocationId { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Satış faturası oluşturma DTO'su
    /// </summary>
    public class CreateSalesInvoiceDto
    {
        public DateTime InvoiceDate { get; set; } = DateTime.Now;
        /// <summary>
        /// Has no default, so it stays DateTime.MinValue unless set.
        /// </summary>
        public DateTime DueDate { get; set; }

        public int? SalesOrderId { get; set; }
        public int? SourceQuotationId { get; set; }
        public int CustomerId { get; set; }
        public int? CustomerBranchId { get; set; }  // Şube seçimi
        public int? DeliveryNoteId { get; set; }
        /// <summary>
        /// Invoices several delivery notes at once; DeliveryNoteId covers the single-note case.
        /// </summary>
        public List<int>? DeliveryNoteIds { get; set; }

        // Fatura Kesilen Firma (CompanyLocation with HQ function)
        public int BillingAddressId { get; set; }

        // Tevkifat
        public string? WithholdingTaxCode { get; set; }      // Tevkifat Kodu (KDV%-PPP veya GVDY / Ör: 5/10-601)
        public decimal? WithholdingTaxRate { get; set; }     // Stopaj Oranı
        
        // Excel migrasyonundan geçmiş faturalar
        public string? ExternalInvoiceNumber { get; set; }
        /// <summary>
        /// This field and ExternalInvoiceNumber carry existing identifiers for invoices imported
        /// with HistoricalImport.
        /// </summary>
        public string? EInvoiceUUID { get; set; }
        public bool HistoricalImport { get; set; }
        
        // Sevk Fişi (DespatchAdvice) bilgileri
        public DateTime? DispatchDate { get; set; }
        public string? DispatchNumber { get; set; }

        public int CurrencyId { get; set; }
        /// <summary>
        /// 1 is the default for invoices in the local currency.
        /// </summary>
        public decimal ExchangeRate { get; set; } = 1;
        public int? PaymentTermId { get; set; }
        public decimal DiscountPercent { get; set; }
        public string? Notes { get; set; }
        public int? CreatedBy { get; set; }

        /// <summary>
        /// Faturanın kaynağı: "XML_IMPORT" | "DESPATCH_ADVICE" | "MANUEL" (default).
        /// </summary>
        public string SourceType { get; set; } = "MANUEL";

        /// <summary>
        /// Kabul edilen kodlar: SATIS | TEVKIFATLI | IADE | TEVKIFATLI_IADE | ISTISNA.
        /// Varsayılan SATIS.
        /// </summary>
        public string InvoiceTypeCode { get; set; } = "SATIS";

        /// <summary>
        /// Senaryo: 1=Temel, 2=Ticari.
        /// </summary>
        public int EInvoiceScenario { get; set; } = 1;
        
        // İhracat
        public string? ExportIncoterm { get; set; }          // Teslim Şekli (DAP, FOB, vb.)
        public string? ExportOrigin { get; set; }             // Menşei
        public string? ExportPaymentMethod { get; set; }      // Ödeme Şekli
        public int? ExportBankAccountId { get; set; }         // Banka Hesabı
        public int? ExportPackageKap { get; set; }            // Koli Sayısı
        public int? ExportPackageKoli { get; set; }           // Koli Tipi
        public decimal? ExportGrossWeight { get; set; }       // Brüt Ağırlık
        public decimal? ExportNetWeight { get; set; }         // Net Ağırlık
        public decimal? ExportFreightAmount { get; set; }     // Navlun
        public string? ExportTransportMode { get; set; }      // Taşıma Modu
        
        // İADE İÇİN EK ALANLAR
        public string? OriginalInvoiceNumber { get; set; }    // Orijinal fatura numarası (iade için zorunlu)
        public DateTime? OriginalInvoiceDate { get; set; }    // Orijinal fatura tarihi (iade için zorunlu)

        public List<CreateSalesInvoiceDetailDto> Details { get; set; } = new();
    }

    /// <summary>
    /// Satış faturası detay oluşturma DTO'su
    /// </summary>
    public class CreateSalesInvoiceDetailDto
    {
        public int LineNumber { get; set; }
        public int? SalesOrderDetailId { get; set; }
        /// <summary>
        /// Links this line to the shipped line it bills, so that line's InvoicedQuantity can grow.
        /// </summary>
        public int? DeliveryNoteDetailId { get; set; }
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
        public int UnitId { get; set; }
        public decimal? CaseQuantity { get; set; }
        public int? UnitsPerCase { get; set; }
        public int? PackageDefinitionId { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public int TaxId { get; set; }
        /// <summary>
        /// The rate is stored next to TaxId so the line keeps the rate in force when it was
        /// written.
        /// </summary>
        public decimal TaxRate { get; set; }
        public string? Notes { get; set; }
        
        // Lot Bilgileri
        public int? InventoryLotId { get; set; }
        public string? LotNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }

    /// <summary>
    /// Satış siparişi oluşturma DTO'su
    /// </summary>
    public class CreateSalesOrderDto
    {
        // Durum
        public bool HistoricalImport { get; set; }
        public DateTime OrderDate { get; set; } = DateTime.Now;

        // Satış kanalı.
        // Bilinen değerler: "MANUAL", "BULK", "EXCEL", "PURCHASE_PROPOSAL",
        // "MOBILE_API".
        public string? SalesChannel { get; set; }

        public int CustomerId { get; set; }
        public int? CustomerBranchId { get; set; }
        public int? ShippingAddressId { get; set; }

        // Satış Temsilcisi
        public string? SalespersonCode { get; set; }
        public string? SalespersonName { get; set; }

        // Tarihler
        public DateTime RequestedDeliveryDate { get; set; }
        public DateTime? ConfirmedDeliveryDate { get; set; }

        public int? PaymentTermId { get; set; }
        public int CurrencyId { get; set; }
        public decimal ExchangeRate { get; set; } = 1.0m;
        public decimal DiscountAmount { get; set; }
        public int? SourceQuotationId { get; set; }

        public string? CustomerPOReference { get; set; }
        public int? CostCenterId { get; set; }
        public string? Notes { get; set; }

        // Muhatap
        public int? ApprovedByContactId { get; set; }
        public string? ApprovedByName { get; set; }
        public string? ApprovedByTitle { get; set; }
        public string? ApprovedByPhone { get; set; }
        public string? ApprovedByEmail { get; set; }

        public int? CreatedBy { get; set; }

        /// <summary>
        /// Tohum/import unique kimligi. Ayni belge yeniden gonderildiginde
        /// mevcut kaydi eslemek icin kullanilir. UI akislari bos birakabilir.
        /// </summary>
        public string? ClientOperationKey { get; set; }

        /// <summary>
        /// True ise gonderilen birim fiyatlar korunur.
        /// </summary>
        public bool PricesAreAuthoritative { get; set; } = false;

        /// <summary>
        /// True ise gonderilen indirim degerleri korunur.
        /// </summary>
        public bool DiscountsAreAuthoritative { get; set; } = false;

        public List<CreateSalesOrderDetailDto> Details { get; set; } = new();
    }

    /// <summary>
    /// Satış siparişi detay oluşturma DTO'su
    /// </summary>
    public class CreateSalesOrderDetailDto
    {
        public int LineNumber { get; set; }
        public int ProductId { get; set; }
        public decimal OrderedQuantity { get; set; }
        public decimal? CaseQuantity { get; set; }
        public int? UnitsPerCase { get; set; }
        public int? PackageDefinitionId { get; set; }
        public int UnitId { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercentage { get; set; }
        public decimal TaxRate { get; set; }
        public int? WarehouseId { get; set; }
        /// <summary>
        /// A per-line override of the header RequestedDeliveryDate; null uses the header date.
        /// </summary>
        public DateTime? RequestedDeliveryDate { get; set; }
    }
}
