/*
 * Holds one supplier search result with a composed display label, plus a fixed list of line types
 * to choose from.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace CYRIVIA.Desktop.ViewModels.Integration;
public class SupplierSearchItem
{
    public int Id { get; set; }
    public string? TaxNumber { get; set; }
    public string CompanyName { get; set; } = "";
    public string? PartnerCode { get; set; }
    public CYRIVIA.Domain.Enums.BusinessPartnerType PartnerType { get; set; }
    /// <summary>
    /// With a partner code the label reads "code · name (tax)", and the tax part appears only when
    /// a tax number exists; without a code it is "name (tax)" or just the name.
    /// </summary>
    public string Display => !string.IsNullOrEmpty(PartnerCode)
        ? PartnerCode + " · " + CompanyName + (string.IsNullOrEmpty(TaxNumber) ? "" : " (" + TaxNumber + ")")
        : (!string.IsNullOrEmpty(TaxNumber) ? CompanyName + " (" + TaxNumber + ")" : CompanyName);
}
public class LineTypeOption
{
    /// <summary>
    /// A single static list of two entries; Code holds the value and Name the shown label.
    /// </summary>
    public static IReadOnlyList<LineTypeOption> All { get; } = new List<LineTypeOption>
    {
        new LineTypeOption { Code = "Product", Name = "EMTIA" },
        new LineTypeOption { Code = "Expense", Name = "GİDER" },
    };
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
