/*
 * Fills in the shared list page base for business partners. The overrides supply the base query of
 * non-deleted partners, the text and partner-type filters and the default sort by PartnerCode.
 * They also supply a currency lookup and how new records are created, copied and validated. The
 * base class drives loading and saving by calling these, and changing SelectedPartnerTypeFilter
 * reruns the search.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Cari kartlar (müşteri ve tedarikçi): kod, unvan, vergi ve iletişim bilgileri.</summary>
public partial class BusinessPartnersViewModel : ModernListPageViewModel<BusinessPartner>
{
    [ObservableProperty] private ObservableCollection<Currency> _currencies = new();
    [ObservableProperty] private BusinessPartnerType? _selectedPartnerTypeFilter;

    public IReadOnlyList<BusinessPartnerType> PartnerTypes { get; } = Enum.GetValues<BusinessPartnerType>();

    public override string RequiredPermissionCode => "MDM.PARTNERS.VIEW";

    public BusinessPartnersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Cariler", "Müşteri ve tedarikçi kartları", "AccountGroup")
    {
        // The task is started without awaiting, so the constructor returns before initialization
        // finishes.
        _ = InitializeAsync();
    }

    /// <summary>
    /// The toolkit generates this hook for the observable field. Each change of the type filter,
    /// including to null, starts a new search without awaiting it.
    /// </summary>
    partial void OnSelectedPartnerTypeFilterChanged(BusinessPartnerType? value) => _ = SearchAsync();

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            Currencies = new ObservableCollection<Currency>(await MdmLookups.CurrenciesAsync(context));
        }
        catch (Exception ex)
        {
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    protected override IQueryable<BusinessPartner> GetBaseQuery(CyriviaDbContext context)
        => context.BusinessPartners.AsNoTracking().Where(p => !p.IsDeleted);

    protected override IQueryable<BusinessPartner> ApplySearchFilter(IQueryable<BusinessPartner> query, string searchText)
    {
        // Code and name are compared in lower case, so "abc" matches "ABC01". Tax number and phone
        // are matched against the lowered text as stored, which only matters when the text
        // contains letters.
        var arama = searchText.ToLower();
        return query.Where(p =>
            (p.PartnerCode != null && p.PartnerCode.ToLower().Contains(arama)) ||
            (p.CompanyName != null && p.CompanyName.ToLower().Contains(arama)) ||
            (p.TaxNumber != null && p.TaxNumber.Contains(arama)) ||
            (p.Phone != null && p.Phone.Contains(arama)));
    }

    protected override IQueryable<BusinessPartner> ApplyAdvancedFilters(IQueryable<BusinessPartner> query)
        => SelectedPartnerTypeFilter is { } type ? query.Where(p => p.PartnerType == type) : query;

    protected override async Task ClearFiltersAsync()
    {
        // The filter is reset before the base call so the base reload runs without the type
        // filter.
        SelectedPartnerTypeFilter = null;
        await base.ClearFiltersAsync();
    }

    protected override Expression<Func<BusinessPartner, object>> GetDefaultOrderExpression() => p => p.PartnerCode!;

    protected override BusinessPartner CreateNewEntity() => new()
    {
        PartnerType = BusinessPartnerType.Customer,
        CurrencyId = Currencies.FirstOrDefault(c => c.CurrencyCode == "TRY")?.Id ?? Currencies.FirstOrDefault()?.Id ?? 0
    };

    protected override BusinessPartner CloneEntity(BusinessPartner source) => MdmLookups.ScalarCopy(source);

    protected override bool ValidateEntity(BusinessPartner entity)
    {
        if (string.IsNullOrWhiteSpace(entity.PartnerCode) || string.IsNullOrWhiteSpace(entity.CompanyName) || entity.CurrencyId == 0)
        {
            SetError("Cari kodu, unvan ve para birimi zorunludur.");
            return false;
        }
        return true;
    }
}
