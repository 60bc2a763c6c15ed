/*
 * Fills in demo execution history for one production order. It loads the order's steps in sequence
 * order and records their ids and count in the manifest and report. It then marks the leading
 * steps completed back-to-back from a start time, and can mark the next step as in progress. When
 * the plan asks for it, it adds temperature CCP measurements for up to two completed steps. All
 * changes use one context created here and are saved once at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Admin;

public partial class DemoUretimSeeder : IDemoUretimSeeder
{
    private async Task SeedAdimLoglariAsync(int emirId, int bomId, DemoManifest man, DemoUretimRapor rapor, DateTime planBaslangic, EmirPlani plan, int operatorId, string operatorAdi, int vardiyaId, CancellationToken ct)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        var adimlar = await db.ProductionOrderSteps
            .Where(s => s.ProductionOrderId == emirId)
            .OrderBy(s => s.Sequence)
            .ToListAsync(ct);

        man.Step.AddRange(adimlar.Select(s => s.Id));
        rapor.AdimSayisi += adimlar.Count;

        // The manifest and report are already updated at this point; with no steps nothing is
        // saved.
        if (adimlar.Count == 0) return;

        var imzaZamani = DateTime.Now;
        // The cursor uses the planned start only if it lies in the past; otherwise the first step
        // begins 45 minutes before now.
        var cursor = planBaslangic < imzaZamani ? planBaslangic : imzaZamani.AddMinutes(-45);

        // The completed count is capped at one less than the step count, so at least one step
        // stays unfinished. For example, a plan value of 5 with 4 steps gives 3. It is compared
        // against each step's Sequence.
        var tamamlanan = Math.Min(plan.TamamlananAdim, Math.Max(0, adimlar.Count - 1));

        foreach (var adim in adimlar)
        {
            if (adim.Sequence <= tamamlanan)
            {
                // Steps without a target duration take 15 minutes. Each step starts where the
                // previous one ended: durations 20 and null from 08:00 give 08:00–08:20 and
                // 08:20–08:35.
                var sure = adim.TargetDurationMin ?? 15;
                adim.StartedAt   = cursor;
                adim.CompletedAt = cursor.AddMinutes(sure);
                adim.Status      = OrderStatus.Tamamlandi;
                adim.StartedBy   = adim.CompletedBy = operatorId;
                cursor = adim.CompletedAt.Value;
            }
            else if (plan.DevamEdeniBaslat && adim.Sequence == tamamlanan + 1)
            {
                // Only the step directly after the completed range is started; it gets no
                // completion time.
                adim.StartedAt   = cursor;
                adim.Status      = OrderStatus.DevamEdiyor;
                adim.StartedBy   = operatorId;
            }
        }

        if (plan.CcpYaz)
        {
            var bomParametreleri = await db.BOMProductionParameters
                .AsNoTracking()
                .Where(p => p.BOMId == bomId && !p.IsDeleted && p.IsActive)
                .ToListAsync(ct);

            // İlk 2 tamamlanmış adıma sıcaklık CCP yaz
            var ccpAdimlari = adimlar.Where(a => a.Sequence <= tamamlanan)
                                       .OrderBy(a => a.Sequence)
                                       .Take(2)
                                       .ToList();

            var ccpYazilanlar = new List<ProductionCCPMeasurement>();
            foreach (var adim in ccpAdimlari)
            {
                var ilgiliBom = bomParametreleri.FirstOrDefault(x => x.StepOrder == adim.Sequence);
                // Prefers the BOM target for the same step order, then the midpoint of the step's
                // range (70 and 80 give 75), and otherwise 0.
                decimal sicaklik = ilgiliBom?.TargetTemperature
                                ?? (adim.TempMin.HasValue && adim.TempMax.HasValue
                                    ? (adim.TempMin.Value + adim.TempMax.Value) / 2m
                                    : 0m);
                // A missing min or max limit counts as unbounded on that side when IsWithinLimits
                // is computed.
                var olcum = new ProductionCCPMeasurement
                {
                    ProductionOrderId       = emirId,
                    BOMProductionParameterId = ilgiliBom?.Id,
                    ProductionOrderStepId   = adim.Id,
                    StepName                = adim.Name,
                    MeasurementType         = "Sıcaklık",
                    MeasuredValue           = sicaklik,
                    Unit                    = "°C",
                    MinLimit                = adim.TempMin,
                    MaxLimit                = adim.TempMax,
                    TargetValue             = ilgiliBom?.TargetTemperature,
                    IsWithinLimits          = sicaklik >= (adim.TempMin ?? decimal.MinValue) &&
                                              sicaklik <= (adim.TempMax ?? decimal.MaxValue),
                    MeasuredAt              = adim.CompletedAt ?? adim.StartedAt ?? cursor,
                    MeasuredByName          = operatorAdi,
                    MeasuredByUserId        = operatorId,
                    ShiftId                 = vardiyaId,
                    Notes                   = Etiket,
                    CreatedDate             = DateTime.UtcNow
                };
                db.ProductionCCPMeasurements.Add(olcum);
                ccpYazilanlar.Add(olcum);
                rapor.CcpSayisi++;
            }

            // Measurement ids are read after the save so that keys generated on insert are
            // present.
            await db.SaveChangesAsync(ct);
            man.Ccp.AddRange(ccpYazilanlar.Select(o => o.Id));
        }
        else
        {
            // This save still persists the step status and timing changes made above.
            await db.SaveChangesAsync(ct);
        }
    }
}
