/*
 * Manages an editable list of exchange rates stored in the database, letting the user load, add,
 * edit in place, save and soft-delete rate rows. Each command opens its own short-lived context
 * from the factory, so the entities bound in Rates are detached copies, and saving matches them
 * back to stored rows by Id. Rows with Id 0 are unsaved and exist only in memory until SaveAsync
 * inserts them. Save and delete both end by calling LoadDataAsync, which rebuilds the list from
 * the database.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Döviz kurları — ExchangeRates tablosu; dönem-sonu kur farkı (646/656) bunu kullanır.
/// </summary>
public partial class ExchangeRatesViewModel : PageViewModel
{
    /// <summary>
    /// A new context is created for each command and disposed when the command ends, so no tracked
    /// state carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<ExchangeRate> _rates = new();

    [ObservableProperty]
    private ObservableCollection<Currency> _currencies = new();

    [ObservableProperty]
    private string? _successMessage;

    public ExchangeRatesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Döviz Kurları", "Dönem-sonu kur farkı (646/656) revalüasyon kaynağı", "CurrencyUsd")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // Active currencies are fetched only while the list is still empty, so later reloads
            // keep the list from the first successful load.
            if (Currencies.Count == 0)
            {
                var curs = await ctx.Set<Currency>().Where(c => c.IsActive)
                    .OrderBy(c => c.CurrencyCode).AsNoTracking().ToListAsync();
                Currencies = new ObservableCollection<Currency>(curs);
            }

            // Deleted rows are left out, and the newest dates come first, with ties ordered by
            // CurrencyId. At most 500 rows are loaded, so older rates beyond that cap are neither
            // shown nor touched by SaveAsync.
            var list = await ctx.ExchangeRates
                .Where(r => !r.IsDeleted)
                .OrderByDescending(r => r.RateDate)
                .ThenBy(r => r.CurrencyId)
                .Take(500)
                .ToListAsync();
            Rates = new ObservableCollection<ExchangeRate>(list);
        }
        catch (Exception ex)
        {
            SetError($"Kurlar yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddRate()
    {
        // TRY dışındaki ilk (döviz) birimini varsayılan seç
        var cur = Currencies.FirstOrDefault(c => !c.IsDefault && c.CurrencyCode != "TRY")
                  ?? Currencies.FirstOrDefault();
        // If Currencies is empty, the new row gets CurrencyId 0, which SaveAsync skips, so the row
        // stays unsaved. Inserting at index 0 puts it at the top, matching the newest-first order.
        Rates.Insert(0, new ExchangeRate
        {
            CurrencyId = cur?.Id ?? 0,
            Rate = 0m,
            RateDate = DateTime.Today,
            IsActive = true
        });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            foreach (var r in Rates)
            {
                // Rows without a currency are skipped silently rather than failing the whole save.
                if (r.CurrencyId <= 0) continue;
                if (r.Id == 0)
                {
                    r.CreatedDate = DateTime.UtcNow;
                    ctx.ExchangeRates.Add(r);
                }
                else
                {
                    var e = await ctx.ExchangeRates.FindAsync(r.Id);
                    if (e != null)
                    {
                        e.CurrencyId = r.CurrencyId;
                        e.Rate = r.Rate;
                        e.RateDate = r.RateDate;
                        e.Source = r.Source;
                        e.IsActive = r.IsActive;
                        // ModifiedDate is stamped only when the tracker reports the entity as
                        // Modified. Rows whose copied values equal the stored ones keep their old
                        // timestamp.
                        if (ctx.Entry(e).State == EntityState.Modified)
                            e.ModifiedDate = DateTime.UtcNow;
                    }
                }
            }

            await ctx.SaveChangesAsync();
            // The success message is set after the reload because LoadDataAsync clears
            // SuccessMessage when it starts. LoadDataAsync also resets IsLoading in its own
            // finally, before this method's finally runs.
            await LoadDataAsync();
            SuccessMessage = "Döviz kurları kaydedildi. Dönem-sonu revalüasyonda kullanılır.";
        }
        catch (Exception ex)
        {
            SetError($"Kaydetme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteRateAsync(ExchangeRate? rate)
    {
        if (rate == null) return;
        // An unsaved row has nothing stored in the database, so it is only removed from the list,
        // without asking for confirmation.
        if (rate.Id == 0) { Rates.Remove(rate); return; }

        // Silmeden önce "Onaylıyor musunuz?" diyaloğu ile onay al.
        if (!FinansOnay.Sor(
                "Bu kur kaydı kalıcı olarak silinecek. Onaylıyor musunuz?",
                "Silme Onayı",
                $"Tarih: {rate.RateDate:dd.MM.yyyy} · Kur: {rate.Rate:N4}"
                + (string.IsNullOrWhiteSpace(rate.Source) ? "" : $" · Kaynak: {rate.Source}"),
                yikici: true))
            return;

        try
        {
            IsLoading = true;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var e = await ctx.ExchangeRates.FindAsync(rate.Id);
            if (e != null)
            {
                // The record is flagged as deleted rather than removed from the table. The
                // IsDeleted filter in LoadDataAsync then hides it from the reloaded list.
                e.IsDeleted = true;
                e.IsActive = false;
                e.ModifiedDate = DateTime.UtcNow;
                await ctx.SaveChangesAsync();
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadDataAsync();
}
