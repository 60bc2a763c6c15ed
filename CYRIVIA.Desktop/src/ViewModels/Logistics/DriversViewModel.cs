/*
 * Supplies the driver-specific parts of a generic list page. The overrides give the base class the
 * driver query, a search filter, a default sort by first name, and the steps to create, copy and
 * validate a driver. LoadStatisticsAsync fills the active and inactive counters. Each database
 * access opens its own short-lived context from the injected factory.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace CYRIVIA.Desktop.ViewModels.Logistics;

/// <summary>
/// Sürücüler ViewModel
/// </summary>
public partial class DriversViewModel : ModernListPageViewModel<Driver>
{
    #region Observable Properties
    
    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _inactiveCount;

    [ObservableProperty]
    private bool _isImporting;
    
    public override string RequiredPermissionCode => "LOG.DRIVERS.VIEW";
    #endregion

    #region Constructor

    public DriversViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Şoförler", "Şoför tanımları ve yönetimi", "AccountTie")
    {
        InitializeAsync();
    }
    #endregion

    #region Abstract Implementations

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            
            // Every driver row is read into memory and counted twice, so the two counts always sum
            // to the rows read; for example, 5 active and 2 inactive drivers give ActiveCount 5
            // and InactiveCount 2. If anything fails, both counters keep their previous values.
            var drivers = await context.Drivers
                .AsNoTracking()
                .ToListAsync();

            ActiveCount = drivers.Count(d => d.IsActive);
            InactiveCount = drivers.Count(d => !d.IsActive);
        }
        catch
        {
            // Silently ignore statistics errors
        }
    }

    protected override IQueryable<Driver> GetBaseQuery(CyriviaDbContext context)
    {
        return context.Drivers.AsNoTracking();
    }

    protected override IQueryable<Driver> ApplySearchFilter(IQueryable<Driver> query, string searchText)
    {
        // Only the names are compared case-insensitively. TcNo and Phone are matched as stored
        // against the lowercased text, which makes no difference for digits. For example, "ali"
        // matches a FirstName of "Ali".
        var arama = searchText.ToLower();
        return query.Where(d =>
            (d.FirstName != null && d.FirstName.ToLower().Contains(arama)) ||
            (d.LastName != null && d.LastName.ToLower().Contains(arama)) ||
            (d.TcNo != null && d.TcNo.Contains(arama)) ||
            (d.Phone != null && d.Phone.Contains(arama)));
    }

    protected override Expression<Func<Driver, object>> GetDefaultOrderExpression()
    {
        return d => d.FirstName;
    }

    protected override Driver CreateNewEntity()
    {
        // New drivers start active with empty required fields, so they fail ValidateEntity until
        // TcNo and both names are filled in.
        return new Driver
        {
            TcNo = string.Empty,
            FirstName = string.Empty,
            LastName = string.Empty,
            IsActive = true
        };
    }

    protected override Driver CloneEntity(Driver source)
    {
        // Only the listed fields are copied, including Id; any other Driver property keeps its
        // default on the copy.
        return new Driver
        {
            Id = source.Id,
            TcNo = source.TcNo,
            FirstName = source.FirstName,
            LastName = source.LastName,
            Phone = source.Phone,
            LicenseClass = source.LicenseClass,
            Notes = source.Notes,
            IsActive = source.IsActive
        };
    }

    protected override bool ValidateEntity(Driver entity)
    {
        // Checks run in this order and stop at the first failure with its message. TcNo must be
        // exactly 11 characters, all digits: "1234567890" and "1234567890A" fail, while
        // "12345678901" passes.
        if (string.IsNullOrWhiteSpace(entity.TcNo) || entity.TcNo.Length != 11 || !entity.TcNo.All(char.IsDigit))
        {
            SetError("TC Kimlik No 11 haneli sayısal olmalıdır!");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.FirstName))
        {
            SetError("Ad boş olamaz!");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.LastName))
        {
            SetError("Soyad boş olamaz!");
            return false;
        }

        // Reached only when all three checks pass, and it removes any earlier error message.
        ClearError();
        return true;
    }

    #endregion
    
    public override bool HasDetailsPage => false;
    public override bool SupportsDuplicate => false;
    public override bool HasReports => true;
}
