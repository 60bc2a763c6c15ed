/*
 * Drives the bank list screen on top of a generic list-page base, supplying the bank query,
 * search, a country filter, statistics, the new-entity defaults, a copy step and validation. The
 * base class is expected to call these overrides when it loads or edits data. Each database
 * operation opens its own short-lived context from the factory. Changing the country filter
 * reloads the list. Deletion asks for confirmation and is refused while bank accounts still
 * reference the bank.
 */
using System.Linq.Expressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class BanksViewModel : ModernListPageViewModel<Bank>
{
    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _trCount;

    [ObservableProperty]
    private int _intlCount;

    [ObservableProperty]
    private string? _selectedCountryFilter;

    public override string RequiredPermissionCode => "MDM.BANKS.VIEW";

    /// <summary>
    /// These exact strings are matched in ApplyAdvancedFilters, so renaming an entry here silently
    /// disables its filter.
    /// </summary>
    public string[] CountryFilters => new[] { "Tümü", "Türkiye", "Uluslararası" };

    public BanksViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Bankalar",
            "Banka tanımları ve kurumsal bilgiler", "Bank")
    {
        // The generated setter runs OnSelectedCountryFilterChanged when the value changes from
        // null, so this line already starts a LoadDataAsync alongside InitializeAsync.
        SelectedCountryFilter = "Tümü";
        _ = InitializeAsync();
    }

    protected override IQueryable<Bank> GetBaseQuery(CyriviaDbContext context)
        => context.Banks.AsNoTracking();

    protected override IQueryable<Bank> ApplySearchFilter(IQueryable<Bank> query, string searchText)

    {

        // Both sides are lowercased for a case-insensitive match; for example "zir" matches a Code
        // of "ZIR01".
        var arama = searchText.ToLower();

        return query.Where(b =>

            b.Code.ToLower().Contains(arama) ||

            b.Name.ToLower().Contains(arama) ||

            b.ShortName.ToLower().Contains(arama) ||

            (b.SwiftCode != null && b.SwiftCode.ToLower().Contains(arama)));

    }


    protected override Expression<Func<Bank, object>> GetDefaultOrderExpression()
        => b => b.SortOrder;

    protected override IQueryable<Bank> ApplyAdvancedFilters(IQueryable<Bank> query)
    {
        // Any other value, including "Tümü" or null, leaves the query unfiltered.
        if (SelectedCountryFilter == "Türkiye")
            query = query.Where(b => b.Country == "TR");
        else if (SelectedCountryFilter == "Uluslararası")
            query = query.Where(b => b.Country != "TR");

        return query;
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            // There are four separate count queries; if any of them throws, the empty catch leaves
            // the remaining counts at their previous values.
            using var context = await _contextFactory.CreateDbContextAsync();
            TotalCount = await context.Banks.CountAsync();
            ActiveCount = await context.Banks.CountAsync(b => b.IsActive);
            TrCount = await context.Banks.CountAsync(b => b.Country == "TR");
            IntlCount = await context.Banks.CountAsync(b => b.Country != "TR");
        }
        catch { }
    }

    protected override Bank CreateNewEntity()
    {
        return new Bank
        {
            Code = string.Empty,
            Name = string.Empty,
            ShortName = string.Empty,
            LogoInitials = string.Empty,
            Color = "#546e7a",
            Country = "TR",
            IsActive = true,
            SortOrder = 99,
            CreatedDate = DateTime.UtcNow
        };
    }

    protected override Bank CloneEntity(Bank source)
    {
        return new Bank
        {
            Id = source.Id,
            Code = source.Code,
            Name = source.Name,
            ShortName = source.ShortName,
            LogoInitials = source.LogoInitials,
            Color = source.Color,
            SwiftCode = source.SwiftCode,
            Country = source.Country,
            IsActive = source.IsActive,
            SortOrder = source.SortOrder,
            CreatedDate = source.CreatedDate
        };
    }

    protected override bool ValidateEntity(Bank entity)
    {
        // Only Code and Name are required; ShortName, LogoInitials and SwiftCode may be empty.
        if (string.IsNullOrWhiteSpace(entity.Code)) return false;
        if (string.IsNullOrWhiteSpace(entity.Name)) return false;
        return true;
    }

    protected override async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null) return;

        var result = MessageBox.Show(
            $"'{SelectedItem.ShortName}' bankasını silmek istediğinizden emin misiniz?",
            "Silme Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            // The list query uses AsNoTracking, so the row is loaded again in this context before
            // it can be removed.
            var entity = await context.Banks.FindAsync(SelectedItem.Id);
            if (entity != null)
            {
                // Bankaya bağlı hesap var mı kontrol
                var hasAccounts = await context.BankAccounts.AnyAsync(ba => ba.BankId == entity.Id);
                if (hasAccounts)
                {
                    MessageBox.Show("Bu bankaya bağlı banka hesapları var. Önce hesapları başka bankaya taşıyın veya silin.", "Silinemez", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here still runs the finally block, which clears IsLoading.
                    return;
                }

                context.Banks.Remove(entity);
                await context.SaveChangesAsync();
                // Reloading after saving refreshes the list; when FindAsync returns null, nothing
                // is deleted and no reload happens.
                await LoadDataAsync();
            }
        }
        catch (Exception ex)
        {
            SetError("Silme hatası: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Every filter change starts a reload that is not awaited.
    /// </summary>
    partial void OnSelectedCountryFilterChanged(string? value) => _ = LoadDataAsync();
}
