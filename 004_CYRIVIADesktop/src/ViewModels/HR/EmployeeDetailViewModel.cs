using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.HR;

public partial class EmployeeDetailViewModel : PageViewModel
{
    /// <summary>
    /// The source generator turns each underscore field into a public property named without the
    /// underscore that raises PropertyChanged, so renaming a field also renames the property that
    /// bindings use.
    /// </summary>
    [ObservableProperty]
    private int _employeeId;

    #region Summary Properties (from main query)

    [ObservableProperty]
    private string _employeeCode = string.Empty;

    [ObservableProperty]
    private string _employeeFullName = string.Empty;

    [ObservableProperty]
    private string _departmentName = string.Empty;

    [ObservableProperty]
    private string _positionName = string.Empty;

    [ObservableProperty]
    private string _managerName = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// This color stays in place until code assigns a status, even while StatusText is still empty.
    /// </summary>
    [ObservableProperty]
    private string _statusColor = "#4CAF50";

    [ObservableProperty]
    private string _seniorityText = string.Empty;

    [ObservableProperty]
    private string _hireDateText = string.Empty;

    #endregion

    #region Tab 0: Summary

    // Track which tabs have been loaded (lazy loading)
    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Each flag starts false, so every tab counts as unloaded from construction.
    /// </summary>
    [ObservableProperty]
    private bool _summaryTabLoaded;

    [ObservableProperty]
    private bool _identityTabLoaded;

    [ObservableProperty]
    private bool _contactTabLoaded;
    [ObservableProperty]
    private bool _employmentTabLoaded;

    [ObservableProperty]
    private bool _salaryTabLoaded;

    [ObservableProperty]
    private bool _sgkTabLoaded;

    [ObservableProperty]
    private bool _educationTabLoaded;
    [ObservableProperty]
    private bool _militaryHealthTabLoaded;

    [ObservableProperty]
    private bool _familyEmergencyTabLoaded;

    [ObservableProperty]
    private bool _documentsTabLoaded;

    [ObservableProperty]
    private bool _notesTabLoaded;

    #endregion

    #region Tab 1: Identity

    [ObservableProperty]
    private string _identityNumber = string.Empty;

    [ObservableProperty]
    private string _firstName = string.Empty;

    [ObservableProperty]
    private string _lastName = string.Empty;

    #endregion

    #region Tab 6: Leave (Izin)

    [ObservableProperty]
    private int _totalLeaveDays;

    [ObservableProperty]
    private int _usedLeaveDays;

    [ObservableProperty]
    private int _remainingLeaveDays;

    #endregion

    #region Tab 7: Attendance (Devam)

    [ObservableProperty]
    private int _totalWorkDays;

    [ObservableProperty]
    private string _currentShiftName = string.Empty;
    #endregion

    #region Identity & Personal

    /// <summary>
    /// A DateTime field defaults to DateTime.MinValue, 0001-01-01, so that date shows until real
    /// data is assigned.
    /// </summary>
    [ObservableProperty]
    private DateTime _birthDate;

    [ObservableProperty]
    private string _gender = string.Empty;

    /// <summary>
    /// These may hold null but start as empty strings, so anything reading them before data arrives
    /// gets text, not null.
    /// </summary>
    [ObservableProperty]
    private string? _fatherName = string.Empty;

    [ObservableProperty]
    private string? _motherName = string.Empty;

    [ObservableProperty]
    private string? _birthPlace = string.Empty;

    [ObservableProperty]
    private string? _nationality = string.Empty;

    [ObservableProperty]
    private string? _bloodType = string.Empty;

    #endregion
}
