/*
 * Builds one page of sales invoices for a list screen. GetInvoicesAsync builds an Entity Framework
 * query from whichever filter fields are set, counts the matches, then sorts and pages them. Each
 * invoice on the page is projected in the same query with its detail line count, quantity total,
 * latest non-cancelled ledger voucher and an incoming e-invoice flag. Rows become DTOs through
 * MapToDto and are then overlaid with those computed values, and the result carries the total
 * match count alongside the page.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    public async Task<PagedResult<SalesInvoiceDto>> GetInvoicesAsync(InvoiceFilterDto filter, CancellationToken cancellationToken = default)
    {
        try
        {
            // Nothing runs against the database until CountAsync; each set filter field below only
            // adds another WHERE condition to this query.
            var query = _context.SalesInvoices
                .Include(i => i.Customer)
                .Include(i => i.Currency)
                .Include(i => i.SalesOrder) // Need Order Number
                .Include(i => i.DeliveryNote) // Need Delivery Note Number
                .AsQueryable();

            // Apply Filtering
            if (filter.StartDate.HasValue)
                query = query.Where(i => i.InvoiceDate >= filter.StartDate.Value);
            
            // Compares against midnight after EndDate's day with the time part dropped, so an
            // EndDate at 15:00 still includes invoices from later that same day.
            if (filter.EndDate.HasValue)
                query = query.Where(i => i.InvoiceDate < filter.EndDate.Value.Date.AddDays(1));
            
            if (filter.CustomerId.HasValue)
                query = query.Where(i => i.CustomerId == filter.CustomerId.Value);

            if (filter.CustomerBranchId.HasValue)
                query = query.Where(i => i.CustomerBranchId == filter.CustomerBranchId.Value);

            // Search text matches either the company name or the invoice number, and while it is
            // set the separate InvoiceNumber filter is ignored.
            if (!string.IsNullOrWhiteSpace(filter.CustomerSearchText))
            {
                var searchText = filter.CustomerSearchText;
                query = query.Where(i => i.Customer.CompanyName.Contains(searchText) ||
                                        i.InvoiceNumber.Contains(searchText));
            }
            else if (!string.IsNullOrWhiteSpace(filter.InvoiceNumber))
            {
                query = query.Where(i => i.InvoiceNumber.Contains(filter.InvoiceNumber));
            }

            if (!string.IsNullOrWhiteSpace(filter.InvoiceTypeCode))
            {
                // The IHRACAT code is matched on the e-invoice scenario being Export rather than
                // on the stored InvoiceTypeCode.
                if (filter.InvoiceTypeCode == "IHRACAT")
                {
                    query = query.Where(i => i.EInvoiceScenario == Domain.Entities.MDM.EInvoiceScenario.Export);
                }
                else
                {
                    query = query.Where(i => i.InvoiceTypeCode == filter.InvoiceTypeCode);
                }
            }

            if (!string.IsNullOrWhiteSpace(filter.ExcludeInvoiceTypeCode))
            {
                query = query.Where(i => i.InvoiceTypeCode != filter.ExcludeInvoiceTypeCode);
            }

            // Both enums are compared as integers, so the filter's Status and PaymentStatus values
            // must keep the same numbers as the entity's enums.
            if (filter.Status.HasValue)
                query = query.Where(i => (int)i.Status == (int)filter.Status.Value);

            if (filter.PaymentStatus.HasValue)
                query = query.Where(i => (int)i.PaymentStatus == (int)filter.PaymentStatus.Value);

            if (filter.SalesOrderId.HasValue)
                query = query.Where(i => i.SalesOrderId == filter.SalesOrderId.Value);
            
            if (!string.IsNullOrWhiteSpace(filter.SalesOrderNumber))
                query = query.Where(i => i.SalesOrder.OrderNumber.Contains(filter.SalesOrderNumber));

            if (filter.DeliveryNoteId.HasValue)
                query = query.Where(i => i.DeliveryNoteId == filter.DeliveryNoteId.Value);

            // Only true applies this filter; null or false adds no overdue condition. Overdue
            // means not Paid and due before the current local time.
            if (filter.IsOverdue == true)
                query = query.Where(i => i.PaymentStatus != Domain.Enums.PaymentStatus.Paid && i.DueDate < DateTime.Now);

            if (filter.IsPaid.HasValue)
            {
                // True keeps only Paid invoices; false keeps every other payment status.
                query = query.Where(i => filter.IsPaid.Value 
                    ? i.PaymentStatus == Domain.Enums.PaymentStatus.Paid 
                    : i.PaymentStatus != Domain.Enums.PaymentStatus.Paid);
            }

            if (filter.MinAmount.HasValue)
                query = query.Where(i => i.TotalAmount >= filter.MinAmount.Value);

            if (filter.MaxAmount.HasValue)
                query = query.Where(i => i.TotalAmount <= filter.MaxAmount.Value);

            // Counted after filtering but before sorting and paging, so totalRecords is the full
            // number of matches rather than the page size.
            var totalRecords = await query.CountAsync(cancellationToken);

            // Apply Sorting
            query = filter.SortBy?.ToLower() switch
            {
                "invoicenumber" => filter.SortDescending ? query.OrderByDescending(i => i.InvoiceNumber) : query.OrderBy(i => i.InvoiceNumber),
                "customername" => filter.SortDescending ? query.OrderByDescending(i => i.Customer.CompanyName) : query.OrderBy(i => i.Customer.CompanyName),
                "totalamount" => filter.SortDescending ? query.OrderByDescending(i => i.TotalAmount) : query.OrderBy(i => i.TotalAmount),
                "duedate" => filter.SortDescending ? query.OrderByDescending(i => i.DueDate) : query.OrderBy(i => i.DueDate),
                _ => filter.SortDescending ? query.OrderByDescending(i => i.InvoiceDate) : query.OrderBy(i => i.InvoiceDate),
            };

            // SortBy is matched case-insensitively, and null or unknown names fall back to
            // InvoiceDate. Paging then skips earlier pages: page 3 with PageSize 20 skips 40 rows
            // and returns rows 41 to 60.
            var entities = await query
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .Select(i => new 
                { 
                    Entity = i,
                    LineCount = i.Details.Count,
                    TotalQty = i.Details.Sum(d => d.Quantity),
                    Voucher = _context.LedgerTransactions
                        .Where(t => t.SourceModule == "Satış-Fatura" && t.SourceDocumentId == i.Id && t.Status != Domain.Entities.Accounting.VoucherStatus.Cancelled)
                        .OrderByDescending(t => t.Id)
                        .Select(t => new { t.Id, t.VoucherNumber })
                        .FirstOrDefault(),
                    Incoming = _context.EInvoices.Any(e => e.InvoiceId == i.Id && e.Direction == Domain.Entities.Integration.EInvoiceDirection.Incoming)
                })
                .ToListAsync(cancellationToken);

            return new PagedResult<SalesInvoiceDto>(
                entities.Select(x => 
                {
                    // MapToDto fills the DTO from the entity and its loaded navigations; the lines
                    // after it overwrite fields with values computed in the query.
                    var dto = MapToDto(x.Entity);
                    dto.LineCount = x.LineCount;
                    dto.TotalQty = x.TotalQty;
                    // Voucher is the highest-Id ledger transaction from the sales invoice source
                    // module for this invoice's Id whose status is not Cancelled; when none
                    // exists, both voucher fields stay null.
                    dto.VoucherId = x.Voucher?.Id;
                    dto.VoucherNumber = x.Voucher?.VoucherNumber;
                    // True when any e-invoice linked to this invoice has the Incoming direction.
                    dto.IsIncoming = x.Incoming;
                    return dto;
                }).ToList(),
                totalRecords,
                filter.PageNumber,
                filter.PageSize);
        }
        catch (Exception)
        {
            // Any failure, including cancellation, reaches the caller, which shows it as an error
            // rather than as an empty list.
            throw;
        }
    }
}
