/*
 * Maintains the master list of countries with their default currencies on top of the generic
 * list-page base, which drives loading, searching, ordering, creating, cloning and validating
 * through these overrides. Lookups load active currencies for selection, and statistics count
 * active countries and how many have a default currency. Each data method opens its own
 * short-lived context from the factory instead of sharing one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CYRIVIA.Desktop.ViewModels.Base;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class CountriesViewModel : ModernListPageViewModel<Country>
{
    public override string RequiredPermissionCode => "MDM.GEOGRAPHY.VIEW";

    [ObservableProperty]
    private ObservableCollection<Currency> _currencies = new();

    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _withCurrencyCount;

    [ObservableProperty]
    private int _withoutCurrencyCount;

    public CountriesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Ulkeler", "Ulke tanimlari ve varsayilan para birimleri", "Earth")
    {
        InitializeAsync();
    }

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only active currencies are offered, sorted by code. Assigning a new collection
            // replaces the whole list for bound views.
            var currencies = await context.Currencies
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .ToListAsync();
            Currencies = new ObservableCollection<Currency>(currencies);
        }
        catch (Exception ex)
        {
            SetError("Para birimleri yuklenirken hata: " + ex.Message);
        }
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Loads every country and counts in memory. The two currency counts ignore IsActive,
            // so together they always equal the total number of countries.
            var all = await context.Countries.AsNoTracking().ToListAsync();
            ActiveCount = all.Count(c => c.IsActive);
            WithCurrencyCount = all.Count(c => c.DefaultCurrencyId != null);
            WithoutCurrencyCount = all.Count(c => c.DefaultCurrencyId == null);
        }
        catch { }
    }

    /// <summary>
    /// Including DefaultCurrency lets the list show the currency without a separate query per row.
    /// </summary>
    protected override IQueryable<Country> GetBaseQuery(CyriviaDbContext context)
        => context.Countries.Include(c => c.DefaultCurrency).AsNoTracking();

    protected override IQueryable<Country> ApplySearchFilter(IQueryable<Country> query, string searchText)

    {

        // Both sides are lowercased, so the match ignores case: "tr" matches code "TR" or a name
        // containing "tr". Null columns are skipped rather than failing.
        var arama = searchText.ToLower();

        return query.Where(c =>

            (c.CountryCode != null && c.CountryCode.ToLower().Contains(arama)) ||

            (c.CountryName != null && c.CountryName.ToLower().Contains(arama)) ||

            (c.PhoneCode != null && c.PhoneCode.ToLower().Contains(arama)));

    }


    protected override Expression<Func<Country, object>> GetDefaultOrderExpression()
        => c => c.CountryName;


    protected override Country CreateNewEntity()
        => new Country
        {
            CountryCode = string.Empty,
            CountryName = string.Empty,
            IsActive = true
        };

    /// <summary>
    /// Copies the foreign key DefaultCurrencyId but not the DefaultCurrency navigation object.
    /// </summary>
    protected override Country CloneEntity(Country source) => new Country
    {
        Id = source.Id,
        CountryCode = source.CountryCode,
        CountryName = source.CountryName,
        PhoneCode = source.PhoneCode,
        DefaultCurrencyId = source.DefaultCurrencyId,
        IsActive = source.IsActive
    };

    protected override bool ValidateEntity(Country entity)
    {
        if (string.IsNullOrWhiteSpace(entity.CountryCode))
        {
            SetError("Ulke kodu bos olamaz!");
            return false;
        }
        // "TR" and "TUR" pass, "T" fails. The length is counted on the raw text, so " TR" passes
        // as three characters.
        if (entity.CountryCode.Length != 2 && entity.CountryCode.Length != 3)
        {
            SetError("Ulke kodu 2 veya 3 karakter olmalidir (ISO 3166)!");
            return false;
        }
        if (string.IsNullOrWhiteSpace(entity.CountryName))
        {
            SetError("Ulke adi bos olamaz!");
            return false;
        }
        // Checks stop at the first failure, so only one message is shown, and an earlier error
        // clears only once every check passes.
        ClearError();
        return true;
    }


    public override bool HasDetailsPage => false;
    public override bool SupportsDuplicate => true;
    public override bool HasReports => false;
}
