using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// One rectangle or label of a drawn plan (rack map, bulk location preview, pallet layer), placed
/// on a canvas at X,Y with size W×H. A shape with a Label draws text; Tag names what a click on it
/// selects. Colours are hex strings.
/// </summary>
public class BulkPreviewShape
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public string? Fill { get; set; }
    public string? Stroke { get; set; }
    public Thickness StrokeThickness { get; set; }
    public string? Label { get; set; }
    public double FontSize { get; set; } = 12;
    public string? TextColor { get; set; }
    public FontWeight Weight { get; set; } = FontWeights.Normal;
    public string? Tag { get; set; }
}
