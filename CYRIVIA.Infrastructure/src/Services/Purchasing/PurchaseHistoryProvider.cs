using System;
using System.Collections.Generic;

namespace CYRIVIA.Infrastructure.Services.Purchasing
{
    /// <summary>
    /// Read-only summary of a yard's recent procurement history for one item /
    /// catalogue line — the last PO, a PO-price trend, recent AP invoices, blanket lines and
    /// previous requisitions.
    /// </summary>
    public sealed class PurchaseHistoryInfo
    {
        /// <summary>
        /// HasAny counts an empty list as no history, so a LastPurchase alone still makes it true.
        /// The lists are get-only and never null, so their Count is read without a null check.
        /// </summary>
        public bool HasAny => LastPurchase != null || PriceHistory.Count > 0 || RecentInvoices.Count > 0
                              || Agreements.Count > 0 || PreviousRequisitions.Count > 0;

        /// <summary>The most recent PO line for this yard / item.</summary>
        public PurchaseHistoryLine? LastPurchase { get; set; }
        /// <summary>Distinct PO lines, newest first, for the price trend.</summary>
        public List<PurchaseHistoryLine> PriceHistory { get; } = new();
        /// <summary>Recent AP invoice lines matching the item (by PartNo/description).</summary>
        public List<PurchaseHistoryLine> RecentInvoices { get; } = new();
        /// <summary>Blanket-purchase-agreement (framework) lines for this item.</summary>
        public List<PurchaseHistoryLine> Agreements { get; } = new();
        /// <summary>Earlier requisition lines for this item.</summary>
        public List<PurchaseHistoryLine> PreviousRequisitions { get; } = new();
    }

    /// <summary>
    /// One row of history shared by all five sections. Date, price and quantity are nullable
    /// because a source line may lack them.
    /// </summary>
    public sealed class PurchaseHistoryLine
    {
        /// <summary>
        /// Defaults to an empty string so callers never see a null label.
        /// </summary>
        public string Label { get; set; } = "";
        public DateTime? Date { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? Quantity { get; set; }
        public string? Extra { get; set; }
    }
}
