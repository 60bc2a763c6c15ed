/*
 * Produces a cash book for one register over a date range. It starts with a "Devir" row that
 * carries the balance of every earlier movement, then lists the range's movements in date and id
 * order with a running balance. IsInflow alone decides direction, and amounts are taken as
 * absolute values, so the stored sign never matters. The register list is loaded once with the
 * first register preselected; with no register, the load stops after marking the data initialized.
 * The export command only raises an event that the view handles.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Kasa ekstresi (mutemet defteri): seçili kasanın tarih aralığındaki hareketleri, devir
/// satırı ve yürüyen bakiyeyle.
/// </summary>
public partial class CashStatementViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "FIN.CASHREGISTER.VIEW";

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    [ObservableProperty] private ObservableCollection<CashRegisterPick> _registers = new();
    [ObservableProperty] private CashRegisterPick? _selectedRegister;
    [ObservableProperty] private ObservableCollection<CashStatementLine> _lines = new();
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private decimal _totalInflow;
    [ObservableProperty] private decimal _totalOutflow;
    [ObservableProperty] private decimal _closingBalance;

    public CashStatementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Kasa Ekstresi", "Kasa hareketleri ve yürüyen bakiye", "BookOpenVariant")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>Kasaya para giren hareket türleri; diğerleri çıkıştır.</summary>
    private static bool IsInflow(CashTransactionType t) => t is CashTransactionType.COLLECTION
        or CashTransactionType.INCOME or CashTransactionType.BANK_WITHDRAWAL
        or CashTransactionType.TRANSFER_IN or CashTransactionType.ADVANCE_RETURN or CashTransactionType.OPENING;

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            if (Registers.Count == 0)
            {
                var regs = await ctx.CashRegisters.AsNoTracking().Where(r => r.IsActive).OrderBy(r => r.Code)
                    .Select(r => new CashRegisterPick { Id = r.Id, Code = r.Code, Name = r.Name, CurrentBalance = r.CurrentBalance })
                    .ToListAsync();
                Registers = new ObservableCollection<CashRegisterPick>(regs);
                // Keeps a selection made before the first load; otherwise it picks the first
                // register by code, or null when none are active.
                SelectedRegister ??= regs.FirstOrDefault();
            }
            IsDataInitialized = true;
            // Returning here still runs finally, so IsLoading resets and Lines keep whatever they
            // held.
            if (SelectedRegister is null) return;

            var id = SelectedRegister.Id;
            var start = StartDate.Date;
            // EndDate 31 March gives an exclusive bound of 1 April, so the whole end day is
            // included.
            var end = EndDate.Date.AddDays(1);
            var before = await ctx.CashTransactions.AsNoTracking()
                .Where(t => t.IsActive && t.CashRegisterId == id && t.TransactionDate < start)
                .Select(t => new { t.TransactionType, t.Amount }).ToListAsync();
            // The carry-forward uses movements only, not the register's CurrentBalance, and an
            // OPENING movement counts as inflow. Example: earlier OPENING 500, COLLECTION 200 and
            // a 120 movement of any other type give 580.
            var balance = before.Sum(t => IsInflow(t.TransactionType) ? Math.Abs(t.Amount) : -Math.Abs(t.Amount));

            var list = new List<CashStatementLine>
            {
                new() { TransactionDate = start, TransactionTypeText = "Devir", RegisterName = SelectedRegister.Name,
                        RunningBalance = balance, IsOpeningRow = true },
            };
            var txs = await ctx.CashTransactions.AsNoTracking()
                .Where(t => t.IsActive && t.CashRegisterId == id && t.TransactionDate >= start && t.TransactionDate < end)
                .OrderBy(t => t.TransactionDate).ThenBy(t => t.Id).ToListAsync();
            var row = 0;
            foreach (var t in txs)
            {
                var inflow = IsInflow(t.TransactionType);
                // The running balance after this line: from 580, a 50 outflow shows 530.
                balance += inflow ? Math.Abs(t.Amount) : -Math.Abs(t.Amount);
                list.Add(new CashStatementLine
                {
                    RowNumber = ++row,
                    TransactionDate = t.TransactionDate,
                    TransactionNumber = t.TransactionNumber,
                    DocumentNumber = t.DocumentNumber,
                    TransactionType = t.TransactionType,
                    TransactionTypeText = t.TransactionType.ToString(),
                    RegisterName = SelectedRegister.Name,
                    Description = t.Description,
                    InflowAmount = inflow ? Math.Abs(t.Amount) : 0,
                    OutflowAmount = inflow ? 0 : Math.Abs(t.Amount),
                    RunningBalance = balance,
                });
            }
            Lines = new ObservableCollection<CashStatementLine>(list);
            // The opening row sets no amounts, so the totals cover only the range's movements.
            // ClosingBalance then equals the carry-forward plus TotalInflow minus TotalOutflow.
            TotalInflow = list.Sum(l => l.InflowAmount);
            TotalOutflow = list.Sum(l => l.OutflowAmount);
            ClosingBalance = balance;
        }
        catch (Exception ex)
        {
            SetError("Kasa ekstresi yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();
}
