/*
 * Lists expense vouchers whose date falls in a chosen range and whose number, description or
 * reference matches an optional search, and totals them. Loading starts from the constructor
 * without being awaited; errors surface through SetError because LoadDataAsync catches them
 * itself. Confirm and cancel act on the selected voucher only through IExpenseVoucherService, then
 * reload the list. Every load uses a fresh, untracked DbContext.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Gider fişleri listesi: tarih aralığı ve arama; seçili fiş onaylanır ya da iptal edilir
/// (cari, kasa/banka ve muhasebe kayıtlarını servis yazar).
/// </summary>
public partial class ExpenseVouchersListViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IExpenseVoucherService _voucherService;
    private readonly ICurrentUserProvider _currentUser;

    public override string RequiredPermissionCode => "FIN.EXPENSE.VIEW";

    [ObservableProperty] private ObservableCollection<ExpenseVoucher> _vouchers = new();
    [ObservableProperty] private ExpenseVoucher? _selectedVoucher;
    /// <summary>
    /// The default range runs from the first day of the current month to today, so the page opens
    /// on month-to-date vouchers.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private decimal _grandTotal;

    public ExpenseVouchersListViewModel(IDbContextFactory<CyriviaDbContext> contextFactory,
        IExpenseVoucherService voucherService, ICurrentUserProvider currentUser)
        : base("Gider Fişleri", "Masraf / gider fişleri listesi", "Receipt")
    {
        _contextFactory = contextFactory;
        _voucherService = voucherService;
        _currentUser = currentUser;
        // The call is discarded rather than awaited because constructors cannot await.
        // LoadDataAsync sets IsLoading and reports its own failures.
        _ = LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The upper bound is exclusive on the next midnight, so the whole end day is included:
            // an EndDate of 31 March 15:00 gives end = 1 April 00:00. A start later than the end
            // yields an empty list and a total of 0.
            var end = EndDate.Date.AddDays(1);
            var query = ctx.ExpenseVouchers.AsNoTracking()
                .Where(v => v.VoucherDate >= StartDate.Date && v.VoucherDate < end);
            // A null, empty or all-space search adds no filter. Otherwise the trimmed text must
            // appear in the number, or in a non-null description or reference.
            var s = SearchText?.Trim();
            if (!string.IsNullOrEmpty(s))
                query = query.Where(v => v.VoucherNumber.Contains(s)
                    || (v.Description != null && v.Description.Contains(s))
                    || (v.ReferenceNo != null && v.ReferenceNo.Contains(s)));
            // Id breaks ties between vouchers on the same date, so the newest entry comes first
            // and the order stays stable.
            var list = await query.OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.Id).ToListAsync();
            Vouchers = new ObservableCollection<ExpenseVoucher>(list);
            // The total is summed in memory over the filtered rows only, so it follows the current
            // range and search.
            GrandTotal = list.Sum(v => v.GrandTotal);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Gider fişleri yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (SelectedVoucher is null) return;
        // Without a current user id, 0 is passed; the service alone decides whether the voucher
        // may be confirmed.
        var result = await _voucherService.ConfirmExpenseVoucherAsync(SelectedVoucher.Id, _currentUser.UserId ?? 0);
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Onaylanamadı."); return; }
        SetSuccess($"{SelectedVoucher.VoucherNumber} onaylandı.");
        // The page reloads only on success; on failure the list and the selection stay as they
        // were.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task CancelVoucherAsync()
    {
        if (SelectedVoucher is null) return;
        var result = await _voucherService.CancelExpenseVoucherAsync(SelectedVoucher.Id, _currentUser.UserId ?? 0);
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "İptal edilemedi."); return; }
        SetSuccess($"{SelectedVoucher.VoucherNumber} iptal edildi.");
        await LoadDataAsync();
    }
}
