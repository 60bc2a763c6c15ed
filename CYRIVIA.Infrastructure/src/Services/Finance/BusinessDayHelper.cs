using CYRIVIA.Infrastructure.Pdks.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>
/// Türk iş günü (business day) yardımcıları. Bir takvim tarihini TR resmi
/// tatiline veya hafta sonuna denk geliyorsa sonraki işlek güne öteler.
///
/// Resmi tatiller — İKİ KAYNAK BİRLEŞİMİ:
///
///   1) Sabit ulusal tatiller (dini bayramlar hariç) — hard-coded.
///      + 1 Ocak, 23 Nisan, 1 Mayıs, 19 Mayıs, 15 Temmuz, 30 Ağustos, 29 Ekim
///
///   2) Dini bayramlar — PDKS'in resmi tatil tablosundan okunur
///      (<c>PdksDbContext.OfficialHolidays</c>) ve bellekte cache'lenir.
/// </summary>
public static class BusinessDayHelper
{
    /// <summary>
    /// Sabit ulusal tatiller — dini bayramlar dahil değil.
    /// </summary>
    private static readonly (int Month, int Day)[] FixedNationalHolidays =
    {
        (1, 1),    // Yılbaşı
        (4, 23),   // Ulusal Egemenlik ve Çocuk Bayramı
        (5, 1),    // Emek ve Dayanışma Günü
        (5, 19),   // Gençlik ve Spor Bayramı
        (7, 15),   // Demokrasi ve Millî Birlik Günü
        (8, 30),   // Zafer Bayramı
        (10, 29)   // Cumhuriyet Bayramı
    };

    /// <summary>
    /// Belirtilen tarih aralığı için tatil set'ini döner. PDKS DB'si
    /// ulaşılamaz olduğunda sadece sabit ulusal tatilleri içeren set'i döner.
    /// </summary>
    public static async Task<HashSet<DateTime>> GetHolidaySetAsync(
        IDbContextFactory<PdksDbContext>? pdksFactory,
        DateTime from,
        DateTime to,
        CancellationToken ct = default)
    {
        var set = new HashSet<DateTime>();

        // 1) Sabit ulusal tatiller
        for (int y = from.Year; y <= to.Year + 1; y++)
        {
            foreach (var (m, d) in FixedNationalHolidays)
                set.Add(new DateTime(y, m, d));
        }

        if (pdksFactory is null) return set;

        // 2) PDKS DB cache. Cache istenen aralığı kapsamıyorsa süre sınırlı
        // bir fetch yapılır; sonraki çağrılar in-memory çalışır.
        var needFrom = from.Date;
        // The PDKS range is also padded one year past to, matching the fixed-holiday loop.
        var needTo = to.Date.AddYears(1);
        var snapshot = _pdksCache;

        // Reads of the volatile fields happen without the gate, so two callers can both reach the
        // fetch; the re-check under the gate keeps the second from querying.
        if (!_pdksDisabled && (snapshot is null || needFrom < snapshot.From || needTo > snapshot.To))
        {
            try
            {
                snapshot = await FetchPdksHolidaysAsync(pdksFactory, needFrom, needTo, ct) ?? _pdksCache;
            }
            catch
            {
                // Fetch hatası — mevcut cache ile devam
                snapshot = _pdksCache;
            }
        }

        if (snapshot is not null)
        {
            foreach (var d in snapshot.Days)
            {
                // The snapshot may be wider than needed; only days in the requested range are
                // copied.
                if (d >= needFrom && d <= needTo)
                    set.Add(d);
            }
        }

        return set;
    }

    private static async Task<PdksHolidayCache?> FetchPdksHolidaysAsync(
        IDbContextFactory<PdksDbContext> pdksFactory,
        DateTime needFrom,
        DateTime needTo,
        CancellationToken ct)
    {
        // The gate lets only one fetch run at a time; waiters re-check the cache below instead of
        // querying again.
        await PdksGate.WaitAsync(ct);
        try
        {
            // Re-check cache under gate (a prior caller may have populated it)
            var snapshot = _pdksCache;
            if (_pdksDisabled) return null;
            if (snapshot is not null && needFrom >= snapshot.From && needTo <= snapshot.To)
                return snapshot;

            // The fetch window is widened to the union of the cached range and the request, padded
            // one year each side, so the new snapshot replaces the old without losing days.
            // Example: cache 2024-01-01..2025-06-01, request 2025-03-01..2026-03-01 gives
            // 2023-01-01..2027-03-01.
            var fetchFrom = (snapshot?.From is { } sf && sf < needFrom ? sf : needFrom).AddYears(-1);
            var fetchTo   = (snapshot?.To   is { } st && st > needTo   ? st : needTo).AddYears(1);

            var fetch = QueryPdksHolidayRangeAsync(pdksFactory, fetchFrom, fetchTo);
            // Waits at most FetchHardCapMs; the query itself is never cancelled by the timer or by
            // ct, so it may keep running after this method returns.
            var winner = await Task.WhenAny(fetch, Task.Delay(FetchHardCapMs, ct)).ConfigureAwait(false);

            // Only a completed, successful fetch replaces the cache; every other path returns null
            // and callers fall back to the existing snapshot.
            if (winner == fetch && fetch.IsCompletedSuccessfully)
            {
                _pdksCache = fetch.Result;
                return fetch.Result;
            }

            // Fetch finished but faulted → static holidays only.
            // Observe the exception so it is not reported as unobserved.
            if (winner == fetch)
            {
                _ = fetch.Exception; // observe
                // A faulted query disables PDKS for the rest of the process; nothing in this class
                // sets _pdksDisabled back to false on this path.
                _pdksDisabled = true;
                return null;
            }

            // HARD_CAP doldu veya caller iptal etti; fetch arka planda devam
            // eder ve sonucu gözlemlenir. Caller iptalinde _pdksDisabled SET EDİLMEZ.
            if (ct.IsCancellationRequested)
            {
                _ = ObserveLateFetch(fetch, reviveOnSuccess: false);
                return null;
            }

            // HARD_CAP aşıldı: PDKS devre dışı; geç gelen başarılı sonuç cache'i
            // doldurur ve PDKS'i yeniden etkinleştirir.
            _pdksDisabled = true;
            // After a timeout, a late successful result refills the cache and clears
            // _pdksDisabled, so a slow database recovers on its own.
            _ = ObserveLateFetch(fetch, reviveOnSuccess: true);
            return null;
        }
        finally
        {
            PdksGate.Release();
        }
    }

