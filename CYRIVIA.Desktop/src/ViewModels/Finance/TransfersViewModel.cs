/*
 * Manages transfers between bank accounts and cash registers. A transfer is saved as a draft, then
 * confirmed or deleted while it is still a draft. SaveAsync validates the chosen source and
 * target, keeps only the ids that match each side's account type, and derives TransferType.
 * ConfirmAsync reloads the transfer in a database transaction, moves the amount through
 * MoveBankAsync or MoveCashAsync on each side, and marks it confirmed. Lists are read untracked
 * and reloaded after each change, and nothing loads in the constructor.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Hesaplar arası virman: banka/kasa arasında para aktarımı. Taslak kaydedilir; onaylanınca
/// kaynak ve hedef bakiyeleri güncellenir, her iki tarafa hareket yazılır.
/// </summary>
public partial class TransfersViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "FIN.TRANSFERS.VIEW";

    [ObservableProperty] private ObservableCollection<Transfer> _transfers = new();
    [ObservableProperty] private Transfer? _selectedTransfer;
    [ObservableProperty] private Transfer? _editingTransfer;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private List<BankAccount> _bankAccounts = new();
    [ObservableProperty] private List<CashRegister> _cashRegisters = new();
    /// <summary>
    /// These are the side types offered for source and target. Anything other than BANK is handled
    /// as cash below.
    /// </summary>
    public Array AccountTypes { get; } = new[] { TransferAccountType.BANK, TransferAccountType.CASH };

    public TransfersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Hesaplar Arası Virman", "Banka ve kasa arasında aktarım", "SwapHorizontal")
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
            Transfers = new ObservableCollection<Transfer>(await ctx.Transfers.AsNoTracking()
                .OrderByDescending(t => t.TransferDate).ThenByDescending(t => t.Id).ToListAsync());
            BankAccounts = await ctx.BankAccounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.Code).ToListAsync();
            CashRegisters = await ctx.CashRegisters.AsNoTracking().Where(r => r.IsActive).OrderBy(r => r.Code).ToListAsync();
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Virmanlar yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void New()
    {
        // Every new transfer starts as a draft dated today. Its number is assigned when it is
        // saved.
        EditingTransfer = new Transfer { TransferDate = DateTime.Today, Status = TransferStatus.DRAFT };
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingTransfer = null;
        IsEditing = false;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var t = EditingTransfer;
        if (t is null) return;
        // Each side's id is read from the field that matches its type, so a bank id left over from
        // a cash side is ignored here.
        var srcId = t.SourceAccountType == TransferAccountType.BANK ? t.SourceBankAccountId : t.SourceCashRegisterId;
        var dstId = t.TargetAccountType == TransferAccountType.BANK ? t.TargetBankAccountId : t.TargetCashRegisterId;
        if (srcId is null || dstId is null || t.Amount <= 0)
        {
            SetError("Kaynak, hedef ve sıfırdan büyük tutar zorunludur.");
            return;
        }
        // Only a same-type, same-id pair is rejected. Bank account 3 and cash register 3 are
        // different accounts.
        if (t.SourceAccountType == t.TargetAccountType && srcId == dstId)
        {
            SetError("Kaynak ve hedef aynı hesap olamaz.");
            return;
        }
        // Only the chosen side's id is kept, so a switched account type leaves no stale link.
        if (t.SourceAccountType == TransferAccountType.BANK) t.SourceCashRegisterId = null; else t.SourceBankAccountId = null;
        if (t.TargetAccountType == TransferAccountType.BANK) t.TargetCashRegisterId = null; else t.TargetBankAccountId = null;
        // The type follows from the two sides: cash to bank gives CASH_TO_BANK, and cash to cash
        // falls to the default arm.
        t.TransferType = (t.SourceAccountType, t.TargetAccountType) switch
        {
            (TransferAccountType.BANK, TransferAccountType.BANK) => TransferType.BANK_TO_BANK,
            (TransferAccountType.BANK, _) => TransferType.BANK_TO_CASH,
            (_, TransferAccountType.BANK) => TransferType.CASH_TO_BANK,
            _ => TransferType.CASH_TO_CASH,
        };
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // A number is generated from the current time only when none was entered.
            if (string.IsNullOrWhiteSpace(t.TransferNumber))
                t.TransferNumber = $"VRM{DateTime.Now:yyyyMMddHHmmss}";
            // The transfer is always inserted as a new row. The list is reloaded only after a
            // successful save.
            ctx.Transfers.Add(t);
            await ctx.SaveChangesAsync();
            IsEditing = false;
            EditingTransfer = null;
            SetSuccess("Virman taslak olarak kaydedildi.");
        }
        catch (Exception ex)
        {
            SetError("Kaydedilemedi: " + ex.Message);
            return;
        }
        await LoadDataAsync();
    }

    /// <summary>Taslak virmanı onaylar: kaynaktan düşer, hedefe ekler, iki hareket yazar.</summary>
    [RelayCommand]
    private async Task ConfirmAsync(Transfer? transfer)
    {
        transfer ??= SelectedTransfer;
        if (transfer is null || transfer.Status != TransferStatus.DRAFT) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The balance updates, the movements and the status change are committed together. If
            // anything throws before CommitAsync, the transaction is disposed uncommitted, and the
            // catch shows the error.
            await using var tx = await ctx.Database.BeginTransactionAsync();
            // The listed transfer is untracked, so a tracked copy is loaded by id. FirstAsync
            // throws if the row no longer exists.
            var t = await ctx.Transfers.FirstAsync(x => x.Id == transfer.Id);
            var desc = $"Virman {t.TransferNumber}";
            // The source is moved by a negative delta, then the target by a positive one. A 500
            // transfer from a bank at 2000 to a register at 300 leaves 1500 and 800.
            if (t.SourceAccountType == TransferAccountType.BANK)
                await MoveBankAsync(ctx, t.SourceBankAccountId!.Value, -t.Amount, BankTransactionType.TRANSFER_OUT, t, desc);
            else
                await MoveCashAsync(ctx, t.SourceCashRegisterId!.Value, -t.Amount, CashTransactionType.TRANSFER_OUT, t, desc);
            if (t.TargetAccountType == TransferAccountType.BANK)
                await MoveBankAsync(ctx, t.TargetBankAccountId!.Value, t.Amount, BankTransactionType.TRANSFER_IN, t, desc);
            else
                await MoveCashAsync(ctx, t.TargetCashRegisterId!.Value, t.Amount, CashTransactionType.TRANSFER_IN, t, desc);
            // The status changes only after both sides have been posted in this context.
            t.Status = TransferStatus.CONFIRMED;
            t.ModifiedDate = DateTime.UtcNow;
            await ctx.SaveChangesAsync();
            // SaveChangesAsync writes everything inside the open transaction, and nothing is
            // durable until this commit.
            await tx.CommitAsync();
            SetSuccess("Virman onaylandı.");
        }
        catch (Exception ex)
        {
            SetError("Onaylanamadı: " + ex.Message);
            return;
        }
        await LoadDataAsync();
    }

    private static async Task MoveBankAsync(CyriviaDbContext ctx, int accountId, decimal delta,
        BankTransactionType type, Transfer t, string desc)
    {
        // The account is loaded tracked, so the balance changes below are saved by the caller's
        // SaveChangesAsync.
        var account = await ctx.BankAccounts.FirstAsync(a => a.Id == accountId);
        // Bank accounts move both the current and the available balance by the same delta.
        account.CurrentBalance += delta;
        account.AvailableBalance += delta;
        // The movement stores the absolute amount, with direction given by the type, and records
        // the balance after this delta. Its reference fields point back to the transfer.
        ctx.BankTransactions.Add(new BankTransaction
        {
            BankAccountId = accountId, TransactionNumber = t.TransferNumber, TransactionDate = t.TransferDate,
            TransactionType = type, Amount = Math.Abs(delta), BalanceAfter = account.CurrentBalance,
            Description = desc, ReferenceType = "TRANSFER", ReferenceId = t.Id, ReferenceNumber = t.TransferNumber,
        });
    }

    private static async Task MoveCashAsync(CyriviaDbContext ctx, int registerId, decimal delta,
        CashTransactionType type, Transfer t, string desc)
    {
        // A cash register has only a current balance to adjust.
        var register = await ctx.CashRegisters.FirstAsync(r => r.Id == registerId);
        register.CurrentBalance += delta;
        ctx.CashTransactions.Add(new CashTransaction
        {
            CashRegisterId = registerId, TransactionNumber = t.TransferNumber, TransactionDate = t.TransferDate,
            TransactionType = type, Amount = Math.Abs(delta), BalanceAfter = register.CurrentBalance,
            Description = desc, DocumentType = "TRANSFER", DocumentId = t.Id, DocumentNumber = t.TransferNumber,
        });
    }

    /// <summary>Yalnız taslak virman silinir.</summary>
    [RelayCommand]
    private async Task DeleteAsync(Transfer? transfer)
    {
        transfer ??= SelectedTransfer;
        // Only transfers whose loaded status is draft are deleted, so a confirmed transfer cannot
        // be removed here.
        if (transfer is null || transfer.Status != TransferStatus.DRAFT) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The delete runs directly in the database without loading the entity. If the row is
            // already gone, no rows are affected and no error is raised.
            await ctx.Transfers.Where(x => x.Id == transfer.Id).ExecuteDeleteAsync();
        }
        catch (Exception ex)
        {
            SetError("Silinemedi: " + ex.Message);
            return;
        }
        await LoadDataAsync();
    }
}
