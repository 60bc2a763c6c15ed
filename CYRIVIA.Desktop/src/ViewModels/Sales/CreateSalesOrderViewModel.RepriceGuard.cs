/*
 * Reports a line repricing as stale when the customer cascade token is stale, or when the line's
 * recorded token is missing or differs from the given one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Shared;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
    {
        private bool IsLineRepriceStale(int cascadeToken, object detail, int lineToken)
        {
            // With lineToken 3 and a recorded token of 4, the result is stale; it is also stale if
            // the detail has no entry.
            return _customerCascade.IsStale(cascadeToken)
                || !_lineRepriceTokens.TryGetValue(detail, out var cur)
                || cur != lineToken;
        }
    }
}
