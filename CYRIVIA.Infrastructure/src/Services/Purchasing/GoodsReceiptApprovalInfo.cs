/*
 * Holds a flat summary of one goods receipt for approval or rejection steps, with settable
 * properties, display defaults and no behaviour, so the code that builds it must fill the counts
 * and flags itself.
 */
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Domain;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Integration;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing
{
    /// <summary>
    /// Goods Receipt onay/ret işlemlerinde kullanılan ek özet modeli.
    /// </summary>
    public class GoodsReceiptApprovalInfo
    {
        public int ReceiptId { get; set; }
        public string ReceiptNumber { get; set; } = "";
        /// <summary>
        /// Supplier and order start as placeholder text rather than null when they are never
        /// assigned.
        /// </summary>
        public string SupplierName { get; set; } = "Bilinmiyor";
        public string OrderNumber { get; set; } = "-";
        public int DetailCount { get; set; }
        public int ConditionFlaggedCount { get; set; }
        public string? ConditionSummary { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until assigned even though it is not declared
        /// nullable.
        /// </summary>
        public string ConditionWarning { get; set; }
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public IReadOnlyList<string> ConditionLabels { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> ConditionDetails { get; set; } = Array.Empty<string>();
        public bool HasScrapCandidate { get; set; }
        public bool HasExpiredAccepted { get; set; }
        public int NotAcceptedLineCount { get; set; }
        public int LottedLineCount { get; set; }
        /// <summary>
        /// Reads WAITING_QC until a status is assigned.
        /// </summary>
        public string ReceiptStatus { get; set; } = "WAITING_QC";
    }
}
