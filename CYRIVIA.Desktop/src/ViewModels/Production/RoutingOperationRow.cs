using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// An operation row of the routing form's grid (a RoutingOperation being edited). A change of a
/// time column calls <see cref="SureDegisti"/> so the form's totals follow.
/// </summary>
public partial class RoutingOperationRow : ObservableObject
{
    public int Id { get; set; }
    [ObservableProperty] private int _sequence;
    [ObservableProperty] private string? _operationCode;
    [ObservableProperty] private string? _operationName;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private int _workCenterId;
    [ObservableProperty] private int? _alternateWorkCenterId;
    [ObservableProperty] private decimal _setupTime;
    [ObservableProperty] private decimal _runTime;
    [ObservableProperty] private decimal _waitTime;
    [ObservableProperty] private decimal _moveTime;
    [ObservableProperty] private decimal _queueTime;
    [ObservableProperty] private decimal _batchSize = 1;
    [ObservableProperty] private decimal _scrapRate;
    [ObservableProperty] private decimal _laborCost;
    [ObservableProperty] private decimal _machineCost;
    [ObservableProperty] private decimal _overheadCost;
    [ObservableProperty] private bool _isSubcontracted;
    [ObservableProperty] private int? _subcontractorId;
    [ObservableProperty] private bool _requiresInspection;
    [ObservableProperty] private string? _notes;

    /// <summary>The row's editable values as one string, for the form's unsaved-changes check.</summary>
    public string Fingerprint() => string.Join("|", Id, Sequence, OperationCode, OperationName, Description, WorkCenterId,
        AlternateWorkCenterId, SetupTime, RunTime, WaitTime, MoveTime, QueueTime, BatchSize, ScrapRate, LaborCost,
        MachineCost, OverheadCost, IsSubcontracted, SubcontractorId, RequiresInspection, Notes);

    /// <summary>Called after a time column (setup, run, wait, move, queue) changes.</summary>
    public Action? SureDegisti { get; set; }

    partial void OnSetupTimeChanged(decimal value) => SureDegisti?.Invoke();
    partial void OnRunTimeChanged(decimal value) => SureDegisti?.Invoke();
    partial void OnWaitTimeChanged(decimal value) => SureDegisti?.Invoke();
    partial void OnMoveTimeChanged(decimal value) => SureDegisti?.Invoke();
    partial void OnQueueTimeChanged(decimal value) => SureDegisti?.Invoke();
}
