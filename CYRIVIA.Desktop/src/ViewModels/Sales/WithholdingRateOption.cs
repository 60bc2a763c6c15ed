namespace CYRIVIA.Desktop.ViewModels.Sales;

// Predefined withholding tax option shown in the sales UI.
public record WithholdingRateOption(decimal Percent, string Display)
{
    /// <summary>
    /// Lists and combo boxes without a template show this label.
    /// </summary>
    public override string ToString() => Display;
}
