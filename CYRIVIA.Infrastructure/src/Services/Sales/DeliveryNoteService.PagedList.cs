/*
 * Returns one page of delivery notes for a listing. An EF Core query over delivery notes is
 * narrowed by each optional filter, then ordered. The filtered rows are counted, and only the
 * requested page is fetched, with per-note line counts and shipped totals computed in the database
 * query. Those rows are mapped in memory to DTOs. Any exception thrown along the way yields an
 * empty page with a zero total instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Persistence.Context;

namespace CYRIVIA.Infrastructure.Services.Sales
{
    public partial class DeliveryNoteService : IDeliveryNoteService
    {
        /// <summary>
        /// Filters combine with AND, and a filter field left null or blank adds no condition.
        /// PageNumber is treated as starting at 1.
        /// </summary>
        public async Task<Application.Common.PagedResult<DeliveryNoteDto>> GetAllAsync(
            DeliveryNoteFilterDto filter,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Customer, SalesOrder and Warehouse are joined because later filters, sorting and
                // the DTO mapping read their names.
                var query = _context.DeliveryNotes
                    .Include(d => d.SalesOrder)
                    .Include(d => d.Customer)
                    .Include(d => d.Warehouse)
                    .AsQueryable();

                // Apply filters
                if (filter.StartDate.HasValue)
                    query = query.Where(d => d.DeliveryDate >= filter.StartDate.Value);

                // EndDate covers its whole day. A value of day D at 15:00 is truncated to D at
                // midnight, then moved to D+1 at midnight, and the strict less-than keeps every
                // time on day D.
                if (filter.EndDate.HasValue)
                    query = query.Where(d => d.DeliveryDate < filter.EndDate.Value.Date.AddDays(1));

                if (filter.CustomerId.HasValue)
                    query = query.Where(d => d.CustomerId == filter.CustomerId.Value);

                // CustomerSearchText matches either the company name or the note number. When it
                // is set, the DeliveryNoteNumber filter is skipped entirely.
                if (!string.IsNullOrWhiteSpace(filter.CustomerSearchText))
                    query = query.Where(d => d.Customer.CompanyName.Contains(filter.CustomerSearchText) ||
                                              d.DeliveryNoteNumber.Contains(filter.CustomerSearchText));
                else if (!string.IsNullOrWhiteSpace(filter.DeliveryNoteNumber))
                    query = query.Where(d => d.DeliveryNoteNumber.Contains(filter.DeliveryNoteNumber));

                // Both sides are compared as integers, so the filter's enum only has to share
                // numeric values with the entity's status.
                if (filter.Status.HasValue)
                    query = query.Where(d => (int)d.Status == (int)filter.Status.Value);

                if (filter.SalesOrderId.HasValue)
                    query = query.Where(d => d.SalesOrderId == filter.SalesOrderId.Value);

                if (!string.IsNullOrWhiteSpace(filter.SalesOrderNumber))
                    query = query.Where(d => d.SalesOrder.OrderNumber.Contains(filter.SalesOrderNumber));

                if (filter.WarehouseId.HasValue)
                    query = query.Where(d => d.WarehouseId == filter.WarehouseId.Value);

                // This filter and DeliveryEndDate test the same DeliveryDate column as StartDate
                // and EndDate, and all four can apply at once.
                if (filter.DeliveryStartDate.HasValue)
                    query = query.Where(d => d.DeliveryDate >= filter.DeliveryStartDate.Value);

                // Unlike EndDate, this bound is the exact instant, so a date at midnight excludes
                // later times that day.
                if (filter.DeliveryEndDate.HasValue)
                    query = query.Where(d => d.DeliveryDate <= filter.DeliveryEndDate.Value);

                // The null check drops notes with no carrier before Contains runs.
                if (!string.IsNullOrWhiteSpace(filter.Carrier))
                    query = query.Where(d => d.Carrier != null && d.Carrier.Contains(filter.Carrier));

                if (!string.IsNullOrWhiteSpace(filter.TrackingNumber))
                    query = query.Where(d => d.TrackingNumber != null && d.TrackingNumber.Contains(filter.TrackingNumber));

                // Filter by E-Dispatch status
                if (filter.HasEDispatch.HasValue)
                {
                    // True keeps only notes that already have an EDispatchUUID, and false keeps
                    // only those without one.
                    query = filter.HasEDispatch.Value
                        ? query.Where(d => d.EDispatchUUID != null)
                        : query.Where(d => d.EDispatchUUID == null);
                }

                // Filter by E-Dispatch status string
                if (!string.IsNullOrWhiteSpace(filter.EDispatchStatus))
                    query = query.Where(d => d.EDispatchStatus == filter.EDispatchStatus);

                // Apply sorting
                query = filter.SortBy?.ToLower() switch
                {
                    "deliverynotenum" => filter.SortDescending
                        ? query.OrderByDescending(d => d.DeliveryNoteNumber)
                        : query.OrderBy(d => d.DeliveryNoteNumber),
                    "customername" => filter.SortDescending
                        ? query.OrderByDescending(d => d.Customer.CompanyName)
                        : query.OrderBy(d => d.Customer.CompanyName),
                    _ => filter.SortDescending
                        ? query.OrderByDescending(d => d.DeliveryDate)
                        : query.OrderBy(d => d.DeliveryDate)
                };

                // The count runs on the filtered query before Skip/Take, so it reports all
                // matches, not just this page.
                var totalCount = await query.CountAsync(cancellationToken);

                // SortBy is lowercased and matched against two keys; null or any other value sorts
                // by DeliveryDate. For example, PageNumber 3 with PageSize 20 skips 40 rows and
                // takes 20. LineCount and TotalShipped are evaluated in the query, so the detail
                // rows themselves are not loaded.
                var deliveNotes = await query
                    .Skip((filter.PageNumber - 1) * filter.PageSize)
                    .Take(filter.PageSize)
                    .Select(d => new
                    {
                        Entity = d,
                        LineCount = d.Details.Count,
                        TotalShipped = d.Details.Sum(dd => dd.QuantityShipped)
                    })
                    .ToListAsync(cancellationToken);

                // Status is exposed both as its number and as the enum member name. The
                // null-conditional navigations leave the names null when a related row was not
                // loaded.
                return new Application.Common.PagedResult<DeliveryNoteDto>(
                    deliveNotes.Select(d => new DeliveryNoteDto
                    {
                        Id = d.Entity.Id,
                        DeliveryNoteNumber = d.Entity.DeliveryNoteNumber,
                        DeliveryDate = d.Entity.DeliveryDate,
                        Status = (int)d.Entity.Status,
                        StatusDisplay = d.Entity.Status.ToString(),
                        SalesOrderId = d.Entity.SalesOrderId,
                        SalesOrderNumber = d.Entity.SalesOrder?.OrderNumber,
                        CustomerId = d.Entity.CustomerId,
                        CustomerName = d.Entity.Customer?.CompanyName,
                        WarehouseId = d.Entity.WarehouseId,
                        WarehouseName = d.Entity.Warehouse?.Name,
                        Carrier = d.Entity.Carrier,
                        TrackingNumber = d.Entity.TrackingNumber,
                        IsInvoiced = d.Entity.IsInvoiced,
                        CreatedDate = d.Entity.CreatedDate,
                        DetailCount = d.LineCount,
                        TotalQuantity = d.TotalShipped,
                        // E-Dispatch fields
                        EDispatchUUID = d.Entity.EDispatchUUID,
                        EDispatchUrl = d.Entity.EDispatchUrl,
                        EDispatchQrCode = d.Entity.EDispatchQrCode,
                        EDispatchStatus = d.Entity.EDispatchStatus,
                        EDispatchMessage = d.Entity.EDispatchMessage,
                        EDispatchSendDate = d.Entity.EDispatchSendDate,
                        EDispatchSendTime = d.Entity.EDispatchSendTime
                    }).ToList(),
                    totalCount,
                    filter.PageNumber,
                    filter.PageSize
                );
            }
            catch (Exception)
            {
                // The requested page number and size are echoed back, so a failed query returns
                // the same shape as a search that matched nothing.
                return new Application.Common.PagedResult<DeliveryNoteDto>(
                    new List<DeliveryNoteDto>(),
                    0,
                    filter.PageNumber,
                    filter.PageSize
                );
            }
        }
    }
}
