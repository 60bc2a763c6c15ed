/*
 * Lists cash flow entries dated within a range, with inflow and outflow totals, and edits them on
 * a modal card bound to EditingItem. New creates an unsaved entry with Id 0, and Edit points the
 * card at an entry already in Items. SaveAsync then inserts or updates depending on that Id.
 * Saving and deleting each open a fresh context and reload the list afterwards, while a failed
 * save leaves the card open. Deleting only clears IsActive, which the load query filters on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Nakit akışı: planlanan ve gerçekleşen giriş/çıkış kayıtları, tarih aralığında; yeni kayıt
/// ve düzenleme modal kartta.
/// </summary>
public partial class CashFlowViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "FIN.CASH.VIEW";

    [ObservableProperty] private ObservableCollection<CashFlowTransaction> _items = new();
    [ObservableProperty] private CashFlowTransaction? _selectedItem;
    /// <summary>
    /// Setting this opens or closes the card; the attributes refresh IsEditing and whether the
    /// cancel command is enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelEditCommand))]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    private CashFlowTransaction? _editingItem;
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today.AddMonths(3);
    [ObservableProperty] private decimal _totalInflow;
    [ObservableProperty] private decimal _totalOutflow;
    public bool IsEditing => EditingItem is not null;
    /// <summary>
    /// NetFlow is computed with no backing field, so LoadDataAsync raises its change notice by hand
    /// after setting both totals.
    /// </summary>
    public decimal NetFlow => TotalInflow - TotalOutflow;
    public Array FlowTypes { get; } = Enum.GetValues<CashFlowType>();
    public Array Categories { get; } = Enum.GetValues<CashFlowCategory>();
    public Array Statuses { get; } = Enum.GetValues<CashFlowStatus>();

    public CashFlowViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Nakit Akışı", "Planlanan ve gerçekleşen nakit giriş / çıkışları", "CashMultiple")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Adding a day makes EndDate inclusive for entries that carry a time of day.
            var end = EndDate.Date.AddDays(1);
            var list = await ctx.CashFlowTransactions.AsNoTracking()
                .Where(t => t.IsActive && t.TransactionDate >= StartDate.Date && t.TransactionDate < end)
                .OrderBy(t => t.TransactionDate).ToListAsync();
            // Cancelled entries stay in the grid but are left out of the totals below.
            Items = new ObservableCollection<CashFlowTransaction>(list);
            var live = list.Where(t => t.Status != CashFlowStatus.Cancelled).ToList();
            TotalInflow = live.Where(t => t.FlowType == CashFlowType.Inflow).Sum(t => t.Amount);
            TotalOutflow = live.Where(t => t.FlowType == CashFlowType.Outflow).Sum(t => t.Amount);
            OnPropertyChanged(nameof(NetFlow));
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Nakit akışı yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void New() => EditingItem = new CashFlowTransaction
    {
        TransactionDate = DateTime.Today, FlowType = CashFlowType.Inflow, Status = CashFlowStatus.Planned,
    };

    [RelayCommand]
    private void Edit(CashFlowTransaction? item) => EditingItem = item ?? SelectedItem;

    private bool CanCancelEdit() => EditingItem is not null;

    [RelayCommand(CanExecute = nameof(CanCancelEdit))]
    private async Task CancelEditAsync()
    {
        var wasExisting = EditingItem?.Id > 0;
        EditingItem = null;
        // Cancelling an edit of a stored entry reloads the list to drop unsaved changes from that
        // shared instance. A new entry was never in the list, so it needs no reload.
        if (wasExisting) await LoadDataAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var item = EditingItem;
        if (item is null) return;
        // Zero and negative amounts are refused before any database work; the direction comes from
        // FlowType, not from the sign.
        if (item.Amount <= 0)
        {
            SetError("Tutar sıfırdan büyük olmalıdır.");
            return;
        }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Id 0 marks an entry never saved. Otherwise Update attaches the detached instance and
            // marks it modified, so all of its columns are written.
            if (item.Id == 0) ctx.CashFlowTransactions.Add(item);
            else
            {
                item.ModifiedDate = DateTime.UtcNow;
                ctx.CashFlowTransactions.Update(item);
            }
            await ctx.SaveChangesAsync();
            EditingItem = null;
            SetSuccess("Kayıt kaydedildi.");
        }
        catch (Exception ex)
        {
            SetError("Kaydedilemedi: " + ex.Message);
            return;
        }
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync(CashFlowTransaction? item)
    {
        item ??= SelectedItem;
        if (item is null) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var entity = await ctx.CashFlowTransactions.FirstOrDefaultAsync(x => x.Id == item.Id);
            // A missing row ends the method here, and the reload is skipped.
            if (entity is null) return;
            // The row stays in the database; the IsActive filter hides it after the reload.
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
