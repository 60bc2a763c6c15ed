/*
 * Plain data rows for OEE analysis and production report views: OEE per production line, dated OEE
 * trend points, ranked downtime reasons and order totals per group. Callers fill every value
 * through setters; the only logic is read-only properties that sort a percentage into fixed level
 * labels.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Production
{
    #region OEE 分析頁面的子模型

    // OEE 生產線比較數據
    public class OEEByLineItem
    {
        public int ProductionLineId { get; set; }
        public string ProductionLineName { get; set; }
        /// <summary>
        /// OEE is treated as a 0–100 percentage; for example 72 gives "Good" in OEELevel and "İyi"
        /// in OEELevelText.
        /// </summary>
        public decimal OEE { get; set; }
        public decimal Availability { get; set; }
        public decimal Performance { get; set; }
        public decimal Quality { get; set; }
        public int TotalProduced { get; set; }

        // OEE 狀態標籤 (世界級、良好、平均、需改善)
        public string OEELevel => OEE switch
        {
            >= 85 => "WorldClass",
            >= 60 => "Good",
            >= 40 => "Average",
            _ => "Poor"
        };

        // OEE 等級文字
        public string OEELevelText => OEE switch
        {
            >= 85 => "Dünya Sınıfı",
            >= 60 => "İyi",
            >= 40 => "Ortalama",
            _ => "Zayıf"
        };
    }
    
    /// <summary>
    /// Holds one date's OEE figures for a trend series.
    /// </summary>
    public class OEETrendItem
    {
        public System.DateTime Date { get; set; }
        public decimal OEE { get; set; }
        public decimal Availability { get; set; }
        public decimal Performance { get; set; }
        public decimal Quality { get; set; }
        /// <summary>
        /// Uses the same 85/60/40 cut-offs as OEEByLineItem, so changing one set means changing the
        /// other to keep labels consistent.
        /// </summary>
        public string OEELevel => OEE switch
        {
            >= 85 => "WorldClass",
            >= 60 => "Good",
            >= 40 => "Average",
            _ => "Poor"
        };
    }

    // Downtime 停機原因排序數據
    public class DowntimeReasonItem
    {
        public string Reason { get; set; }
        public int TotalMinutes { get; set; }
        public int OccurrenceCount { get; set; }
        public decimal Percentage { get; set; }
        public int BarWidth { get; set; }
        public int Rank { get; set; }
    }

    #endregion

    #region 生產報表頁面的子模型

    // 生產組別統計摘要
    public class ProductionGroupSummaryItem
    {
        public string GroupName { get; set; }
        public int TotalOrders { get; set; }
        public int PlannedOrders { get; set; }
        public int ActiveOrders { get; set; }
        public int CompletedOrders { get; set; }
        public decimal TotalPlannedQty { get; set; }

        // 完成率 (完成/總數 * 100)
        public decimal CompletionRate => TotalOrders > 0
            ? (decimal)CompletedOrders * 100 / TotalOrders
            : 0;

        // 績效等級標籤
        public string StatusLevel => CompletionRate switch
        {
            >= 80 => "Good",
            >= 50 => "Average",
            _ => "Poor"
        };
    }

    #endregion
}
