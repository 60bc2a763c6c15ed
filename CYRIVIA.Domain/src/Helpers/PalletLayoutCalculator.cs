/*
 * Works out how cartons of given size are laid out on a pallet. Compute checks the carton, pallet
 * and height inputs. It then scores each allowed carton stance with Evaluate, which calls
 * SolveLayer to run the pattern solvers (Block, two-block, recursive guillotine, pinwheel) on the
 * pallet base plus its overhang allowance. Evaluate caps the layer count by height, an optional
 * layer ceiling and weight. IsBetter picks the winning stance. StackLayers repeats the winner's
 * layer upward, optionally mirroring odd layers, and CenterOnPallet shifts the stack to the pallet
 * centre before the metrics and warnings are built. Every helper is static and keeps no state
 * between calls; each call builds its own lists and caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Palet dizilim (istif) hesabı: verilen koli ölçüleriyle, seçilen palete bir katmanda en çok
/// kolinin nasıl dizileceğini ve kaç katman istiflenebileceğini hesaplar.
/// <list type="bullet">
///   <item><description><b>Blok:</b> palet tek bir ızgara ile doldurulur.</description></item>
///   <item><description><b>Karma Sıra:</b> tabaka tek bir çizgiyle iki ızgaraya bölünür; Blok ile yarışır.</description></item>
///   <item><description><b>4 Blok / Firildak:</b> ortadaki boşluğu çevreleyen dört blok ve merkez bloğu; Blok ile yarışır.</description></item>
///   <item><description><b>Karışık:</b> Blok, Karma Sıra, özyinelemeli guillotine ve Firildak yarışır; en çok koli alan kazanır.</description></item>
/// </list>
/// Katman sayısı yükseklik, isteğe bağlı katman tavanı ve ağırlık sınırıyla belirlenir;
/// yerleşim palet üzerinde ortalanır. Kazanan desen <c>PatternUsed</c> ile görünür.
/// <para><b>Birim:</b> ölçüler cm, ağırlıklar kg.</para>
/// </summary>
public static class PalletLayoutCalculator
{
    /// <summary>
    /// Kenar boyunca üretilen aday bölme noktası sayısı üst sınırı — hesabın yavaşlamasını önler.
    /// </summary>
    private const int RasterLimit = 160;

    /// <summary>
    /// Guillotine aramasında izin verilen en çok (X adayı × Y adayı) sayısı.
    /// </summary>
    private const int GuillotineStateLimit = 5000;

    /// <summary>
    /// Slack for decimal comparisons, so an edge that equals a whole number of cartons still counts
    /// as a fit despite rounding.
    /// </summary>
    private const decimal Eps = 0.0005M;
    /// <summary>
    /// The same slack as a double, for Bol, which divides in double arithmetic.
    /// </summary>
    private const double EpsD = 0.0005;

    /// <summary>Bundan uzun koli kenarı ölçü birimi hatası sayılır.</summary>
    private const decimal MakulKoliKenariCm = 250M;

    // ------------------------------------------------------------------ hesaplama

    public static LayoutResult Compute(
        CartonSize? carton, PalletSize? pallet, LayoutConstraints constraints)
    {
        // Checked first so the scale check below never reads a missing carton; zero or near-zero
        // edges fail through IsUsable.
        if (carton is null || !carton.IsUsable)
            return LayoutResult.Invalid("Koli ölçüleri eksik — uzunluk, genişlik ve yükseklik girilmeli.");

        // Only the longest of the three edges decides whether the size is treated as a unit
        // mistake.
        decimal cartonLongest = Math.Max(carton.LengthCm, Math.Max(carton.WidthCm, carton.HeightCm));
        if (cartonLongest > MakulKoliKenariCm)
        {
            // The loop looks for the smallest power of ten that brings the longest edge back to
            // 250 or below. For example, 1200 gives scale 10, and the message suggests 120. It
            // stops at 100000 so absurd inputs cannot loop for long.
            decimal scale = 1M;
            while (cartonLongest / scale > MakulKoliKenariCm && scale < 100000M)
                scale *= 10M;
            return LayoutResult.Invalid(
                $"Koli ölçüsü gerçekçi değil ({carton.LengthCm:0.#}×{carton.WidthCm:0.#}×{carton.HeightCm:0.#} cm) — " +
                $"ölçü birimi karışmış görünüyor. Santimetre karşılığı büyük olasılıkla " +
                $"{carton.LengthCm / scale:0.#}×{carton.WidthCm / scale:0.#}×{carton.HeightCm / scale:0.#} cm. " +
                "Ürünün ambalaj tanımındaki ölçüyü düzeltin.");
        }
        // The pallet is validated after the carton, so a bad carton is reported even when the
        // pallet is also missing.
        if (pallet is null || !pallet.IsUsable)
            return LayoutResult.Invalid("Palet ölçüleri eksik — palet tipini seçin veya ölçüleri girin.");

        // A null constraints object falls back to the defaults: 180 cm total height and 90°
        // rotation allowed.
        var c = constraints ?? new LayoutConstraints();
        var warnings = new List<string>();

        // A negative tolerance is treated as 0. The tolerance is added on both sides, so 2 cm on a
        // 120×80 pallet lets the solvers use 124×84.
        decimal tolerance = Math.Max(0M, c.OverhangToleranceCm);
        decimal effLength = pallet.LengthCm + 2M * tolerance;
        decimal effWidth = pallet.WidthCm + 2M * tolerance;

        // Etkin yük yüksekliği = izin verilen toplam yükseklik − palet tablası yüksekliği.
        decimal usableHeight = c.MaxTotalHeightCm - pallet.DeckHeightCm;
        // The deck alone reaching the height limit leaves no room for any layer, so the result is
        // rejected before any stance is tried.
        if (usableHeight <= Eps)
            return LayoutResult.Invalid(
                $"İzin verilen toplam yükseklik ({c.MaxTotalHeightCm:0.#} cm) palet tablasından " +
                $"({pallet.DeckHeightCm:0.#} cm) düşük.");

        // A limit in the constraints overrides the pallet's own carrying limit; when both are null
        // no weight cap is applied.
        decimal? maxLoad = c.MaxLoadWeightKg ?? pallet.MaxLoadWeightKg;
        // A zero or negative gross weight counts as unknown, the same as null. Evaluate then skips
        // the weight cap and the load weight is left null.
        bool weightUnknown = carton.GrossWeightKg is null || carton.GrossWeightKg <= 0;

        // The upright stance is always tried; the lying and end-up stances are added only when the
        // constraints allow them.
        var stances = BuildStances(carton, c);
        var options = new List<OrientationOption>();
        Candidate? winner = null;

        foreach (var stance in stances)
        {
            var cand = Evaluate(stance, effLength, effWidth, usableHeight, maxLoad,
                                carton.GrossWeightKg, c, pallet);
            options.Add(cand.ToOption());
            // Stances with no cases still go into options so the caller can see why they were
            // rejected, but they can never win.
            if (cand.TotalCases <= 0) continue;
            if (winner is null || IsBetter(cand, winner)) winner = cand;
        }

        if (winner is null)
        {
            // When nothing fits, the reason shown is the first blocked message in stance order, so
            // Normal's reason takes precedence when several exist.
            string reason = options.FirstOrDefault(o => o.Blocked is not null)?.Blocked
                            ?? "Bu koli seçilen palete hiçbir duruşta sığmıyor.";
            return new LayoutResult { IsValid = false, FailureReason = reason, Alternatives = options, Warnings = warnings };
        }

        // Placements come out relative to the layer's own origin; centring is applied afterwards
        // on the full stack.
        var placements = StackLayers(winner, c.Interlock, warnings);

        // Yerleşimin sınır kutusu palet üzerinde ortalanır.
        var (centerDx, centerDy, boundsLen, boundsWid) = CenterOnPallet(placements, pallet);
        // The shift is applied only when non-zero; each coordinate is re-rounded to 2 decimals
        // after shifting.
        if (centerDx != 0M || centerDy != 0M)
        {
            for (int i = 0; i < placements.Count; i++)
            {
                var p = placements[i];
                placements[i] = p with { X = Round2(p.X + centerDx), Y = Round2(p.Y + centerDy) };
            }
        }
        // Overhang is half the amount by which the bounding box exceeds the real pallet edge,
        // assuming the box is centred. A 124 cm box on a 120 cm pallet gives 2 cm.
        decimal overhangL = Math.Max(0M, (boundsLen - pallet.LengthCm) / 2M);
        decimal overhangW = Math.Max(0M, (boundsWid - pallet.WidthCm) / 2M);

        decimal loadHeight = winner.LayerCount * winner.Stance.HeightCm;
        // Load weight is the case count times the carton gross weight, with no pallet tare; the
        // tare is added only for TotalGrossWeightKg.
        decimal? loadWeight = weightUnknown ? null : winner.TotalCases * (carton.GrossWeightKg ?? 0M);

        decimal palletFootprint = pallet.LengthCm * pallet.WidthCm;
        // Measured against the real pallet area, not the widened one. When the tolerance lets a
        // layer spill over, this percentage can exceed 100.
        decimal caseFootprint = winner.CasesPerLayer * winner.Stance.A * winner.Stance.B;
        decimal footprintPct = palletFootprint > 0M ? Round2(caseFootprint / palletFootprint * 100M) : 0M;
        decimal caseVolume = carton.LengthCm * carton.WidthCm * carton.HeightCm;
        decimal loadVolume = palletFootprint * loadHeight;
        // Volume use compares carton volume with the pallet base area times the load height, so
        // gaps inside layers lower it but unused height above the stack does not.
        decimal volumePct = loadVolume > 0M ? Round2(winner.TotalCases * caseVolume / loadVolume * 100M) : 0M;

        // Runs after stacking so it can add to the list that StackLayers may already have written
        // an interlock warning into.
        AppendWarnings(warnings, winner, c, weightUnknown, overhangL, overhangW, tolerance, maxLoad);

        return new LayoutResult
        {
            IsValid = true,
            Orientation = winner.Stance.Orientation,
            PatternUsed = winner.Layer.Pattern,
            CasesPerLayer = winner.CasesPerLayer,
            LayerCount = winner.LayerCount,
            TotalCases = winner.TotalCases,
            CartonHeightCm = winner.Stance.HeightCm,
            LoadHeightCm = Round2(loadHeight),
            TotalHeightCm = Round2(pallet.DeckHeightCm + loadHeight),
            TotalGrossWeightKg = loadWeight is null ? null : Round3(loadWeight.Value + pallet.TareWeightKg),
            LoadWeightKg = loadWeight is null ? null : Round3(loadWeight.Value),
            FootprintUtilizationPct = footprintPct,
            VolumeUtilizationPct = volumePct,
            OverhangLengthCm = Round2(overhangL),
            OverhangWidthCm = Round2(overhangW),
            WeightUnknown = weightUnknown,
            WeightIsBinding = winner.WeightIsBinding,
            Placements = placements,
            Alternatives = options,
            Warnings = warnings
        };
    }

    // ------------------------------------------------------------------ duruşlar

    private static List<Stance> BuildStances(CartonSize carton, LayoutConstraints c)
    {
        // The upright stance keeps length×width as the base (A×B) and height as the stacking
        // height.
        var stances = new List<Stance>
        {
            new(CartonOrientation.Normal, "Normal (dik)", carton.LengthCm, carton.WidthCm, carton.HeightCm)
        };
        // Lying on the side turns height into the base's second edge and width into the stacking
        // height.
        if (c.AllowLayOnSide)
            stances.Add(new Stance(CartonOrientation.YanYatik, "Yan yatık",
                                   carton.LengthCm, carton.HeightCm, carton.WidthCm));
        // Standing on end uses width×height as the base and length as the stacking height.
        if (c.AllowStandOnEnd)
            stances.Add(new Stance(CartonOrientation.UcUstu, "Uç üstü",
                                   carton.WidthCm, carton.HeightCm, carton.LengthCm));
        return stances;
    }

    /// <summary>
    /// Builds a Candidate for one stance, or a blocked Candidate with a readable reason when the
    /// stance cannot be used. The checks run in order: height, base fit, then layer caps.
    /// </summary>
    private static Candidate Evaluate(
        Stance stance, decimal effLength, decimal effWidth, decimal usableHeight,
        decimal? maxLoadKg, decimal? cartonKg, LayoutConstraints c, PalletSize pallet)
    {
        // A carton taller than the usable height cannot form even one layer, so the layer solver
        // is not run for it.
        if (stance.HeightCm > usableHeight + Eps)
        {
            return new Candidate
            {
                Stance = stance,
                Layer = LayerSolution.Empty,
                LayerCount = 0,
                Blocked = $"{stance.Label}: koli yüksekliği ({stance.HeightCm:0.#} cm) izin verilen yük yüksekliğine ({usableHeight:0.#} cm) sığmıyor."
            };
        }

        // The solvers work on the widened pallet edges, so an allowed overhang can add cartons to
        // a row.
        var layer = SolveLayer(effLength, effWidth, stance.A, stance.B, c.AllowRotate90, c.Pattern);
        if (layer.Count == 0)
        {
            return new Candidate
            {
                Stance = stance,
                Layer = LayerSolution.Empty,
                LayerCount = 0,
                Blocked = $"{stance.Label}: koli tabanı ({stance.A:0.#}×{stance.B:0.#} cm) palet tabanına sığmıyor."
            };
        }

        // Layers allowed by height. For example, 180 cm limit minus a 15 cm deck gives 165 usable;
        // floor(165.0005 / 30) = 5 layers of 30 cm cartons.
        int layerCount = (int)Math.Floor((usableHeight + Eps) / stance.HeightCm);
        bool weightLimited = false;
        // A ceiling of zero or below is ignored; a ceiling above the height-based count has no
        // effect.
        if (c.MaxLayers is { } cap && cap > 0 && cap < layerCount)
            layerCount = cap;

        // The weight cap applies only when both the limit and the carton weight are positive. For
        // example, 20 cartons per layer at 12 kg is 240 kg; a 1000 kg limit allows floor(4.17) = 4
        // layers, which beats 5 and marks weight as binding.
        if (maxLoadKg is > 0 && cartonKg is > 0)
        {
            decimal weightPerLayer = layer.Count * cartonKg.Value;
            if (weightPerLayer > 0)
            {
                int byWeight = (int)Math.Floor(maxLoadKg.Value / weightPerLayer);
                if (byWeight < layerCount)
                {
                    weightLimited = true;
                    layerCount = byWeight;
                }
            }
        }

        // Guards the count against going negative before TotalCases is derived from it.
        if (layerCount < 0) layerCount = 0;

        // The percentage uses the real pallet area, as in Compute, so stances are ranked by the
        // same measure that is reported.
        decimal footprint = pallet.LengthCm * pallet.WidthCm;
        decimal pct = footprint > 0M
            ? Round2(layer.Count * stance.A * stance.B / footprint * 100M)
            : 0M;

        return new Candidate
        {
            Stance = stance,
            Layer = layer,
            LayerCount = layerCount,
            WeightIsBinding = weightLimited,
            FootprintPct = pct,
            Blocked = layerCount == 0
                ? $"{stance.Label}: ağırlık sınırı ({maxLoadKg:0.#} kg) tek katmana bile yetmiyor."
                : null
        };
    }

    /// <summary>
    /// Decides whether candidate a beats b. The tie-breakers are applied in order: case count, then
    /// footprint use, then stack height.
    /// </summary>
    private static bool IsBetter(Candidate a, Candidate b)
    {
        // More cartons always wins regardless of the other measures.
        if (a.TotalCases != b.TotalCases) return a.TotalCases > b.TotalCases;
        if (a.FootprintPct != b.FootprintPct) return a.FootprintPct > b.FootprintPct;
        // The product is compared as a decimal. A shorter stack wins at equal case count and
        // footprint.
        return a.LayerCount * a.Stance.HeightCm < b.LayerCount * b.Stance.HeightCm;
    }

    // ════════════════════════════════════════════════════════════════════
    //   Dizilim çözücüsü
    // ════════════════════════════════════════════════════════════════════

    private static LayerSolution SolveLayer(
        decimal length, decimal width, decimal a, decimal b, bool allowRotate, LayerPatternMode mode)
    {
        var candidates = new List<LayerSolution>();
        // Each mode fills a list of competing layouts. Block is included in every mode, so a named
        // pattern never does worse than plain gridding.
        switch (mode)
        {
            case LayerPatternMode.Blok:
                candidates.Add(SolveBlock(length, width, a, b, allowRotate));
                break;
            case LayerPatternMode.KarmaSira:
                candidates.Add(SolveTwoBlock(length, width, a, b, allowRotate));
                candidates.Add(SolveBlock(length, width, a, b, allowRotate));
                break;
            case LayerPatternMode.DortBlok:
            case LayerPatternMode.Firildak:
                candidates.Add(SolvePinwheel(length, width, a, b, allowRotate));
                candidates.Add(SolveBlock(length, width, a, b, allowRotate));
                break;
            // Any mode not listed above, including the mixed mode, runs all four solvers.
            default: // Karışık → dördü de denenir, en iyisi alınır
                candidates.Add(SolveBlock(length, width, a, b, allowRotate));
                candidates.Add(SolveTwoBlock(length, width, a, b, allowRotate));
                candidates.Add(SolveGuillotine(length, width, a, b, allowRotate));
                candidates.Add(SolvePinwheel(length, width, a, b, allowRotate));
                break;
        }

        // A strictly greater count is needed to replace the current best, so on a tie the earlier
        // solver in the list keeps its pattern label.
        var best = LayerSolution.Empty;
        foreach (var cand in candidates)
            if (cand.Count > best.Count) best = cand;
        return best;
    }

    // ── Blok: palet tek bir dikdörtgen gibi ızgaralanır ──

    /// <summary>
    /// Bir dikdörtgene <paramref name="u"/>×<paramref name="v"/> kolilerle sığan ızgara sayısı;
    /// koli dikdörtgene sığmıyorsa 0.
    /// </summary>
    private static int GridCount(decimal w, decimal h, decimal u, decimal v)
    {
        // Returns 0 both for a degenerate carton edge and for a rectangle smaller than one carton
        // on either axis.
        if (u <= Eps || v <= Eps || w < u - Eps || h < v - Eps)
            return 0;
        return Bol(w, u) * Bol(h, v);
    }

    /// <summary>
    /// Bir kenara sığan koli adedi: <c>floor((kenar + 0,0005) / koli)</c>, örn. 5600/90 = 62,222 → 62.
    /// </summary>
    private static int Bol(decimal kenar, decimal koli)
    {
        if (koli <= Eps) return 0;
        // The epsilon lets an exact fit count in full. For example, 120 / 40 becomes
        // floor(120.0005 / 40) = 3 rather than 2 after rounding drift.
        int adet = (int)Math.Floor(((double)kenar + EpsD) / (double)koli);
        return adet < 0 ? 0 : adet;
    }

    /// <summary>
    /// Writes the spots of a cols×rows grid starting at (x0, y0), row by row. The count uses the
    /// same Bol calls as GridCount, so the number of spots matches the number predicted.
    /// </summary>
    private static void EmitGrid(
        List<Spot> into, decimal x0, decimal y0, decimal w, decimal h, decimal u, decimal v, bool rotated)
    {
        // Guards against a zero carton edge, which would otherwise give an unbounded column count.
        if (u <= Eps || v <= Eps) return;
        int cols = Bol(w, u);
        int rows = Bol(h, v);
        for (int r = 0; r < rows; r++)
            for (int q = 0; q < cols; q++)
                into.Add(new Spot(Round4(x0 + q * u), Round4(y0 + r * v), u, v, rotated));
    }

    /// <returns>Sığan sayı + hangi yönelimin (u,v) seçildiği.</returns>
    private static (int Count, decimal U, decimal V, bool Rotated) BestGrid(
        decimal w, decimal h, decimal a, decimal b, bool allowRotate)
    {
        // Compares the grid with and without a 90° turn and keeps the turn only when it is
        // strictly better.
        int noRot = GridCount(w, h, a, b);
        if (!allowRotate) return (noRot, a, b, false);
        int rot = GridCount(w, h, b, a);
        // When the turned grid wins, u and v are swapped and the Rotated flag marks each emitted
        // spot.
        return rot > noRot ? (rot, b, a, true) : (noRot, a, b, false);
    }

    /// <summary>
    /// Fills a rectangle with its single best grid; writes nothing when not even one carton fits.
    /// </summary>
    private static void FillBest(
        List<Spot> into, decimal x0, decimal y0, decimal w, decimal h, decimal a, decimal b, bool allowRotate)
    {
        var (count, u, v, rotated) = BestGrid(w, h, a, b, allowRotate);
        if (count > 0)
            EmitGrid(into, x0, y0, w, h, u, v, rotated);
    }

    /// <summary>
    /// A single grid over the whole widened pallet, starting at the origin.
    /// </summary>
    private static LayerSolution SolveBlock(decimal length, decimal width, decimal a, decimal b, bool allowRotate)
    {
        var spots = new List<Spot>();
        FillBest(spots, 0M, 0M, length, width, a, b, allowRotate);
        return new LayerSolution { Pattern = LayerPatternMode.Blok, Spots = spots };
    }

    // ── Karma sıra: tabaka tek bir çizgiyle iki ızgaraya bölünür ──

    private static LayerSolution SolveTwoBlock(decimal length, decimal width, decimal a, decimal b, bool allowRotate)
    {
        // Only the count and cut position are kept during the search; the spots are built once, at
        // the end, for the winning cut.
        int best = 0;
        decimal bestCut = 0M;
        bool splitAlongX = true;

        // Tabaka boyunca (X) bölme: iki parça (0..t) + (t..L), genişlik boyunca tüm kolon.
        foreach (var t in Raster(length, a, b))
        {
            // Cuts at the very edge are skipped because they would just repeat the one-block
            // layout.
            if (t <= Eps || t >= length - Eps) continue;
            int total = BestGrid(t, width, a, b, allowRotate).Count
                      + BestGrid(length - t, width, a, b, allowRotate).Count;
            if (total > best) { best = total; bestCut = t; splitAlongX = true; }
        }
        // Genişlik boyunca (Y) bölme.
        foreach (var t in Raster(width, a, b))
        {
            if (t <= Eps || t >= width - Eps) continue;
            int total = BestGrid(length, t, a, b, allowRotate).Count
                      + BestGrid(length, width - t, a, b, allowRotate).Count;
            if (total > best) { best = total; bestCut = t; splitAlongX = false; }
        }

        // The list is sized to the known winning count; when no cut yields anything the layer
        // stays empty.
        var spots = new List<Spot>(best);
        if (best > 0)
        {
            if (splitAlongX)
            {
                // For an X cut, the left strip covers x 0..t and the right strip covers t..L; both
                // span the full width.
                FillBest(spots, 0M,    0M, bestCut,          width, a, b, allowRotate);
                FillBest(spots, bestCut, 0M, length - bestCut, width, a, b, allowRotate);
            }
            else
            {
                // For a Y cut, the strips are stacked along the width axis instead.
                FillBest(spots, 0M, 0M,    length, bestCut,         a, b, allowRotate);
                FillBest(spots, 0M, bestCut, length, width - bestCut, a, b, allowRotate);
            }
        }
        return new LayerSolution { Pattern = LayerPatternMode.KarmaSira, Spots = spots };
    }

    // ── Guillotine: tabakayı iki dikdörtgene ayır, özyinele ──

    /// <summary>
    /// Tabaka özyinelemeli olarak X veya Y yönünde iki dikdörtgene bölünür; her dikdörtgen için
    /// ızgara ile bölmeler yarışır ve en çok koli veren karar saklanır. Alt dikdörtgenler
    /// 0,0001 cm hassasiyetli anahtarla bir kez hesaplanır. Aday sayısı
    /// <see cref="GuillotineStateLimit"/> sınırını aşarsa boş sonuç döner.
    /// </summary>
    private static LayerSolution SolveGuillotine(decimal length, decimal width, decimal a, decimal b, bool allowRotate)
    {
        // Assigned only after the recursive search so it can be sized to the best count; Emit
        // writes into it.
        List<Spot> spots;
        var xs = Raster(length, a, b);
        var ys = Raster(width, a, b);
        // The candidate grid is capped up front; above the limit the solver gives up with an empty
        // layer and SolveLayer simply uses the other patterns.
        if ((long)xs.Count * ys.Count > GuillotineStateLimit)
            return LayerSolution.Empty;

        // Her (genişlik, yükseklik) dikdörtgeni için en iyi koli sayısı ve o sayıya ulaşan karar.
        var memo      = new Dictionary<(long, long), int>();
        var how       = new Dictionary<(long, long), Decision>();

        // Returns the best count for a w×h rectangle. It tries a plain grid, then every X cut and
        // every Y cut from the raster, and stores both the count and the winning decision. Before
        // working, the key is set to 0, so a lookup of the same rectangle during its own
        // computation reads 0 instead of recursing again.
        int Best(decimal w, decimal h)
        {
            // Keys are the sizes scaled to whole ten-thousandths, so sizes that differ only by
            // rounding noise share one cache entry.
            var key = (Anahtar(w), Anahtar(h));
            if (memo.TryGetValue(key, out var cached)) return cached;

            // Hesaplanmakta olan dikdörtgen için geçici değer.
            memo[key] = 0;

            // A plain grid is the baseline that any cut must beat by at least one carton.
            var gridCell = BestGrid(w, h, a, b, allowRotate);
            int bestSum  = gridCell.Count;
            var bestRun  = new Decision(DecisionKind.Grid, 0M, gridCell.U, gridCell.V, gridCell.Rotated);

            // The raster values are reused as cut positions for any sub-rectangle, not only for
            // the full layer.
            foreach (var t in xs)
            {
                if (t <= Eps) continue;
                // The raster list is sorted ascending, so once t passes the middle every later t
                // does too. Cutting at t or at w − t gives the same pair of pieces, so the second
                // half adds nothing.
                if (2M * t > w + Eps) break;                       // ayna simetrisi elenir
                // The remainder is rounded to 4 decimals so its key matches the one Emit will look
                // up later.
                int sum = Best(t, h) + Best(Round4(w - t), h);
                if (sum > bestSum)
                {
                    bestSum = sum;
                    bestRun = new Decision(DecisionKind.CutX, t, 0M, 0M, false);
                }
            }
            foreach (var t in ys)
            {
                if (t <= Eps) continue;
                if (2M * t > h + Eps) break;
                int sum = Best(w, t) + Best(w, Round4(h - t));
                if (sum > bestSum)
                {
                    bestSum = sum;
                    bestRun = new Decision(DecisionKind.CutY, t, 0M, 0M, false);
                }
            }

            // This overwrites the placeholder 0 with the real best count; the decision is stored
            // alongside for Emit.
            memo[key] = bestSum;
            how[key]  = bestRun;
            return bestSum;
        }

        // Replays the stored decisions from the full layer down, turning each grid leaf into spots
        // at its absolute offset.
        void Emit(decimal w, decimal h, decimal x0, decimal y0)
        {
            // A rectangle with no stored decision emits nothing. Every rectangle Best finished has
            // one, because Best always stores a decision.
            if (!how.TryGetValue((Anahtar(w), Anahtar(h)), out var d)) return;

            switch (d.Kind)
            {
                case DecisionKind.Grid:
                    EmitGrid(spots, x0, y0, w, h, d.U, d.V, d.Rotated);
                    break;
                case DecisionKind.CutX:
                    Emit(d.At, h, x0, y0);
                    // Uses the same Round4 remainder as Best, so the key lookup succeeds.
                    Emit(Round4(w - d.At), h, x0 + d.At, y0);
                    break;
                case DecisionKind.CutY:
                    Emit(w, d.At, x0, y0);
                    Emit(w, Round4(h - d.At), x0, y0 + d.At);
                    break;
            }
        }

        // The pallet sizes are rounded the same way as the cut positions, so the top-level key
        // matches what Emit asks for.
        int total = Best(Round4(length), Round4(width));
        spots = new List<Spot>(total);
        // Emit must run after Best has filled the decision cache; calling it first would emit
        // nothing.
        Emit(Round4(length), Round4(width), 0M, 0M);

        return new LayerSolution { Pattern = LayerPatternMode.KarmaSira, Spots = spots };
    }

    // ── Dört blok / firildak: ortada bir boşluğu çevreleyen 4 blok ──

    /// <summary>
    /// Firildak deseni: (p, q) pivotu etrafında dönük dört blok ve ortadaki boşluğa bir blok
    /// yerleştirilir; tüm aday pivotlar denenir, en çok koli veren seçilir.
    /// </summary>
    private static LayerSolution SolvePinwheel(decimal length, decimal width, decimal a, decimal b, bool allowRotate)
    {
        // Each list holds raster points plus their complements, so both the pivot and the mirrored
        // position are considered.
        var vertical = SplitCandidates(length, a, b);   // birinci parçanın X uzunluğu
        var horizontal = SplitCandidates(width, a, b);
        int nVertical = vertical.Count, nHorizontal = horizontal.Count;
        var vertNoTurn = new int[nVertical];
        var vertTurn = new int[nVertical];
        var vertSecondNoTurn = new int[nVertical];
        var vertSecondTurn = new int[nVertical];
        var vertGap = new int[nVertical];
        var vertGapTurn = new int[nVertical];
        for (int i = 0; i < nVertical; i++)
        {
            // For each possible first-block length, this precomputes how many cartons fit along it
            // with edge a or edge b, for the first block, the second block and the centre gap. The
            // pivot loop below then only multiplies table entries.
            decimal firstLen = vertical[i], secondLen = length - firstLen, gapLen = Math.Abs(length - 2M * firstLen);
            vertNoTurn[i] = Bol(firstLen, a);       vertTurn[i] = Bol(firstLen, b);
            vertSecondNoTurn[i] = Bol(secondLen, a); vertSecondTurn[i] = Bol(secondLen, b);
            vertGap[i] = Bol(gapLen, a);            vertGapTurn[i] = Bol(gapLen, b);
        }

        var horNoTurn = new int[nHorizontal];
        var horTurn = new int[nHorizontal];
        var horSecondNoTurn = new int[nHorizontal];
        var horSecondTurn = new int[nHorizontal];
        var horGap = new int[nHorizontal];
        var horGapTurn = new int[nHorizontal];
        for (int j = 0; j < nHorizontal; j++)
        {
            decimal firstWid = horizontal[j], secondWid = width - firstWid, gapWid = Math.Abs(width - 2M * firstWid);
            horNoTurn[j] = Bol(firstWid, a);        horTurn[j] = Bol(firstWid, b);
            horSecondNoTurn[j] = Bol(secondWid, a);     horSecondTurn[j] = Bol(secondWid, b);
            horGap[j] = Bol(gapWid, a);             horGapTurn[j] = Bol(gapWid, b);
        }

        // Only the pivot is remembered; the spots are emitted once, after the best pivot is known.
        int best = 0; decimal bestPivotX = 0M, bestPivotY = 0M;

        for (int i = 0; i < nVertical; i++)
        {
            decimal pivotX = vertical[i];
            for (int j = 0; j < nHorizontal; j++)
            {
                decimal pivotY = horizontal[j];
                // Skips pivot pairs where both first-block edges are past half or both are short
                // of half.
                if (!PinwheelValid(length, width, pivotX, pivotY))
                    continue;

                // First-block estimate: a along X and b along Y. With rotation allowed, the
                // swapped pairing is also tried and the larger kept.
                int pivotFirstHalf = allowRotate
                    ? Math.Max(vertNoTurn[i] * horTurn[j],
                               vertTurn[i] * horNoTurn[j])
                    : vertNoTurn[i] * horTurn[j];
                int secondHalfSecondUnion = allowRotate
                    ? Math.Max(vertSecondNoTurn[i] * horSecondTurn[j], vertSecondTurn[i] * horSecondNoTurn[j])
                    : vertSecondNoTurn[i] * horSecondTurn[j];
                int pivotGap = allowRotate
                    ? Math.Max(vertGap[i] * horGapTurn[j], vertGapTurn[i] * horGap[j])
                    : vertGap[i] * horGapTurn[j];

                // The total counts two first-size blocks, two second-size blocks and the centre
                // gap. For example, 6 + 6 + 4 + 4 + 1 = 21.
                int total = 2 * pivotFirstHalf + 2 * secondHalfSecondUnion + pivotGap;
                if (total > best)
                {
                    best = total;
                    bestPivotX = pivotX;
                    bestPivotY = pivotY;
                }
            }
        }

        var spots = new List<Spot>(best);
        if (best > 0)
        {
            // The four blocks go corner to corner in turn: p×q at the origin, (L−p)×(W−q) at (p,
            // 0), p×q at the far corner, and (L−p)×(W−q) at (0, q).
            FillBest(spots, 0M, 0M, bestPivotX, bestPivotY, a, b, allowRotate);
            FillBest(spots, bestPivotX, 0M, length - bestPivotX, width - bestPivotY, a, b, allowRotate);
            FillBest(spots, length - bestPivotX, width - bestPivotY, bestPivotX, bestPivotY, a, b, allowRotate);
            FillBest(spots, 0M, bestPivotY, length - bestPivotX, width - bestPivotY, a, b, allowRotate);
            // The centre hole spans from the smaller to the larger of each pivot and its
            // complement; it is filled only when both of its sides are non-zero.
            var (cx, cy, cw, ch) = PinwheelCenter(length, width, bestPivotX, bestPivotY);
            if (cw > Eps && ch > Eps)
                FillBest(spots, cx, cy, cw, ch, a, b, allowRotate);
        }

        return new LayerSolution { Pattern = LayerPatternMode.Firildak, Spots = spots };
    }

    /// <summary>
    /// Accepts a pivot when, per axis, the first block is not on the same side of half on both
    /// axes. For a 120×100 base, p=70 with q=40 passes, while p=70 with q=60 fails. A pivot at
    /// exactly half on either axis always passes.
    /// </summary>
    private static bool PinwheelValid(decimal length, decimal width, decimal p, decimal q)
    {
        // Both halves past the middle on both axes means the first block is the larger one on both
        // axes.
        bool firstTooLarge = 2M * p > length + Eps && 2M * q > width + Eps;
        bool firstTooSmall = 2M * p < length - Eps && 2M * q < width - Eps;
        return !firstTooSmall && !firstTooLarge;
    }

    /// <summary>
    /// Returns the centre gap as (x, y, width, height). For L=120 and p=70 the gap on X runs from
    /// 50 to 70, so x=50 and width=20.
    /// </summary>
    private static (decimal X, decimal Y, decimal W, decimal H) PinwheelCenter(
        decimal length, decimal width, decimal p, decimal q)
    {
        decimal minP = Math.Min(p, length - p), maxP = Math.Max(p, length - p);
        decimal minQ = Math.Min(q, width - q), maxQ = Math.Max(q, width - q);
        return (minP, minQ, maxP - minP, maxQ - minQ);
    }

    // ── Yardımcılar ──

    /// <summary>
    /// Kenar boyunca a ve b koli ölçülerinin toplamlarıyla ulaşılabilen bölme noktaları
    /// (en çok <see cref="RasterLimit"/> aday).
    /// </summary>
    private static List<decimal> Raster(decimal d, decimal a, decimal b)
    {
        // A sorted set removes duplicate sums and keeps the list ascending, which the guillotine
        // break relies on.
        var set = new SortedSet<decimal>();
        if (a <= Eps && b <= Eps)
            return new List<decimal>(); // iki ölçü de sıfırsa aday yok

        // Every point is i·a + j·b with both counts non-negative and the sum at most d. With
        // d=120, a=40, b=30 this yields 0, 30, 40, 60, 70, 80, 90, 100, 110 and 120.
        int pa = a > Eps ? (int)Math.Floor((d + Eps) / a) : 0;
        for (int i = 0; i <= pa; i++)
        {
            decimal di = i * a;
            int pb = b > Eps ? (int)Math.Floor((d - di + Eps) / b) : 0;
            for (int j = 0; j <= pb; j++)
            {
                decimal v = Round4(di + j * b);
                // Sums are rounded to 4 decimals first, so near-equal values collapse into one
                // entry.
                if (v <= d + Eps) set.Add(v);
                // Once the set reaches RasterLimit + 1 points the enumeration stops and returns
                // what it has, which is the smallest i-prefixes rather than an even spread along
                // the edge.
                if (set.Count > RasterLimit)
                    return set.ToList();
            }
        }
        return set.ToList();
    }

    /// <summary>
    /// Bölme noktası adayları ve her birinin kenara göre tamamlayıcısı (d − x).
    /// </summary>
    private static List<decimal> SplitCandidates(decimal d, decimal a, decimal b)
    {
        // Complements make the list symmetric about the middle of the edge: for an edge of 120, a
        // point at 30 adds 90.
        var raw = Raster(d, a, b);
        var set = new SortedSet<decimal>(raw);
        foreach (decimal x in raw)
        {
            // Rounded so the complement matches raster values that are already rounded.
            decimal complement = Round4(d - x);
            if (complement >= 0M) set.Add(complement);
        }
        return set.ToList();
    }

    // ------------------------------------------------------------------ istif

    /// <summary>
    /// Katman yerleşimini katman sayısı kadar üst üste istifler; kilitli istifte her ikinci
    /// katman 180° döndürülür. Ortalama bundan sonra <see cref="CenterOnPallet"/> ile yapılır.
    /// </summary>
    private static List<CartonPlacement> StackLayers(
        Candidate best, bool interlock, List<string> warnings)
    {
        // Spots are sorted by Y then X, so the Sequence numbers run row by row from the lowest Y
        // in every layer.
        var baseSpots = best.Layer.Spots.OrderBy(s => s.Y).ThenBy(s => s.X).ToList();
        decimal h = best.Stance.HeightCm;
        var placements = new List<CartonPlacement>(baseSpots.Count * best.LayerCount);

        // The mirror is taken about the base layer's own bounding box, so turned layers occupy the
        // same footprint as upright ones.
        var (left, bottom, right, top) = Bounds(baseSpots);
        decimal boxLength = right - left, boxWidth = top - bottom;

        for (int layer = 0; layer < best.LayerCount; layer++)
        {
            // Kilitli istif: çift katmanlar 180° döndürülür → koli köşeleri üst üste gelmez.
            bool rotated180 = interlock && (layer % 2 == 1);
            int seq = 0;
            foreach (var s in baseSpots)
            {
                seq++;
                // A 180° turn maps x to left + right − x − A. For example, with left 0, a 120 cm
                // box and a 40 cm carton at X=0, the carton moves to 80.
                decimal x = rotated180 ? 2M * left + boxLength - s.X - s.A : s.X;
                decimal y = rotated180 ? 2M * bottom + boxWidth - s.Y - s.B : s.Y;
                placements.Add(new CartonPlacement(Round2(x), Round2(y), Round2(layer * h),
                                                   s.A, s.B, h, layer + 1, seq, s.Rotated));
            }
        }

        // The warning is added only when a turned layer actually exists, which needs at least two
        // layers.
        if (interlock && best.LayerCount > 1)
            warnings.Add("Kilitli istif seçildi: yanal dayanım artar, ancak koli köşeleri üst üste " +
                         "gelmediği için basınç dayanımı yaklaşık yarıya düşer. Zayıf kolilerde alt " +
                         "katmanları blok bırakın.");
        return placements;
    }

    /// <summary>
    /// Returns (0,0,0,0) for an empty layer; otherwise returns the extreme edges over all spots,
    /// counting each spot's far side.
    /// </summary>
    private static (decimal Left, decimal Bottom, decimal Right, decimal Top) Bounds(List<Spot> spots)
    {
        if (spots.Count == 0) return (0M, 0M, 0M, 0M);
        decimal l = decimal.MaxValue, bo = decimal.MaxValue, r = decimal.MinValue, t = decimal.MinValue;
        foreach (var s in spots)
        {
            if (s.X < l) l = s.X;
            if (s.Y < bo) bo = s.Y;
            if (s.X + s.A > r) r = s.X + s.A;
            if (s.Y + s.B > t) t = s.Y + s.B;
        }
        return (l, bo, r, t);
    }

    /// <summary>
    /// Yerleşimin sınır kutusunu palet üzerinde ortalayan kaydırmayı ve kutunun ölçülerini döndürür.
    /// </summary>
    private static (decimal CenterX, decimal CenterY, decimal Len, decimal Wid) CenterOnPallet(
        IList<CartonPlacement> placements, PalletSize pallet)
    {
        // An empty stack needs no shift and has no size.
        if (placements.Count == 0) return (0M, 0M, 0M, 0M);

        decimal l = decimal.MaxValue, bo = decimal.MaxValue, r = decimal.MinValue, t = decimal.MinValue;
        foreach (var p in placements)
        {
            if (p.X < l) l = p.X;
            if (p.Y < bo) bo = p.Y;
            if (p.X + p.FootprintACm > r) r = p.X + p.FootprintACm;
            if (p.Y + p.FootprintBCm > t) t = p.Y + p.FootprintBCm;
        }
        decimal boxLength = r - l, boxWidth = t - bo;

        // The shift puts the box centre on the pallet centre. For example, a 116 cm box starting
        // at 0 on a 120 cm pallet gives 2; a 124 cm box gives −2.
        decimal cX = Round2((pallet.LengthCm - boxLength) / 2M - l);
        decimal cY = Round2((pallet.WidthCm  - boxWidth) / 2M - bo);

        return (cX, cY, boxLength, boxWidth);
    }

    // ------------------------------------------------------------------ uyarılar

    private static void AppendWarnings(
        List<string> warnings, Candidate best, LayoutConstraints c,
        bool weightUnknown, decimal overhangLength, decimal overhangWidth, decimal tolerance, decimal? maxLoadKg)
    {
        // Unknown weight and weight-limited are mutually exclusive, because Evaluate never marks
        // weight as binding without a positive carton weight.
        if (weightUnknown)
            warnings.Add("Koli brüt ağırlığı girilmemiş — palet ağırlığı hesaplanmadı ve ağırlık " +
                         "sınırı UYGULANMADI. Katman sayısı yalnız yüksekliğe göre belirlendi.");
        else if (best.WeightIsBinding)
            warnings.Add($"Katman sayısını yükseklik değil AĞIRLIK sınırladı ({maxLoadKg:0.#} kg). " +
                         "Palet boyu dolmuyorsa daha hafif koli ya da daha yüksek taşıma kapasiteli palet gerekir.");

        // The tolerance note is given only when no actual overhang is reported, so the two
        // messages never appear together.
        if (overhangLength > Eps || overhangWidth > Eps)
        {
            warnings.Add(
                $"Yük paletten taşıyor (uzun kenarda {overhangLength:0.#} cm, kısa kenarda {overhangWidth:0.#} cm). " +
                "Taşan yük rafta güvenli oturmaz, streç filmin tutuşu zayıflar ve forklift çatalı koliyi delebilir.");
        }
        else if (tolerance > Eps)
        {
            warnings.Add($"Taşma payı {tolerance:0.#} cm verilmişti ama yerleşim palet sınırları içinde kaldı.");
        }

        // The ceiling note fires whenever the final layer count equals the ceiling, including when
        // the count landed there for another reason.
        if (c.MaxLayers is { } maximum && best.LayerCount == maximum)
            warnings.Add($"Katman sayısı, verdiğiniz katman tavanına ({maximum}) takıldı — yükseklik daha fazlasına elverişli olabilir.");
    }

    /// <summary>Ölçüyü 0,0001 cm hassasiyetle tam sayı anahtarına çevirir.</summary>
    private static long Anahtar(decimal value) => (long)Math.Round(value * 10_000M, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Result values are rounded half away from zero: to 2 decimals for sizes and percentages, 3
    /// for weights, and 4 inside the solvers.
    /// </summary>
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    private static decimal Round3(decimal value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);
    private static decimal Round4(decimal value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    // ================================================================== modeller

    public enum CartonOrientation { Normal = 0, YanYatik = 1, UcUstu = 2 }

    /// <summary>
    /// Grid places cartons in the rectangle directly; CutX and CutY split it at Decision.At along
    /// one axis.
    /// </summary>
    private enum DecisionKind { Grid = 0, CutX = 1, CutY = 2 }

    /// <summary>Koli ölçüsü + (opsiyonel) ağırlık. Ağırlık bilinmiyorsa hesap ağırlıksızdır.</summary>
    public sealed class CartonSize
    {
        public decimal LengthCm { get; init; }
        public decimal WidthCm { get; init; }
        public decimal HeightCm { get; init; }
        public decimal? GrossWeightKg { get; init; }
        /// <summary>
        /// All three edges must be positive for the carton to be used; weight is optional.
        /// </summary>
        public bool IsUsable => LengthCm > Eps && WidthCm > Eps && HeightCm > Eps;
    }

    /// <summary>Palet ölçüsü, tabla yüksekliği, dara ve taşıma sınırı.</summary>
    public sealed class PalletSize
    {
        public decimal LengthCm { get; init; }
        public decimal WidthCm { get; init; }
        public decimal DeckHeightCm { get; init; }
        public decimal TareWeightKg { get; init; }
        public decimal? MaxLoadWeightKg { get; init; }
        /// <summary>
        /// Only the base edges are checked; a zero deck height is allowed.
        /// </summary>
        public bool IsUsable => LengthCm > Eps && WidthCm > Eps;
    }

    /// <summary>Dizilim kısıtları.</summary>
    public sealed class LayoutConstraints
    {
        /// <summary>Palet tablası dahil izin verilen toplam yükseklik.</summary>
        public decimal MaxTotalHeightCm { get; init; } = 180M;
        /// <summary>
        /// Both extra stances are off by default, so only the upright stance is tried unless they
        /// are enabled.
        /// </summary>
        public bool AllowLayOnSide { get; init; }
        public bool AllowStandOnEnd { get; init; }
        /// <summary>
        /// On by default; when off, every solver keeps the base's A edge along X.
        /// </summary>
        public bool AllowRotate90 { get; init; } = true;
        public decimal OverhangToleranceCm { get; init; }
        public decimal? MaxLoadWeightKg { get; init; }
        public int? MaxLayers { get; init; }
        public LayerPatternMode Pattern { get; init; }
        public bool Interlock { get; init; }
    }

    /// <summary>Bir kolinin palet üzerindeki yeri, katmanı ve sırası.</summary>
    public readonly record struct CartonPlacement(
        decimal X, decimal Y, decimal Z,
        decimal FootprintACm, decimal FootprintBCm,
        decimal HeightCm,
        int Layer, int Sequence, bool Rotated);

    /// <summary>Bir duruşun değerlendirme özeti.</summary>
    public sealed class OrientationOption
    {
        public CartonOrientation Orientation { get; init; }
        public string Label { get; init; } = "";
        public int CasesPerLayer { get; init; }
        public int LayerCount { get; init; }
        public int TotalCases { get; init; }
        public decimal CartonHeightCm { get; init; }
        public decimal LoadHeightCm { get; init; }
        public decimal FootprintUtilizationPct { get; init; }
        public LayerPatternMode PatternUsed { get; init; }
        public bool WeightIsBinding { get; init; }
        public string? Blocked { get; init; }
    }

    /// <summary>Dizilim hesabının sonucu.</summary>
    public sealed class LayoutResult
    {
        public bool IsValid { get; init; }
        public string? FailureReason { get; init; }

        public CartonOrientation Orientation { get; init; }
        public LayerPatternMode PatternUsed { get; init; }
        public int CasesPerLayer { get; init; }
        public int LayerCount { get; init; }
        public int TotalCases { get; init; }
        public decimal CartonHeightCm { get; init; }
        public decimal LoadHeightCm { get; init; }
        public decimal TotalHeightCm { get; init; }
        public decimal? TotalGrossWeightKg { get; init; }
        public decimal? LoadWeightKg { get; init; }
        public decimal FootprintUtilizationPct { get; init; }
        public decimal VolumeUtilizationPct { get; init; }
        public decimal OverhangLengthCm { get; init; }
        public decimal OverhangWidthCm { get; init; }
        public decimal OverhangUsedCm => Math.Max(OverhangLengthCm, OverhangWidthCm);
        public bool WeightUnknown { get; init; }
        public bool WeightIsBinding { get; init; }

        /// <summary>
        /// Empty lists rather than null, so failed results can still be iterated.
        /// </summary>
        public IReadOnlyList<CartonPlacement> Placements { get; init; } = Array.Empty<CartonPlacement>();
        public IReadOnlyList<OrientationOption> Alternatives { get; init; } = Array.Empty<OrientationOption>();
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Used for input errors found before any stance is tried, so Alternatives and Warnings
        /// stay empty.
        /// </summary>
        public static LayoutResult Invalid(string reason) => new() { IsValid = false, FailureReason = reason };
    }

    /// <summary>Duruş: koli yönelimi, taban ölçüleri (A×B) ve yükseklik.</summary>
    private sealed record Stance(CartonOrientation Orientation, string Label, decimal A, decimal B, decimal HeightCm);

    /// <summary>Bir duruş için hesaplanan aday dizilim.</summary>
    private sealed class Candidate
    {
        public required Stance Stance { get; init; }
        public required LayerSolution Layer { get; init; }
        /// <summary>
        /// Derived from the spots, so the per-layer count always matches the emitted layout.
        /// </summary>
        public int CasesPerLayer => Layer.Count;
        public int LayerCount { get; init; }
        /// <summary>
        /// Zero when the stance is blocked or has no layers, which is what keeps it out of the
        /// winner choice.
        /// </summary>
        public int TotalCases => CasesPerLayer * LayerCount;
        public bool WeightIsBinding { get; init; }
        public decimal FootprintPct { get; init; }
        public string? Blocked { get; init; }
        /// <summary>
        /// The load height here is rounded the same way as the final result, so alternatives
        /// compare directly with the winner.
        /// </summary>
        public OrientationOption ToOption() => new()
        {
            Orientation = Stance.Orientation,
            Label = Stance.Label,
            CasesPerLayer = CasesPerLayer,
            LayerCount = LayerCount,
            TotalCases = TotalCases,
            CartonHeightCm = Stance.HeightCm,
            LoadHeightCm = Round2(LayerCount * Stance.HeightCm),
            FootprintUtilizationPct = FootprintPct,
            PatternUsed = Layer.Pattern,
            WeightIsBinding = WeightIsBinding,
            Blocked = Blocked
        };
    }

    /// <summary>Katmandaki tek bir kolinin yeri ve taban ölçüsü.</summary>
    private readonly record struct Spot(decimal X, decimal Y, decimal A, decimal B, bool Rotated);

    /// <summary>Tek bir katmanın yerleşimi ve kullanılan desen.</summary>
    private sealed class LayerSolution
    {
        /// <summary>
        /// One instance is shared by every empty result, so anything added to its Spots list would
        /// appear in all of them.
        /// </summary>
        public static readonly LayerSolution Empty = new() { Pattern = LayerPatternMode.Blok, Spots = new List<Spot>() };
        public required LayerPatternMode Pattern { get; init; }
        public required List<Spot> Spots { get; init; }
        public int Count => Spots.Count;
    }

    /// <summary>Guillotine çözümünde bir dikdörtgen için verilen karar.</summary>
    private readonly record struct Decision(DecisionKind Kind, decimal At, decimal U, decimal V, bool Rotated);
}
