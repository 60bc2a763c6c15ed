using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Gate for a purchase invoice keyed in by hand: a supplier that is an e-invoice user sends its
/// invoices electronically, so a manual entry for it is blocked. The integrator query (VKN/TCKN ->
/// e-invoice user?, null when it cannot answer) wins; without an answer the supplier card's
/// IsEInvoiceUser flag decides and the result is not certain (Kesin = false).
/// </summary>
public sealed class ManuelFaturaKapisi(
    IDbContextFactory<CyriviaDbContext> contextFactory,
    Func<string, CancellationToken, Task<bool?>>? eFaturaSorgu)
{
    public sealed record Sonuc(bool Serbest, bool Kesin, string? Sebep);

    public async Task<Sonuc> KontrolEtAsync(int supplierId, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        var bp = await db.BusinessPartners.AsNoTracking()
            .Where(x => x.Id == supplierId)
            .Select(x => new { x.TaxNumber, x.IsEInvoiceUser })
            .FirstOrDefaultAsync(ct);
        if (bp == null) return new(true, false, "Tedarikçi bulunamadı; e-Fatura mükellefiyeti doğrulanamadı.");

        bool? canli = null;
        if (eFaturaSorgu != null && !string.IsNullOrWhiteSpace(bp.TaxNumber))
        {
            try { canli = await eFaturaSorgu(bp.TaxNumber.Trim(), ct); } catch { canli = null; }
        }

        const string engel = "Tedarikçi e-Fatura mükellefi: faturası elektronik gelir, elle alış faturası girilemez.";
        if (canli.HasValue)
            return canli.Value ? new(false, true, engel) : new(true, true, null);
        return bp.IsEInvoiceUser
            ? new(false, false, engel + " (cari kartındaki bilgiye göre; entegratör sorgulanamadı)")
            : new(true, false, "e-Fatura mükellefiyeti entegratörden doğrulanamadı; cari kartına göre serbest.");
    }
}
