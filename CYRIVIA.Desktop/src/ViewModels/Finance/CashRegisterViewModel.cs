/*
 * Manages cash registers: loads the active ones ordered by code with their summed balance, and
 * shows the latest movements of the selected register. Selecting a register starts a background
 * load of its movements. New and Edit fill EditingRegister and set IsEditing by hand. SaveAsync
 * checks code and name, rejects a code used by another active register, inserts or updates, and
 * reloads. Deleting clears IsActive instead of removing the row.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Kasalar: liste, yeni kasa, düzenleme (modal kart) ve pasife alma; seçili kasanın son
/// hareketleri.
/// </summary>
public partial class CashRegisterViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "FIN.CASHREGISTER.VIEW";

    [ObservableProperty] private ObservableCollection<CashRegister> _registers = new();
    [ObservableProperty] private CashRegister? _selectedRegister;
    [ObservableProperty] private ObservableCollection<CashTransaction> _transactions = new();
    /// <summary>Modal kartta düzenlenen kasa; vazgeçilince liste yeniden okunur.</summary>
    [ObservableProperty] private CashRegister? _editingRegister;
    /// <summary>
    /// A separate flag, not derived from EditingRegister, so every path that opens or closes the
    /// card sets both.
    /// </summary>
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private decimal _totalBalance;

    public CashRegisterViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Kasa", "Kasa tanımları, bakiyeleri ve hareketleri", "CashRegister")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// The task is discarded, not awaited; LoadTransactionsAsync catches its own errors and reports
    /// them through SetError.
    /// </summary>
    partial void OnSelectedRegisterChanged(CashRegister? value) => _ = LoadTransactionsAsync(value);

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var list = await ctx.CashRegisters.AsNoTracking().Where(r => r.IsActive)
                .OrderBy(r => r.Code).ToListAsync();
            Registers = new ObservableCollection<CashRegister>(list);
            // Sums the stored CurrentBalance of the active registers; nothing is recomputed from
            // movements here.
            TotalBalance = list.Sum(r => r.CurrentBalance);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Kasalar yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadTransactionsAsync(CashRegister? register)
    {
        if (register is null)
        {
            Transactions = new();
            return;
        }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Newest first and capped at 200 rows; movements on the same date fall back to
            // descending id, so the order is stable.
            Transactions = new ObservableCollection<CashTransaction>(await ctx.CashTransactions.AsNoTracking()
                .Where(t => t.IsActive && t.CashRegisterId == register.Id)
                .OrderByDescending(t => t.TransactionDate).ThenByDescending(t => t.Id)
                .Take(200).ToListAsync());
        }
        catch (Exception ex)
        {
            SetError("Kasa hareketleri yüklenemedi: " + ex.Message);
        }
    }

    [RelayCommand]
    private void New()
    {
        EditingRegister = new CashRegister();
        IsEditing = true;
    }

    [RelayCommand]
    private void Edit(CashRegister? register)
    {
        register ??= SelectedRegister;
        if (register is null) return;
        // The card edits the list's own instance, which is why cancelling an existing register
        // reloads.
        EditingRegister = register;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task CancelEditAsync()
    {
        var wasExisting = EditingRegister?.Id > 0;
        EditingRegister = null;
        IsEditing = false;
        // The reload discards edits made in place on an existing register; a new one was never in
        // the list.
        if (wasExisting) await LoadDataAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var r = EditingRegister;
        if (r is null) return;
        if (string.IsNullOrWhiteSpace(r.Code) || string.IsNullOrWhiteSpace(r.Name))
        {
            SetError("Kasa kodu ve adı zorunludur.");
            return;
        }
        try
        {
            IsLoading = true;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Uniqueness is checked only against other active registers, so a deactivated
            // register's code can be reused. A new register has Id 0, so the id test excludes no
            // stored row.
            if (await ctx.CashRegisters.AnyAsync(x => x.Code == r.Code && x.Id != r.Id && x.IsActive))
            {
                SetError($"'{r.Code}' kodlu kasa zaten var.");
                // Returning inside try still runs finally, so IsLoading resets, the card stays
                // open and no reload happens.
                return;
            }
            if (r.Id == 0)
                ctx.CashRegisters.Add(r);
            else
            {
                r.ModifiedDate = DateTime.UtcNow;
                ctx.CashRegisters.Update(r);
            }
            await ctx.SaveChangesAsync();
            IsEditing = false;
            EditingRegister = null;
            SetSuccess("Kasa kaydedildi.");
        }
        catch (Exception ex)
        {
            SetError("Kaydedilemedi: " + ex.Message);
            return;
        }
        finally
        {
            IsLoading = false;
        }
        // This runs after finally, so IsLoading goes false and then true again for the reload.
        await LoadDataAsync();
    }

    /// <summary>Hareketi olan kasa silinmez, pasife alınır.</summary>
    [RelayCommand]
    private async Task DeleteAsync(CashRegister? register)
    {
        register ??= SelectedRegister;
        if (register is null) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var entity = await ctx.CashRegisters.FirstOrDefaultAsync(x => x.Id == register.Id);
            if (entity is null) return;
            // Every register is deactivated this way; LoadDataAsync's IsActive filter then drops
            // it from the list.
            entity.IsActive = false;
            entity.ModifiedDate = DateTime.UtcNow;
            await ctx.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            SetError("Silinemedi: " + ex.Message);
            return;
        }
        await LoadDataAsync();
    }
}