    private static async Task<PdksHolidayCache> QueryPdksHolidayRangeAsync(
        IDbContextFactory<PdksDbContext> pdksFactory,
        DateTime f, DateTime t)
    {
        var pdks = await pdksFactory.CreateDbContextAsync().ConfigureAwait(false);
        try
        {
            var fromD = DateOnly.FromDateTime(f);
            var toD   = DateOnly.FromDateTime(t);
            var rows = await pdks.OfficialHolidays
                .AsNoTracking()
                .Where(h => h.Date >= fromD && h.Date <= toD)
                .Select(h => h.Date)
                .ToListAsync().ConfigureAwait(false);
            // Dates are stored at midnight so HashSet lookups match the values produced by
            // date.Date.
            return new PdksHolidayCache(f, t, rows
                .Select(h => h.ToDateTime(TimeOnly.MinValue).Date)
                .ToHashSet());
        }
        finally { if (pdks is not null) await pdks.DisposeAsync(); }
    }

    private static async Task ObserveLateFetch(Task<PdksHolidayCache> fetch, bool reviveOnSuccess)
    {
        try
        {
            var late = await fetch.ConfigureAwait(false);
            if (reviveOnSuccess)
            {
                _pdksCache = late;
                _pdksDisabled = false;
            }
        }
        catch { }
    }

    /// <summary>
    /// Startup'ta PDKS tatil cache'ini ısıt; sonraki
    /// <see cref="GetHolidaySetAsync"/> çağrıları <c>_pdksCache</c>'ı kullanır.
    /// No-op eğer cache zaten doluysa veya PDKS devre dışıysa.
    /// </summary>
    public static Task WarmUpAsync(
        IDbContextFactory<PdksDbContext>? pdksFactory,
        CancellationToken ct = default)
    {
        if (pdksFactory is null || _pdksDisabled || _pdksCache is not null)
            return Task.CompletedTask;

        // Bugünden itibaren 60 gün + 1 yıl.
        var today = DateTime.Today;
        // 60 days plus one year mirrors the range RollForwardAsync asks for, so later calls hit
        // the warm cache.
        return FetchPdksHolidaysAsync(pdksFactory, today, today.AddDays(60).AddYears(1), ct);
    }

    /// <summary>
    /// Bir tarih bayram/hafta sonu ise sonraki iş gününe öteler. 60 güne kadar
    /// art arda gelen off-day'leri destekler.
    /// </summary>
    public static DateTime RollForwardToBusinessDay(DateTime date, ISet<DateTime> holidays)
    {
        var d = date.Date;
        int safety = 0;
        // At most 60 days are skipped; if every one is an off day the result is still an off day.
        while ((d.DayOfWeek == DayOfWeek.Saturday
             || d.DayOfWeek == DayOfWeek.Sunday
             || holidays.Contains(d)) && safety++ < 60)
            d = d.AddDays(1);
        return d;
    }

    /// <summary>
    /// Tatil set'ini yükleyip tarihi sonraki iş gününe öteler.
    /// </summary>
    public static async Task<DateTime> RollForwardAsync(
        IDbContextFactory<PdksDbContext>? pdksFactory,
        DateTime date,
        CancellationToken ct = default)
    {
        // The 60-day range matches the loop limit in RollForwardToBusinessDay.
        var set = await GetHolidaySetAsync(pdksFactory, date, date.AddDays(60), ct);
        return RollForwardToBusinessDay(date, set);
    }

    private sealed record PdksHolidayCache(DateTime From, DateTime To, HashSet<DateTime> Days);

    /// <summary>
    /// PDKS tatil çekimi için azami bekleme süresi (ms).
    /// </summary>
    private const int FetchHardCapMs = 4000;
    private static readonly SemaphoreSlim PdksGate = new(1, 1);
    /// <summary>
    /// volatile because these fields are read outside PdksGate and written by ObserveLateFetch
    /// after the gate is released.
    /// </summary>
    private static volatile bool _pdksDisabled;
    private static volatile PdksHolidayCache? _pdksCache;
}
