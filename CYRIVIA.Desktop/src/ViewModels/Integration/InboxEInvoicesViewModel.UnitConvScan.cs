/*
 * Groups the output of a unit-conversion scan into tuple entries and UnitConversionItemVM entries.
 */
using CYRIVIA.Desktop.ViewModels;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEInvoicesViewModel : PageViewModel
{
    private sealed class UnitConvScan
    {
        /// <summary>
        /// Both lists are getter-only and start empty, so callers fill them in place.
        /// </summary>
        public List<(int productId, decimal factor, int unitId)> Known { get; } = new();
        public List<UnitConversionItemVM> Unknown { get; } = new();
    }
}
