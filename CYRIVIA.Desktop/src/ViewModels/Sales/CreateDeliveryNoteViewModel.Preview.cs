/*
 * Builds a per-customer delivery note preview for the selected dispatch list. One database context
 * loads the list with its items and products, keeps active, non-deleted items in Prepared status,
 * and groups them by customer. A number sequence is chosen once. Then each customer group gets
 * display names, a shipping address and a candidate number checked against existing delivery
 * notes. The results fill PreviewNotes, and saving is enabled only when every candidate number is
 * free. Numbers come from a local counter, so the sequence entity itself is not changed here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;
namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Sevkiyat Listesinden Toplu İrsaliye Oluşturma ViewModel
/// </summary>
public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, Helpers.IKalemIzgarasiSahibi
{
    /// <summary>
    /// Seçili sevkiyat listesindeki hazır kalemlerden müşteri başına irsaliye önizlemesi oluşturur.
    /// </summary>
    private async Task GeneratePreviewAsync()
    {
        try
        {
            IsLoading = true;
            // Reset first so that an early return or exception leaves the preview marked not
            // ready.
            IsPreviewReady = false;
            ClearError();

            // Returning here still runs the finally block, so IsLoading is cleared.
            if (SelectedDispatchList == null) return;

            // All queries below share this context, and it is disposed when the method exits.
            await using var context = await _contextFactory.CreateDbContextAsync();

            var dispatchList = await context.DispatchLists
                .Include(d => d.Items)
                .ThenInclude(i => i.Product)
                .FirstOrDefaultAsync(d => d.Id == SelectedDispatchList.Id);

            if (dispatchList == null) return;

            var readyItems = dispatchList.Items
                .Where(i => i.IsActive && !i.IsDeleted && i.ItemStatus == DispatchItemStatus.Prepared)
                .ToList();

            // Each customer group becomes exactly one preview. If no items are prepared, no
            // previews are built.
            var customerGroups = readyItems.GroupBy(i => i.CustomerId).ToList();

            // Numara serisi: varsayılan e-İrsaliye -> öncelikli e-İrsaliye -> varsayılan irsaliye
            var sequence = await context.CodeSequences
                               .FirstOrDefaultAsync(x => x.DocumentType == "EDispatch" && x.IsDefault && x.IsActive && !x.IsDeleted)
                           ?? await context.CodeSequences
                               .OrderBy(x => x.Priority)
                               .FirstOrDefaultAsync(x => x.DocumentType == "EDispatch" && x.IsActive && !x.IsDeleted)
                           ?? await context.CodeSequences
                               .FirstOrDefaultAsync(x => x.DocumentType == "DeliveryNote" && x.IsDefault && x.IsActive && !x.IsDeleted);

            var previews = new List<DeliveryNotePreview>();
            // This counter carries across customer groups, so each group gets a higher candidate
            // than the previous one. With no sequence it stays 0 and is not used.
            var currentNumber = sequence?.CurrentNumber ?? 0;

            foreach (var group in customerGroups)
            {
                var customerId = group.Key;
                var groupItems = group.ToList();

                var customer = await context.BusinessPartners
                    .AsNoTracking()
                    .FirstOrDefaultAsync(bp => bp.Id == customerId);

                // If the customer row is missing, a fixed placeholder name is shown and no branch
                // name is set.
                var customerName = customer?.CompanyName ?? "Bilinmiyor";
                string? branchName = null;

                // Şube ise ana firma adı kullanılır, şube adı ayrıca gösterilir
                if (customer != null && customer.ParentCustomerId.HasValue)
                {
                    var parent = await context.BusinessPartners
                        .AsNoTracking()
                        .FirstOrDefaultAsync(bp => bp.Id == customer.ParentCustomerId);

                    branchName = customer.CompanyName;
                    customerName = parent?.CompanyName ?? customerName;
                }

                // Prefers an active shipping address and falls back to any active address of the
                // customer. Neither query has an ordering, so "first" follows database order.
                var shippingAddress = await context.Addresses
                                          .Include(a => a.City)
                                          .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId && a.IsShippingAddress && a.IsActive)
                                          .FirstOrDefaultAsync()
                                      ?? await context.Addresses
                                          .Include(a => a.City)
                                          .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId && a.IsActive)
                                          .FirstOrDefaultAsync();

                string assignedNumber;
                var numberAvailable = true;

                if (sequence != null)
                {
                    // Example: CurrentNumber 41, IncrementBy 1 and NumberLength 5, with no prefix,
                    // year or month, gives IRS-<current year>-00042 for the first group and 00043
                    // for the next.
                    currentNumber += sequence.IncrementBy;
                    assignedNumber = sequence.Prefix == null && !sequence.IncludeYear && !sequence.IncludeMonth
                        ? $"IRS-{DateTime.Now.Year}-{currentNumber.ToString().PadLeft(sequence.NumberLength, '0')}"
                        : FormatCodeSequenceNumber(sequence, currentNumber);

                    // A taken number triggers up to ten further increments. If all ten are taken,
                    // the last candidate is kept and numberAvailable stays false.
                    if (await context.DeliveryNotes.AnyAsync(d => d.DeliveryNoteNumber == assignedNumber))
                    {
                        numberAvailable = false;
                        for (var attempt = 0; attempt < 10 && !numberAvailable; attempt++)
                        {
                            currentNumber += sequence.IncrementBy;
                            // Retries use the same format that produced the first candidate.
                            assignedNumber = sequence.Prefix == null && !sequence.IncludeYear && !sequence.IncludeMonth
                                ? $"IRS-{DateTime.Now.Year}-{currentNumber.ToString().PadLeft(sequence.NumberLength, '0')}"
                                : FormatCodeSequenceNumber(sequence, currentNumber);
                            // The counter advances past every taken candidate, so later groups
                            // continue from here.
                            numberAvailable = !await context.DeliveryNotes.AnyAsync(d => d.DeliveryNoteNumber == assignedNumber);
                        }
                    }
                }
                else
                {
                    // Without a sequence, the number is the date plus a 1-based position, for
                    // example the third customer gets suffix 003. This number is not checked
                    // against existing notes.
                    assignedNumber = $"IRS-{DateTime.Now:yyyyMMdd}-{previews.Count + 1:D3}";
                }

                previews.Add(new DeliveryNotePreview
                {
                    AssignedNumber = assignedNumber,
                    CustomerName = customerName,
                    BranchName = branchName,
                    CustomerId = customerId,
                    ItemCount = groupItems.Count,
                    TotalQuantity = groupItems.Sum(i => i.PreparedQuantity),
                    ShippingAddress = shippingAddress != null
                        ? shippingAddress.AddressLine1 + ", " + shippingAddress.City?.CityName
                        : "Adres bulunamadı",
                    ShippingAddressId = shippingAddress?.Id ?? 0,
                    NumberAvailable = numberAvailable,
                    Lines = groupItems.Select(i => new DeliveryNotePreviewLine
                    {
                        ProductCode = i.Product?.ProductCode ?? "",
                        ProductName = i.Product?.ProductName ?? "",
                        Quantity = i.PreparedQuantity,
                        LotNumber = i.LotNumber ?? "-",
                        OrderNumber = i.SalesOrderId.ToString()
                    }).ToList()
                });
            }

            PreviewNotes = new ObservableCollection<DeliveryNotePreview>(previews);
            // All returns true for an empty list, so a dispatch list with no prepared items still
            // counts as ready.
            IsPreviewReady = previews.All(p => p.NumberAvailable);
            // The count appears twice because each customer gets exactly one delivery note.
            PreviewSummary = $"{previews.Count} müşteri için {previews.Count} irsaliye oluşturulacak";
            CanSave = IsPreviewReady;
        }
        catch (Exception ex)
        {
            // The message is prefixed with context text. IsPreviewReady keeps the false value set
            // at the start unless the exception came after it was assigned.
            SetError("Önizleme oluşturma hatası: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
