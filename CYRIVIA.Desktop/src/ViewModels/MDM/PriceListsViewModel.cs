/*
 * Manages sales and purchase price lists on top of CrudViewModel, which supplies the shared list
 * and edit flow through the overridden query, search, ordering, creation, cloning and validation
 * hooks. Currencies are loaded before the base initialization, so new lists can default to a
 * currency. ViewDetailsAsync opens the selected list's items in PriceListDetailViewModel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Satış ve alış fiyat listeleri; bir listenin kalemleri PriceListDetailViewModel'de açılır.</summary>
public partial class PriceListsViewModel : CrudViewModel<PriceList>
{
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty] private ObservableCollection<Currency> _currencies = new();

    public IReadOnlyList<PriceListType> ListTypes { get; } = Enum.GetValues<PriceListType>();

    public override string RequiredPermissionCode => "MDM.PRICELISTS.VIEW";
    public override bool HasDetailsPage => true;

    public PriceListsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, "Fiyat Listeleri", "Satış ve alış fiyat listeleri", "Tag")
    {
        _serviceProvider = serviceProvider;
        // Initialization starts from the constructor without being awaited, so the currencies and
        // the list fill in after construction.
        _ = InitializeAsync();
    }

    public override async Task InitializeAsync()
    {
        // The context is disposed before the base initialization, which opens its own context.
        await using (var context = await _contextFactory.CreateDbContextAsync())
            Currencies = new ObservableCollection<Currency>(await MdmLookups.CurrenciesAsync(context));
        await base.InitializeAsync();
    }

    protected override IQueryable<PriceList> GetBaseQuery(CyriviaDbContext context)
        => context.PriceLists.AsNoTracking().Include(p => p.Currency).Where(p => !p.IsDeleted);

    protected override IQueryable<PriceList> ApplySearchFilter(IQueryable<PriceList> query, string searchText)
    {
        var arama = searchText.ToLower();
        // Lowercasing both sides makes the match on code or name case-insensitive.
        return query.Where(p => p.Code.ToLower().Contains(arama) || p.Name.ToLower().Contains(arama));
    }

    /// <summary>
    /// Lists are shown by Priority by default.
    /// </summary>
    protected override System.Linq.Expressions.Expression<Func<PriceList, object>> GetDefaultOrderExpression() => p => p.Priority;

    protected override PriceList CreateNewEntity() => new()
    {
        Code = string.Empty,
        Name = string.Empty,
        EffectiveDate = DateTime.Today,
        CurrencyId = Currencies.FirstOrDefault(c => c.CurrencyCode == "TRY")?.Id ?? Currencies.FirstOrDefault()?.Id ?? 0
    };

    protected override PriceList CloneEntity(PriceList source) => MdmLookups.ScalarCopy(source);

    protected override bool ValidateEntity(PriceList entity)
    {
        // A CurrencyId of 0 counts as missing, alongside an empty code or name.
        if (string.IsNullOrWhiteSpace(entity.Code) || string.IsNullOrWhiteSpace(entity.Name) || entity.CurrencyId == 0)
        {
            SetError("Liste kodu, adı ve para birimi zorunludur.");
            return false;
        }
        return true;
    }

    /// <summary>Seçili listenin kalemlerini alt sayfada açar.</summary>
    protected override async Task ViewDetailsAsync()
    {
        if (SelectedItem == null) return;
        var detail = _serviceProvider.GetRequiredService<PriceListDetailViewModel>();
        // The detail page is loaded before navigation, so it opens with its data already in place.
        await detail.InitializeAsync(SelectedItem.Id);
        await _serviceProvider.GetRequiredService<INavigationService>().NavigateToAsync(detail);
    }
}
