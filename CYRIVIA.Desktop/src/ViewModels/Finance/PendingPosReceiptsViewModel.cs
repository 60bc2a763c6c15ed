/*
 * Shows credit-card receipts still waiting to reach the bank, with their net total and overdue
 * count. It completes reconciliation for the selected receipt into an optional target bank
 * account. The pending list comes from IPaymentReceiptService, and the active bank accounts for
 * the target picker come from a fresh untracked DbContext. After a successful reconciliation, the
 * notes are cleared and everything reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using CYRIVIA.Infrastructure.Services.Finance;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Valörü bekleyen POS tahsilatları: bankaya geçmesi beklenen kredi kartı makbuzları; seçilen
/// makbuzun mutabakatı (net tutar hedef bankaya) tamamlanır.
/// </summary>
public partial class PendingPosReceiptsViewModel : PageViewModel
{
    private readonly IPaymentReceiptService _receiptService;
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ICurrentUserProvider _currentUser;

    public override string RequiredPermissionCode => "FIN.RECEIPTS.VIEW";

    [ObservableProperty] private ObservableCollection<PendingPosReceiptDto> _receipts = new();
    [ObservableProperty] private PendingPosReceiptDto? _selectedReceipt;
    [ObservableProperty] private List<BankAccount> _bankAccounts = new();
    [ObservableProperty] private int? _targetBankAccountId;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private decimal _totalNet;
    [ObservableProperty] private int _overdueCount;

    public PendingPosReceiptsViewModel(IPaymentReceiptService receiptService,
        IDbContextFactory<CyriviaDbContext> contextFactory, ICurrentUserProvider currentUser)
        : base("Bekleyen POS Tahsilatları", "Valörü bekleyen kredi kartı tahsilatları", "CreditCardClock")
    {
        _receiptService = receiptService;
        _contextFactory = contextFactory;
        _currentUser = currentUser;
        _ = LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            var result = await _receiptService.GetPendingPosReceiptsAsync();
            // A failed service result returns early. The finally block still clears IsLoading, and
            // the bank account list keeps its earlier contents.
            if (!result.IsSuccess)
            {
                SetError(result.ErrorMessage ?? "POS tahsilatları alınamadı.");
                return;
            }
            // A successful result with null data is treated as empty, so the totals become 0.
            var list = result.Data ?? new List<PendingPosReceiptDto>();
            Receipts = new ObservableCollection<PendingPosReceiptDto>(list);
            TotalNet = list.Sum(r => r.NetAmount);
            OverdueCount = list.Count(r => r.IsOverdue);
            // The bank accounts are reloaded on every refresh, limited to active ones and sorted
            // by code for the target picker.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            BankAccounts = await ctx.BankAccounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.Code).ToListAsync();
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("POS tahsilatları yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Seçili makbuzun POS mutabakatını tamamlar (valör gelen net tutar bankaya).</summary>
    [RelayCommand]
    private async Task CompleteReconciliationAsync()
    {
        if (SelectedReceipt is null) return;
        // The reconciliation method is called through the concrete PaymentReceiptService type. Any
        // other implementation behind the interface gets an error, and nothing is posted.
        if (_receiptService is not PaymentReceiptService service)
        {
            SetError("POS mutabakatı bu kurulumda yapılamıyor.");
            return;
        }
        var result = await service.CompletePosReconciliationAsync(
            SelectedReceipt.ReceiptId, TargetBankAccountId, _currentUser.UserId ?? 0, Notes);
        if (!result.IsSuccess)
        {
            SetError(result.ErrorMessage ?? "Mutabakat tamamlanamadı.");
            return;
        }
        SetSuccess($"{SelectedReceipt.ReceiptNumber} mutabakatı tamamlandı.");
        // The notes are cleared only after success, so a failed attempt keeps what the user typed.
        Notes = null;
        await LoadDataAsync();
    }
}
