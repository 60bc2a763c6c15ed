/*
 * Partial hooks that the CommunityToolkit generator calls after observable properties of the
 * dispatch-list detail page are set. Each hook re-raises PropertyChanged for the computed
 * properties that read the changed value, or calls RotaGostergeleriniTazele, so bound views
 * refresh values that are not stored.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Services;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchListDetailViewModel : PageViewModel
{

    /// <summary>
    /// Status decides whether the stock decision panel shows, and it also affects the route
    /// indicators.
    /// </summary>
    partial void OnStatusChanged(DispatchListStatus value)
    {
        OnPropertyChanged(nameof(IsStockDecisionPanelVisible));
        RotaGostergeleriniTazele();
    }

    partial void OnTotalItemsChanged(int value) => OnPropertyChanged(nameof(KalemSeridiOzeti));

    partial void OnPreparedItemsChanged(int value) => OnPropertyChanged(nameof(KalemSeridiOzeti));

    partial void OnTotalRouteDistanceChanged(double value) => RotaGostergeleriniTazele();

    partial void OnEstimatedDurationChanged(string value) => OnPropertyChanged(nameof(RouteDurationText));

    partial void OnRoutePointsChanged(ObservableCollection<DetailRoutePoint> value)
    {
        // This runs when a new collection is assigned, so StopCount takes that collection's count
        // at the moment of assignment.
        StopCount = value.Count;
        RotaGostergeleriniTazele();
    }

    partial void OnReturnToDepotChanged(bool value)
    {
        // Skipped while loading so that filling the page does not start a route change; otherwise
        // the returned task is discarded, so the call is fire-and-forget.
        if (IsLoading)
            return;
        _ = RotaDegistiAsync();
    }

    partial void OnRouteSourceChanged(string value) => RotaGostergeleriniTazele();

    partial void OnRouteComputedAtChanged(DateTime? value) => OnPropertyChanged(nameof(RouteSourceBadge));

    partial void OnRouteWarningsChanged(ObservableCollection<string> value) => OnPropertyChanged(nameof(HasRouteWarnings));

    partial void OnDispatchDeliveryNotesChanged(ObservableCollection<DispatchDraftNoteDto> value) 
        => OnPropertyChanged(nameof(HasDispatchDeliveryNotes));
}
