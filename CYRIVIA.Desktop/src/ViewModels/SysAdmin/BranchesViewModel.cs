/*
 * Branch definitions built on ModernListPageViewModel, which supplies the list page. This class
 * fills in the query, search, ordering, new-entity, copy and validation hooks for Branch, plus the
 * company lookup those hooks rely on.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>Şube tanımları (firmaya bağlı).</summary>
public partial class BranchesViewModel : ModernListPageViewModel<Branch>
{
    [ObservableProperty] private ObservableCollection<Company> _companies = new();

    public override string RequiredPermissionCode => "SYS.BRANCHES.VIEW";

    public BranchesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Şubeler", "Firma şube tanımları", "SourceBranch")
    {
        // Fire-and-forget start of the base class loading.
        _ = InitializeAsync();
    }

    protected override async Task LoadLookupsAsync()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Only active, non-deleted companies are offered, and CreateNewEntity takes its default
        // company from this list.
        Companies = new(await db.Companies.AsNoTracking().Where(c => !c.IsDeleted && c.IsActive).OrderBy(c => c.CompanyName).ToListAsync());
    }

    protected override IQueryable<Branch> GetBaseQuery(CyriviaDbContext context)
        => context.Branches.AsNoTracking().Include(b => b.Company).Where(b => !b.IsDeleted);

    protected override IQueryable<Branch> ApplySearchFilter(IQueryable<Branch> query, string searchText)
        => query.Where(b => b.BranchCode.Contains(searchText) || b.BranchName.Contains(searchText) || (b.City != null && b.City.Contains(searchText)));

    protected override Expression<Func<Branch, object>> GetDefaultOrderExpression() => b => b.BranchCode;

    /// <summary>
    /// The default company is the one marked IsDefault, otherwise the first in the list. With no
    /// companies it is 0, which ValidateEntity then rejects.
    /// </summary>
    protected override Branch CreateNewEntity() => new() { IsActive = true, CompanyId = Companies.FirstOrDefault(c => c.IsDefault)?.Id ?? Companies.FirstOrDefault()?.Id ?? 0 };

    /// <summary>
    /// Scalar fields, including the creation fields, are copied; the Company navigation is not.
    /// </summary>
    protected override Branch CloneEntity(Branch s) => new()
    {
        Id = s.Id, CompanyId = s.CompanyId, BranchCode = s.BranchCode, BranchName = s.BranchName, Address = s.Address, District = s.District,
        City = s.City, Phone = s.Phone, Email = s.Email, IsHeadquarters = s.IsHeadquarters, IsActive = s.IsActive,
        CreatedDate = s.CreatedDate, CreatedBy = s.CreatedBy
    };

    protected override bool ValidateEntity(Branch b)
    {
        // A CompanyId of 0 or less is refused before code and name are checked.
        if (b.CompanyId <= 0) { SetError("Firma seçiniz."); return false; }
        if (string.IsNullOrWhiteSpace(b.BranchCode) || string.IsNullOrWhiteSpace(b.BranchName)) { SetError("Şube kodu ve adı zorunludur."); return false; }
        return true;
    }
}
