/*
 * Pairs a unit label with a multiplier, which defaults to one, and a base-unit flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace CYRIVIA.Desktop.ViewModels.Integration;
public class LineUnitOption
{
    public string Label { get; set; } = "";
    public decimal Multiplier { get; set; } = 1m;
    public bool IsBase { get; set; }
}
