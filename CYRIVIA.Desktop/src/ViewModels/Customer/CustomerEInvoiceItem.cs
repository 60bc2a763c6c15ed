/*
 * Holds one customer with its profile count, invoice type text and optional default alias.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public class CustomerEInvoiceItem
    {
        /// <summary>
        /// Null until assigned; the null-forgiving default only silences nullable warnings.
        /// </summary>
        public BusinessPartner Customer { get; set; } = null!;
        public int ProfileCount { get; set; }

        public string InvoiceTypeText { get; set; } = string.Empty;

        public string? DefaultAlias { get; set; }
    }
}
