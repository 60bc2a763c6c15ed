/*
 * Runs the bulk invoicing command for one dispatch list: it reads the list's active, non-deleted
 * delivery notes and keeps only the confirmed ones. It asks the bulk invoice service for a
 * per-customer preview and shows it for confirmation. It then has the service create draft
 * invoices and reports successes, failures, skipped notes and warnings in a single dialog.
 * IsLoading stays true for the whole run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class DispatchListDetailViewModel : PageViewModel
    {
        /// <summary>
        /// The toolkit generates a BulkInvoiceCommand property from this method for binding.
        /// </summary>
        [RelayCommand]
        private async Task BulkInvoice()
        {
            // A non-positive id returns before IsLoading is touched, so the busy flag is never
            // left set.
            if (DispatchListId <= 0) return;

            // Set before the try so the finally clears it on every return inside, including the
            // early ones.
            IsLoading = true;
            try
            {
                await using var db = await _contextFactory.CreateDbContextAsync();
                // Read-only, untracked query that fetches only Id and Status, enough to sort notes
                // by state.
                var deliveryNotes = await db.DeliveryNotes
                    .AsNoTracking()
                    .Where(d => d.DispatchListId == DispatchListId && !d.IsDeleted && d.IsActive)
                    .Select(d => new { d.Id, d.Status })
                    .ToListAsync();
                // Only Confirmed notes are sent on; notes in any other state are neither invoiced
                // nor counted, except Draft, which is counted for the messages.
                var approvedIds = deliveryNotes.Where(n => n.Status == Domain.Enums.DeliveryNoteStatus.Confirmed)
                    .Select(n => n.Id).ToList();
                var draftCount = deliveryNotes.Count(n => n.Status == Domain.Enums.DeliveryNoteStatus.Draft);

                // With no confirmed notes, the message depends on draftCount: it says drafts need
                // confirming first, or that nothing is billable.
                if (approvedIds.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        draftCount > 0
                            ? $"Bu listede {draftCount} TASLAK irsaliye var ama ONAYLI irsaliye yok.\n\n" +
                              "Önce İrsaliyeler sayfasından taslakları onaylayın (stok düşümü onayda çalışır), " +
                              "sonra buradan toplu faturalayın."
                            : "Bu listeye bağlı faturalanabilir onaylı irsaliye bulunamadı.",
                        "Toplu Faturala", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var bulk = _serviceProvider.GetRequiredService<IBulkInvoiceService>();
                var preview = await bulk.PreviewAsync(approvedIds);
                // The preview may exclude every confirmed note; up to six skip reasons are joined
                // into the message.
                if (preview.Groups.Count == 0)
                {
                    System.Windows.MessageBox.Show("Faturalanabilir irsaliye kalmadı — " +
                        string.Join(" · ", preview.SkippedNotes.Take(6)), "Toplu Faturala", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Only the first 12 customer lines are shown; with 13 groups an ellipsis line
                // follows the twelfth.
                var lines = preview.Groups.Select(g =>
                    $"• {g.CustomerName}: {g.DeliveryNoteIds.Count} irsaliye ≈ {g.EstimatedTotal:N2} ₺").ToList();
                var warnings = preview.Warnings.Count > 0
                    ? $"\n\n⚠ UYARILAR ({preview.Warnings.Count}):\n" + string.Join("\n", preview.Warnings.Take(8))
                    : "";
                var confirm = System.Windows.MessageBox.Show(
                    $"{preview.Groups.Count} müşteri için TASLAK fatura oluşturulacak:\n\n{string.Join("\n", lines.Take(12))}{(lines.Count > 12 ? "\n…" : "")}" +
                    $"\n\nToplam ≈ {preview.TotalAmount:N2} ₺" +
                    (draftCount > 0 ? $"\n(⚠ {draftCount} taslak irsaliye onaylanmadığı için kapsam DIŞI)" : "") +
                    warnings + "\n\nDevam edilsin mi?",
                    "Toplu Faturala", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes cancels before anything is written.
                if (confirm != MessageBoxResult.Yes) return;

                var userId = _serviceProvider.GetRequiredService<MainViewModel>().CurrentUserId;
                // The same confirmed ids are passed again rather than the preview groups, so the
                // created invoices come from this second call.
                var result = await bulk.CreateDraftInvoicesAsync(approvedIds, userId);

                // A customer result without an InvoiceId counts as a failure and switches the
                // dialog icon to a warning.
                var failures = result.CustomerResults.Where(r => !r.InvoiceId.HasValue).ToList();
                System.Windows.MessageBox.Show(
                    $"{result.SuccessCount} taslak fatura oluşturuldu." +
                    (failures.Count > 0 ? $"\n\nHATALI ({failures.Count}):\n" + string.Join("\n", failures.Take(8).Select(f => $"• {f.CustomerName}: {f.Message}")) : "") +
                    (result.SkippedNotes.Count > 0 ? $"\n\nATLANAN irsaliyeler:\n{string.Join("\n", result.SkippedNotes.Take(8))}" : "") +
                    (result.Warnings.Count > 0 ? $"\n\n⚠ UYARILAR:\n{string.Join("\n", result.Warnings.Take(8))}" : "") +
                    "\n\nKesim için: Satış → Faturalar → taslakları seçip \"Seçilenleri Kes\".",
                    "Toplu Faturalama Sonucu", MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Errors from the database, the service or dialog building end here; the finally
                // still resets IsLoading.
                System.Windows.MessageBox.Show("Toplu faturalama hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsLoading = false; }
        }
    }
}
