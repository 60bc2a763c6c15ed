/*
 * Endorses the selected check to the customer, supplier or posting account chosen in the endorse
 * dialog. It reloads the check in a fresh context and marks it endorsed. It stores the target in
 * one of three id fields and writes a history row. It then adds current-account entries based on
 * the check's source customer and on EndorseTargetType, all committed by one SaveChangesAsync.
 * Only after that save does it run GL posting, show the combined message, close the dialog and
 * reload the list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

public partial class ChecksViewModel : ModernListPageViewModel<Check>
{
    // ============================================================
    //  ÇEK CİRO ETME (ENDORSE)
    // ============================================================

    [RelayCommand]
    private async Task Endorse()
    {
        // Both a selected check and a target are required; otherwise nothing is loaded or changed
        // and only the error is shown.
        if (SelectedItem is null || SelectedEndorseTargetId is null)
        {
            SetError("Lütfen ciro edilecek firmayı seçin!");
            return;
        }

        // IsLoading is cleared in the finally block, so it also resets on the early return and on
        // failure.
        IsLoading = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var check = await context.Checks.FindAsync(SelectedItem.Id);

            // If the check no longer exists, the dialog closes and the list reloads without an
            // error message.
            if (check is null)
            {
                IsEndorseDialogOpen = false;
                await LoadDataAsync();
                return;
            }

            // The status is captured before it is overwritten, because the history row needs it as
            // FromStatus.
            var fromStatus = check.Status;

            // Çeki ciro edilmiş olarak işaretle
            check.Status = CheckStatus.ENDORSED; // Ciro edilmiş
            check.IsEndorsed = true;
            check.EndorsementDate = DateTime.Now;
            check.ExitDate = DateTime.Now;
            // All three target ids are cleared first, so at most one is set afterwards, even for a
            // check that was endorsed before.
            check.EndorsedToCustomerId = null;
            check.EndorsedToSupplierId = null;
            check.EndorsedToAccountId = null;

            string? targetName;
            // Matching is on exact strings; any other value leaves all three ids null but still
            // marks the check endorsed, with the name "Bilinmeyen".
            switch (EndorseTargetType)
            {
                case "Customer":
                    check.EndorsedToCustomerId = SelectedEndorseTargetId;
                    // The name comes from the in-memory Customers list, not the database, and
                    // falls back to "Bilinmeyen" when the id is not in that list.
                    targetName = Customers.FirstOrDefault(c => c.Id == SelectedEndorseTargetId)?.CompanyName ?? "Bilinmeyen";
                    break;
                case "Supplier":
                    check.EndorsedToSupplierId = SelectedEndorseTargetId;
                    targetName = Suppliers.FirstOrDefault(s => s.Id == SelectedEndorseTargetId)?.CompanyName ?? "Bilinmeyen";
                    break;
                case "Account":
                    check.EndorsedToAccountId = SelectedEndorseTargetId;
                    targetName = PostingAccounts.FirstOrDefault(a => a.Id == SelectedEndorseTargetId)?.Name ?? "Bilinmeyen";
                    break;
                default:
                    targetName = "Bilinmeyen";
                    break;
            }

            // EndorseDescription replaces the generated text only when it is non-null, since ??
            // does not react to an empty string.
            var history = new CheckHistory
            {
                CheckId = check.Id,
                TransactionDate = DateTime.Now,
                FromStatus = fromStatus,
                ToStatus = CheckStatus.ENDORSED,
                Description = EndorseDescription ?? $"Çek {targetName} firmasına ciro edildi",
                EndorsedToId = SelectedEndorseTargetId,
                EndorsedToName = targetName
            };
            context.CheckHistories.Add(history);

            check.ExitReceiptNumber = EndorseExitReceiptNumber;

            // ====================================================
            // OTOMATİK CARİ HAREKET ÜRETİMİ (Hesaba Yansıma)
            // ====================================================

            // 1. Ödemeyi alan BİZ olduğumuzdan dolayı cironun hangi karttan çıktığını defterimizde görüyoruz (Müşteri Hesabından Alacak Yazılır)
            if (check.CustomerId.HasValue)
            {
                // This entry is added only when the check came from a customer. It debits that
                // source customer for the full amount. The number is "CHK-CRO-" plus local time to
                // the second, and the target entry appends "-T" so the two differ. CurrencyId
                // falls back to 1 and the rate is fixed at 1, so the local amount equals Amount.
                var customerClosingTrx = new CurrentAccountTransaction
                {
                    TransactionNumber = $"CHK-CRO-{DateTime.Now:yyyyMMddHHmmss}",
                    TransactionDate = DateTime.Now,
                    DueDate = check.DueDate,
                    AccountType = CurrentAccountType.Customer,
                    CustomerId = check.CustomerId,
                    TransactionType = CurrentTransactionType.CUSTOMER_CHECK,
                    DebitAmount = check.Amount,
                    AmountInLocalCurrency = check.Amount,
                    CurrencyId = check.CurrencyId ?? 1,
                    ExchangeRate = 1,
                    DocumentType = "CHECK",
                    DocumentId = check.Id,
                    DocumentNumber = check.CheckNumber,
                    Description = $"Çek ciro ile çıktı: {check.CheckNumber} → {targetName}",
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                };
                context.CurrentAccountTransactions.Add(customerClosingTrx);
            }

            // 2. Eğer borç Müşteriden, ödeme Firma Tedarikçisindeyse onun defterine "Çek Aldık" (Mal Borcu - Alacak)
            if (EndorseTargetType == "Customer")
            {
                // A customer target receives a credit entry with OpenAmount equal to the full
                // check amount.
                var endorseTrx = new CurrentAccountTransaction
                {
                    TransactionNumber = $"CHK-CRO-{DateTime.Now:yyyyMMddHHmmss}-T",
                    TransactionDate = DateTime.Now,
                    DueDate = check.DueDate,
                    AccountType = CurrentAccountType.Customer,
                    CustomerId = SelectedEndorseTargetId,
                    TransactionType = CurrentTransactionType.CUSTOMER_CHECK,
                    CreditAmount = check.Amount,
                    AmountInLocalCurrency = check.Amount,
                    CurrencyId = check.CurrencyId ?? 1,
                    ExchangeRate = 1,
                    DocumentType = "CHECK",
                    DocumentId = check.Id,
                    DocumentNumber = check.CheckNumber,
                    Description = $"Ciro ile çek alındı: {check.CheckNumber}",
                    OpenAmount = check.Amount,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                };
                context.CurrentAccountTransactions.Add(endorseTrx);
            }
            else if (EndorseTargetType == "Supplier")
            {
                // 3. Eğer borç Firma, ödeme Tedarikçimizdeyse bizim defterimize Tedarikçi kartımız için çıkış açarız
                var endorseTrx = new CurrentAccountTransaction
                {
                    TransactionNumber = $"CHK-CRO-{DateTime.Now:yyyyMMddHHmmss}-T",
                    TransactionDate = DateTime.Now,
                    DueDate = check.DueDate,
                    AccountType = CurrentAccountType.Supplier,
                    SupplierId = SelectedEndorseTargetId,
                    TransactionType = CurrentTransactionType.SUPPLIER_CHECK,
                    DebitAmount = check.Amount,
                    AmountInLocalCurrency = check.Amount,
                    CurrencyId = check.CurrencyId ?? 1,
                    ExchangeRate = 1,
                    DocumentType = "CHECK",
                    DocumentId = check.Id,
                    DocumentNumber = check.CheckNumber,
                    Description = $"Ciro ile çek verildi: {check.CheckNumber}",
                    OpenAmount = check.Amount,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                };
                // A supplier target receives a debit entry with OpenAmount set to the full amount;
                // an account target gets no entry of its own.
                context.CurrentAccountTransactions.Add(endorseTrx);
            }

            // The audit record is added to the same context, so it is saved or lost together with
            // the endorsement.
            context.Denetle("Finans", "Issue", "Checks", check.Id,
                $"Çek ciro edildi: {check.CheckNumber} → {targetName} " +
                $"({check.Amount:N2} TL) — yeni durum: {GetStatusText(check.Status)}",
                check.CheckNumber, "INFO");

            // One save commits the check update, the history row, the transactions and the audit
            // record together.
            await context.SaveChangesAsync();

            // PostCheckGlAsync receives only the id and runs after the save; its result is merged
            // into the success text by GlEkle.
            ShowSuccess(GlEkle($"Çek {targetName} firmasına ciro edildi.",
                await PostCheckGlAsync(check.Id)));
            IsEndorseDialogOpen = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // The dialog stays open here. An exception thrown by GL posting arrives after the
            // save, so the endorsement remains stored.
            SetError($"Ciro işlemi sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
