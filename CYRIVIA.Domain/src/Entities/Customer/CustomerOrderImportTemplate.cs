namespace CYRIVIA.Domain.Entities.Customer
{
    /// <summary>Müşterinin sipariş dosyası düzeni (matris şablonu) — LayoutJson olarak saklanır.</summary>
    public class CustomerOrderImportTemplate : BaseEntity
    {
        public int CustomerId { get; set; }
        public string TemplateName { get; set; } = string.Empty;
        public string FileType { get; set; } = "XLSX";
        public string LayoutJson { get; set; } = string.Empty;
    }

    /// <summary>Müşterinin dosyalarındaki dış şube kodunun sistemdeki şube (iş ortağı) eşleşmesi.</summary>
    public class CustomerBranchCodeMatch : BaseEntity
    {
        public int CustomerId { get; set; }
        public string ExternalBranchCode { get; set; } = string.Empty;
        public string? ExternalBranchName { get; set; }
        public int BranchPartnerId { get; set; }
    }
}
