/*
 * Reacts to tab and BOM selection changes by starting the matching data load for the new tab index
 * or BOM id.
 */
namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Sarf Malzeme Detay ViewModel
/// </summary>
public partial class ProductDetailViewModel : PageViewModel
{
    partial void OnSelectedTabIndexChanged(int value)
    {
        LoadTabDataAsync(value);
    }

    partial void OnSelectedBomChanged(BomListItem? value)
    {
        // Clearing the selection to null loads nothing.
        if (value != null)
            LoadBomDetailsAsync(value.Id);
    }
}
