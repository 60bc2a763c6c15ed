/*
 * Tests building a pending return receipt from matched incoming e-despatch lines through
 * IReturnReceiptService. Only matched lines become details, and the lot number is trimmed and
 * upper-cased. A second receipt for the same despatch is refused.
 */
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static CYRIVIA.Tests.Operations.OperationsFixture;

namespace CYRIVIA.Tests.Operations;

/// <summary>Gelen e-İrsaliyeden iade mal kabulü (İade Mal Kabulü ekranının kaydı).</summary>
public class ReturnReceiptDespatchTests
{
    [Fact]
    public async Task FromDespatch_CreatesPendingReceiptWithMatchedLines_AndTheSameDespatchOnlyOnce()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var svc = sp.GetRequiredService<IReturnReceiptService>();
        // Each line pairs a match result with its accepted quantity; the second line has no
        // matched product and must be dropped.
        var satirlar = new List<(ProductMatchResult Line, decimal AcceptedQuantity)>
        {
            (new ProductMatchResult { LineNumber = 1, MatchedProductId = t.Un, MatchedUnitId = t.Kg, ReturnLotNumber = " l-1 ", ReturnDispositionCode = "SALEABLE",
                SourceLine = new IncomingLineItem { ProductName = "Un", Quantity = 10 } }, 8),
            (new ProductMatchResult { LineNumber = 2, SourceLine = new IncomingLineItem { ProductName = "Eşleşmeyen", Quantity = 3 } }, 3)
        };

        var sonuc = await svc.CreateReturnReceiptFromDespatchAsync(t.Tedarikci, t.AnaDepo, "uuid-1", "IRS-1", DateTime.Today, "34 AB 1", "Şoför", 1, satirlar);

        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var r = await ctx.Set<ReturnReceipt>().Include(x => x.Details).SingleAsync(x => x.Id == sonuc.Data);
            Assert.Equal(("PENDING", "IRS-1", "uuid-1", "34 AB 1"), (r.Status, r.DespatchNumber, r.EDespatchUUID, r.VehiclePlate));
            var d = Assert.Single(r.Details);
            // Received comes from the source line (10) and accepted from the tuple (8), and " l-1
            // " is stored as "L-1".
            Assert.Equal((t.Un, 10m, 8m, "L-1", "SALEABLE"), (d.ProductId, d.ReceivedQuantity, d.AcceptedQuantity, d.LotNumber, d.Disposition));
        }
        // The lookup by UUID returns the Id of the receipt just created.
        Assert.Equal(sonuc.Data, await svc.ExistsForDespatchAsync("uuid-1", null));
        // The same despatch number is refused even with a null UUID, so duplicates are not
        // detected by UUID alone.
        Assert.False((await svc.CreateReturnReceiptFromDespatchAsync(t.Tedarikci, t.AnaDepo, null, "IRS-1", DateTime.Today, null, null, 1, satirlar)).IsSuccess);
    }
}
