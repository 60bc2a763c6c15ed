/*
 * Holds the employee detail page's personal, contact, employment, salary, banking and registration
 * values as private fields. The CommunityToolkit source generator turns each one into a public
 * property that raises change notifications, so bound views update whenever a value is set. The
 * lookup lists for departments, positions and managers sit alongside the integer ID fields that
 * refer to them.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Desktop.ViewModels.HR;

public partial class EmployeeDetailViewModel : PageViewModel
{
    [ObservableProperty]
    private string? maritalStatus;

    [ObservableProperty]
    private int? numberOfChildren;

    [ObservableProperty]
    private string? driverLicenseClass;

    [ObservableProperty]
    private DateTime? driverLicenseDate;

    [ObservableProperty]
    private string? personalEmail;

    [ObservableProperty]
    private string? workEmail;

    [ObservableProperty]
    private string? mobilePhone;

    [ObservableProperty]
    private string? homePhone;

    [ObservableProperty]
    private string? address;

    [ObservableProperty]
    private string? city;

    [ObservableProperty]
    private string? district;

    [ObservableProperty]
    private string? postalCode;

    /// <summary>
    /// Starts at the current date, with a midnight time part, when the view model is created, so
    /// until it is assigned it reads as today rather than DateTime.MinValue.
    /// </summary>
    [ObservableProperty]
    private DateTime hireDate = DateTime.Today;

    [ObservableProperty]
    private DateTime? terminationDate;

    /// <summary>
    /// Non-nullable, so it reads 0 until set, unlike the nullable managerId, which can stay null.
    /// </summary>
    [ObservableProperty]
    private int departmentId;

    [ObservableProperty]
    private int positionId;

    [ObservableProperty]
    private int? managerId;

    [ObservableProperty]
    private string? employmentType;

    [ObservableProperty]
    private string? contractType;

    [ObservableProperty]
    private string? terminationReason;

    [ObservableProperty]
    private int? terminationCodeSGK;

    /// <summary>
    /// Starts as an empty collection, so bindings see an empty list rather than null before
    /// anything assigns it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Department> departments = [];

    [ObservableProperty]
    private ObservableCollection<Position> positions = [];

    /// <summary>
    /// A separate instance from positions. Replacing either instance raises that property's change
    /// notification, while adding items to an existing instance raises only the collection's own
    /// change events.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Position> filteredPositions = [];

    [ObservableProperty]
    private ObservableCollection<Employee> managers = [];

    /// <summary>
    /// Nullable, so an unset amount stays distinct from zero.
    /// </summary>
    [ObservableProperty]
    private decimal? grossSalary;

    [ObservableProperty]
    private decimal? netSalary;

    [ObservableProperty]
    private string? salaryCurrency;

    [ObservableProperty]
    private string? paymentMethod;

    [ObservableProperty]
    private string? bankName;

    [ObservableProperty]
    private string? bankBranch;

    [ObservableProperty]
    private string? iban;

    [ObservableProperty]
    private string? sgkSicilNo;

    [ObservableProperty]
    private string? sgkIsyeriNo;

    [ObservableProperty]
    private int? sgkSigortaKolu;

    [ObservableProperty]
    private string? sgkMeslekKodu;

    [ObservableProperty]
    private string? vergiDairesi;
}
