/*
 * Backs the currency list page by overriding the hooks of ModernListPageViewModel for statistics,
 * search, default ordering, new and copied records, validation and saving. Saving validates first,
 * then works in a fresh context: when the edited currency is marked default it clears the flag on
 * every other currency, adds or updates the record, commits once and reloads the list. Statistics
 * are counted in memory from the full currency table.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class CurrenciesViewModel : ModernListPageViewModel<Currency>
{
    [ObservableProperty]
    private int _activeCount;
    [ObservableProperty]
    private int _foreignCount;
    [ObservableProperty]
    private int _localCount;

    public override string RequiredPermissionCode => "MDM.CURRENCIES.VIEW";

    public CurrenciesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Para Birimleri", "Doviz kuru ve para birimi tanimlari", "CurrencyUsd")
    {
        // Started without awaiting, so the constructor returns before the initial load finishes.
        _ = InitializeAsync();
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The whole table is read untracked and all three counts are taken from this one list.
            var currencies = await context.Currencies.AsNoTracking().ToListAsync();
            ActiveCount = currencies.Count(c => c.IsActive);
            // TRY and TRL count as local and every other code as foreign, so USD, EUR and TRY give
            // 2 foreign and 1 local.
            ForeignCount = currencies.Count(c => c.CurrencyCode != "TRY" && c.CurrencyCode != "TRL");
            LocalCount = currencies.Count(c => c.CurrencyCode is "TRY" or "TRL");
        }
        catch { }
    }

    protected override IQueryable<Currency> GetBaseQuery(CyriviaDbContext context) => context.Currencies.AsNoTracking();
    protected override IQueryable<Currency> ApplySearchFilter(IQueryable<Currency> query, string searchText)
    {
        // Lowercasing both the search text and the fields makes the match case-insensitive; the
        // null checks skip fields with no value.
        var arama = searchText.ToLower();
        return query.Where(c =>
            (c.CurrencyCode != null && c.CurrencyCode.ToLower().Contains(arama)) ||
            (c.CurrencyName != null && c.CurrencyName.ToLower().Contains(arama)) ||
            (c.Symbol != null && c.Symbol.ToLower().Contains(arama)));
    }

    protected override Expression<Func<Currency, object>> GetDefaultOrderExpression() => c => c.CurrencyCode;

    /// <summary>
    /// Code and name start empty, so validation rejects a new record until both are filled in.
    /// </summary>
    protected override Currency CreateNewEntity() => new()
    {
        CurrencyCode = string.Empty,
        CurrencyName = string.Empty,
        DecimalPlaces = 2,
        IsActive = true
    };

    /// <summary>
    /// The Id is copied too, which lets the edit form work on a detached copy that is later saved
    /// back under the same key.
    /// </summary>
    protected override Currency CloneEntity(Currency source) => new()
    {
        Id = source.Id,
        CurrencyCode = source.CurrencyCode,
        CurrencyName = source.CurrencyName,
        Symbol = source.Symbol,
        DecimalPlaces = source.DecimalPlaces,
        IsActive = source.IsActive,
        IsDefault = source.IsDefault
    };

    protected override async Task SaveAsync()
    {
        if (!ValidateEntity(EditingItem)) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Keeps one default currency: the others are tracked and unflagged here, so the single
            // SaveChangesAsync below writes them together with the edited record.
            if (EditingItem.IsDefault)
            {
                var otherDefaults = await context.Currencies
                    .Where(c => c.IsDefault && c.Id != EditingItem.Id).ToListAsync();
                foreach (var d in otherDefaults) d.IsDefault = false;
            }

            // Update attaches the detached copy and marks all its properties as modified.
            if (IsNewRecord) context.Currencies.Add(EditingItem);
            else context.Currencies.Update(EditingItem);

            await context.SaveChangesAsync();
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex) { SetError("Kayit sirasinda hata: " + ex.GetBaseException().Message); }
        finally { IsLoading = false; }
    }

    protected override bool ValidateEntity(Currency entity)
    {
        if (string.IsNullOrWhiteSpace(entity.CurrencyCode)) { SetError("Para birimi kodu bos olamaz!"); return false; }
        // "US" fails this check and "USD" passes.
        if (entity.CurrencyCode.Length != 3) { SetError("Para birimi kodu 3 karakter olmalidir (ISO 4217)!"); return false; }
        if (string.IsNullOrWhiteSpace(entity.CurrencyName)) { SetError("Para birimi adi bos olamaz!"); return false; }
        return true;
    }

    public override bool HasDetailsPage => false;
    public override bool SupportsDuplicate => true;
    public override bool HasReports => false;
}
