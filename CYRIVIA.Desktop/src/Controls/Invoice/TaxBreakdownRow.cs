namespace CYRIVIA.Desktop.Controls.Invoice;

/// <summary>
/// One line of a document's VAT breakdown: the rate's label (such as "%20"), the tax base at that
/// rate and the tax on it.
/// </summary>
public record TaxBreakdownRow(string Label, decimal TaxBase, decimal TaxAmount);
