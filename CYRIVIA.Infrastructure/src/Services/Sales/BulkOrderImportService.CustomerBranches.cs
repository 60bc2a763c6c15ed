/*
 * Lists a customer's active, non-deleted branch partners sorted by company name, then fills in
 * each branch's preferred shipping address id. One context runs two queries: the branches first,
 * then the shipping addresses of those branch ids, which are matched to branches in memory.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVIA.Infrastructure.Services.Sales
{
    public partial class BulkOrderImportService : IBulkOrderImportService
    {
        /// <summary>Müşteriye bağlı aktif şube cariyelerini ve tercih edilen sevk adreslerini listeler.</summary>
        public async Task<List<BulkImportBranchInfo>> GetCustomerBranchesAsync(int customerId, CancellationToken ct = default)
        {
            // A fresh context comes from the factory on each call and is disposed when the method
            // returns.
            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            var branches = await db.Set<BusinessPartner>()
                .Where(p => p.ParentCustomerId == customerId && !p.IsDeleted && p.IsActive)
                .OrderBy(p => p.CompanyName)
                .Select(p => new BulkImportBranchInfo
                {
                    Id = p.Id,
                    PartnerCode = p.PartnerCode,
                    CompanyName = p.CompanyName
                })
                .AsNoTracking()
                .ToListAsync(ct);

            // The id list feeds a Contains filter; with no branches it is empty, no addresses
            // match, and the method returns an empty list.
            var ids = branches.Select(b => b.Id).ToList();
            var addresses = await db.Set<Address>()
                .Where(a => a.EntityType == "BusinessPartner" && ids.Contains(a.EntityId) && a.IsShippingAddress && a.IsActive && !a.IsDeleted)
                .Select(a => new { a.Id, a.EntityId, a.IsDefault })
                .AsNoTracking()
                .ToListAsync(ct);

            foreach (var b in branches)
            {
                // Sorting the bool descending puts default addresses first, so addresses 7 (not
                // default) and 9 (default) give 9. The int? cast makes a branch with no address
                // get null.
                b.ShippingAddressId = addresses
                    .Where(a => a.EntityId == b.Id)
                    .OrderByDescending(a => a.IsDefault)
                    .Select(a => (int?)a.Id)
                    .FirstOrDefault();
            }
            return branches;
        }
    }
}
