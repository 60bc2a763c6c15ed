using CYRIVIA.Desktop.Converters;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Status choices of the production screens: the stored code and its Turkish text.</summary>
public static class ProductionStatusOptions
{
    /// <summary>Production line statuses (ProductionLine.Status codes).</summary>
    public static readonly StatusDisplayItem[] LineStatuses =
        new[] { "IDLE", "ACTIVE", "MAINTENANCE", "STOPPED" }
            .Select(s => new StatusDisplayItem(s, ProductionLinesViewModel.GetStatusText(s))).ToArray();
}
