/*
 * Works out how much room dispatch lines take and how full a vehicle gets. ComputeLine turns one
 * line's quantity and packaging data into cases, weight, volume and pallets, and flags each
 * measure it cannot work out. Aggregate sums those results and counts the flagged lines, and
 * BuildFill compares the sum with a vehicle's capacity. The calls run in that order, each taking
 * the previous result, and since no state is kept the same input always gives the same output. A
 * flagged line adds nothing to that measure, so read each total together with its Unknown count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Sevk kalemlerinin koli, ağırlık, hacim ve palet yükünü hesaplar; araç kapasitesine göre
/// doluluk oranını verir. Veri eksik olan kalemler toplamda "bilinmeyen" olarak sayılır.
/// Bu sınıf hiçbir DB'ye dokunmaz.
/// </summary>
public static class DispatchCapacityCalculator
{
    /// <summary>
    /// Raw data for one line; each nullable measure counts as missing when it is null or not above
    /// zero.
    /// </summary>
    public sealed class LineInput
    {
        public decimal Quantity { get; init; }
        /// <summary>Kalemdeki koli-içi miktar; yoksa ürünün koli-içi miktarı kullanılır.</summary>
        public int? UnitsPerCase { get; init; }
        public int? ProductPackQuantity { get; init; }
        public decimal? GrossWeightPerCaseKg { get; init; }
        public decimal? CaseLengthCm { get; init; }
        public decimal? CaseWidthCm { get; init; }
        public decimal? CaseHeightCm { get; init; }
        /// <summary>Üründe tanımlı palet başına koli; yoksa ambalaj tanımındaki değer kullanılır.</summary>
        public int? CasesPerPallet { get; init; }
        public int? PackagingCasesPerPallet { get; init; }
        /// <summary>
        /// When true, ComputeLine still counts cases but marks weight, volume and pallets as
        /// unknown, whatever the other fields hold.
        /// </summary>
        public bool ProductMissing { get; init; }
    }

    /// <summary>
    /// WeightKg, VolumeM3 and Pallets are 0 on a line whose matching Unknown flag is set.
    /// </summary>
    public sealed class LineResult
    {
        public int Cases { get; init; }
        public decimal WeightKg { get; init; }
        public decimal VolumeM3 { get; init; }
        public decimal Pallets { get; init; }
        public bool WeightUnknown { get; init; }
        public bool VolumeUnknown { get; init; }
        public bool PalletUnknown { get; init; }
    }

    /// <summary>
    /// Totals over a set of lines; each HasUnknown property is true when at least one line lacked
    /// that measure.
    /// </summary>
    public sealed class Total
    {
        public int Cases { get; init; }
        public decimal WeightKg { get; init; }
        public decimal VolumeM3 { get; init; }
        public decimal Pallets { get; init; }
        public int LineCount { get; init; }
        public int UnknownWeightLines { get; init; }
        public int UnknownVolumeLines { get; init; }
        public int UnknownPalletLines { get; init; }
        public bool HasUnknownWeight => UnknownWeightLines > 0;
        public bool HasUnknownVolume => UnknownVolumeLines > 0;
        public bool HasUnknownPallet => UnknownPalletLines > 0;
    }

    /// <summary>
    /// Capacity of one vehicle; a null or zero measure is left out of the fill view.
    /// </summary>
    public sealed class VehicleCapacity
    {
        public decimal? M3 { get; init; }
        public int? Pallets { get; init; }
        public decimal? Kg { get; init; }
    }

    /// <summary>Kapasitesi bilinen her ölçü için doluluk yüzdesi; en yükseği baskın olandır.</summary>
    public sealed class FillView
    {
        /// <summary>
        /// Percentages are rounded to one decimal, and a measure with no known capacity stays null.
        /// </summary>
        public decimal? M3Percent { get; init; }
        public decimal? PalletPercent { get; init; }
        public decimal? KgPercent { get; init; }
        public decimal? DominantPercent { get; init; }
        /// <summary>
        /// This is a lifted comparison, so a null DominantPercent gives false and a vehicle with no
        /// known capacity never reads as over capacity; exactly 100 is not over.
        /// </summary>
        public bool IsOverCapacity => DominantPercent > 100m;
    }

    public static LineResult ComputeLine(LineInput input)
    {
        // Units per case come from the line, then from the product, then default to 1, and zero or
        // negative values count as missing. With the fallback of 1 every unit is a case, so a
        // Quantity of 2.5 gives 3 cases, and a Quantity of 0 or less gives 0 cases.
        var birim = input.UnitsPerCase is > 0 ? input.UnitsPerCase.Value
            : input.ProductPackQuantity is > 0 ? input.ProductPackQuantity.Value : 1;
        // A started case takes a whole case's room: 25 units at 12 per case are 3 cases.
        var koli = input.Quantity > 0 ? (int)Math.Ceiling(input.Quantity / birim) : 0;
        // A line without product data still reports its case count, with all three measures
        // flagged and left at zero.
        if (input.ProductMissing)
            return new LineResult { Cases = koli, WeightUnknown = true, VolumeUnknown = true, PalletUnknown = true };

        // Gross weight per case counts only when it is above zero.
        var agirlik = input.GrossWeightPerCaseKg is > 0 ? input.GrossWeightPerCaseKg.Value : (decimal?)null;
        // Volume needs all three case dimensions above zero. Cubic centimetres divided by
        // 1,000,000 give cubic metres, so a 40 × 30 × 25 cm case is 30,000 cm³, or 0.03 m³.
        decimal? hacim = input.CaseLengthCm is > 0 && input.CaseWidthCm is > 0 && input.CaseHeightCm is > 0
            ? input.CaseLengthCm.Value * input.CaseWidthCm.Value * input.CaseHeightCm.Value / 1_000_000m
            : null;
        // Cases per pallet come from the product first and then from the packaging definition.
        var paletKoli = input.CasesPerPallet is > 0 ? input.CasesPerPallet
            : input.PackagingCasesPerPallet is > 0 ? input.PackagingCasesPerPallet : null;

        // Per-case values are multiplied by the whole case count. For 3 cases at 8.4 kg and 0.03
        // m³ each, that gives 25.2 kg and 0.09 m³; at 60 cases per pallet it gives 3/60 = 0.05
        // pallets, kept as a fraction rather than rounded up.
        return new LineResult
        {
            Cases = koli,
            WeightKg = koli * (agirlik ?? 0m),
            VolumeM3 = koli * (hacim ?? 0m),
            Pallets = paletKoli is { } p ? (decimal)koli / p : 0m,
            WeightUnknown = agirlik is null,
            VolumeUnknown = hacim is null,
            PalletUnknown = paletKoli is null,
        };
    }

    /// <summary>
    /// Sums the per-line measures and counts the lines flagged unknown; an empty input gives all
    /// zeros and no unknowns.
    /// </summary>
    public static Total Aggregate(IEnumerable<LineResult> lines)
    {
        // ToList enumerates the input once, so a lazy sequence is not re-run by the eight passes
        // below.
        var liste = lines.ToList();
        return new Total
        {
            Cases = liste.Sum(l => l.Cases),
            WeightKg = liste.Sum(l => l.WeightKg),
            VolumeM3 = liste.Sum(l => l.VolumeM3),
            Pallets = liste.Sum(l => l.Pallets),
            LineCount = liste.Count,
            UnknownWeightLines = liste.Count(l => l.WeightUnknown),
            UnknownVolumeLines = liste.Count(l => l.VolumeUnknown),
            UnknownPalletLines = liste.Count(l => l.PalletUnknown),
        };
    }

    public static FillView BuildFill(Total total, VehicleCapacity capacity)
    {
        // A null or non-positive capacity gives null. Math.Round with no mode rounds halves to
        // even, so 12.25 becomes 12.2.
        static decimal? Oran(decimal yuk, decimal? kapasite)
            => kapasite is > 0 ? Math.Round(yuk / kapasite.Value * 100m, 1) : null;

        var m3 = Oran(total.VolumeM3, capacity.M3);
        // Example: 10.2 m³ of a 12 m³ capacity is 85.0, 14.5 pallets of 14 is 103.6, and with no
        // kg capacity that measure is null, so DominantPercent is 103.6 and the vehicle is over
        // capacity.
        var palet = Oran(total.Pallets, capacity.Pallets);
        var kg = Oran(total.WeightKg, capacity.Kg);
        // Only measures with a known capacity compete, and when none is known DominantPercent is
        // null.
        var bilinen = new[] { m3, palet, kg }.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        return new FillView
        {
            M3Percent = m3,
            PalletPercent = palet,
            KgPercent = kg,
            DominantPercent = bilinen.Count > 0 ? bilinen.Max() : null,
        };
    }
}
