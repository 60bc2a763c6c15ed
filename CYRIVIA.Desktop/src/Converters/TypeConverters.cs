/*
 * Display converters that replace stored type codes with Turkish labels for the UI. Each class
 * owns a case-insensitive code-to-label table. Convert returns the label for a known string and
 * otherwise the value's own text, with null shown as an empty string. Only the customer type
 * converter can map an edited label back to its code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace CYRIVIA.Desktop.Converters
{
    public class CustomerTypeConverter : IValueConverter
    {
        /// <summary>
        /// Keys are the stored codes. Labels should stay distinct, because ConvertBack returns the
        /// code of the first label that matches.
        /// </summary>
        private static readonly Dictionary<string, string> TypeMappings = new(StringComparer.OrdinalIgnoreCase)
        {
            { "RETAIL", "Perakende" },
            { "WHOLESALE", "Toptan" },
            { "DISTRIBUTOR", "Distribütör" },
            { "CORPORATE", "Kurumsal" },
            { "EXPORT", "İhracat" }
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string str && TypeMappings.TryGetValue(str, out var mapped) ? mapped : value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Reverses the table with a linear scan, so "toptan" returns "WHOLESALE". A string that
        /// matches no label, and any non-string value, is returned unchanged as the value for the
        /// source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string str)
            {
                foreach (var kvp in TypeMappings)
                {
                    if (kvp.Value.Equals(str, StringComparison.OrdinalIgnoreCase))
                        return kvp.Key;
                }
            }
            return value;
        }
    }

    public class DocumentTypeDisplayConverter : IValueConverter
    {
        /// <summary>
        /// One-way table of document kinds; a kind missing here is shown under its raw code, so
        /// "Invoice" displays as "Invoice".
        /// </summary>
        private static readonly Dictionary<string, string> TypeMappings = new(StringComparer.OrdinalIgnoreCase)
        {
            { "PriceList", "Fiyat Listesi" },
            { "ProductList", "Ürün Listesi" },
            { "Product", "Ürün" },
            { "Customer", "Müşteri" },
            { "Supplier", "Satıcı" },
            { "SalesOrder", "Satış Siparişi" },
            { "PurchaseOrder", "Satın Alma Siparişi" },
            { "DeliveryNote", "İrsaliye" },
            { "SalesInvoice", "Satış Faturası" },
            { "PurchaseInvoice", "Alış Faturası" },
            { "ProductionOrder", "Üretim Emri" },
            { "Warehouse", "Depo" },
            { "StockTransfer", "Stok Transferi" },
            { "Batch", "Parti" },
            { "Lot", "Lot" },
            { "Contract", "Sözleşme" },
            { "Quotation", "Teklif" }
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string str && TypeMappings.TryGetValue(str, out var mapped) ? mapped : value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
