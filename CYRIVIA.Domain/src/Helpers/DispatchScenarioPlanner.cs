/*
 * Turns pending order lines and a vehicle list into three alternative loading proposals, each made
 * of per-vehicle lists with totals, fill figures, warnings and a score, and writes nothing
 * anywhere. Build drops lines without cases, groups the rest into stops by StopKey, keeps at most
 * MaxLists vehicles, and hands each strategy's stop order to Senaryo. Senaryo offers each stop to
 * the vehicle lists in turn, and Yerlestir takes from each line as many cases as SiganKoli allows
 * against the list's running Total, which EkleToplam replaces after every piece. Remaining cases
 * live in a per-scenario dictionary, so the three scenarios share no mutable state; Kapat and
 * Puanla then finish the lists and the score.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Seçilmiş beklemedeki sipariş kalemlerini 3 stratejiyle farklı araç/bölge listelerine dağıtır:
///   FULLEST  — En Dolu Araç (hacmi en yüksek duraklar önce)
///   URGENT   — En Acil Teslim (geçmiş/en yakın tarih önce)
///   ZONE     — Tek Bölge Yoğun (bölgeyi dağıtmadan doldur)
/// Durak = müşteri adresi başına kalem seti.
/// Bu sınıf yalnızca öneri üretir — hiçbir DB'ye dokunmaz.
/// </summary>
public static class DispatchScenarioPlanner
{
    /// <summary>
    /// These codes end up in ScenarioResult.Code, and Senaryo compares its code against Zone to
    /// turn on zone-keeping.
    /// </summary>
    public const string Fullest = "FULLEST";
    public const string Urgent = "URGENT";
    public const string Zone = "ZONE";

    /// <summary>
    /// A single pending order line; its per-case weight, volume and pallet figures are multiplied
    /// by case counts for every total and capacity check.
    /// </summary>
    public sealed class LineInput
    {
        public int SalesOrderDetailId { get; init; }
        public int SalesOrderId { get; init; }
        public int CustomerId { get; init; }
        public string StopKey { get; init; } = "";   // müşteri + sevk adresi
        public string StopName { get; init; } = "";
        public string ZoneKey { get; init; } = "";
        public string ZoneName { get; init; } = "";
        public DateTime? RequestedDeliveryDate { get; init; }
        public decimal PlannableQuantity { get; init; }
        public int PlannableCases { get; init; }
        /// <summary>
        /// A value below 1 is treated as 1 when cases are turned into quantity.
        /// </summary>
        public int UnitsPerCase { get; init; } = 1;
        public decimal WeightKgPerCase { get; init; }
        public decimal VolumeM3PerCase { get; init; }
        public decimal PalletsPerCase { get; init; }
        public bool WeightUnknown { get; init; }
        public bool VolumeUnknown { get; init; }
        public bool PalletUnknown { get; init; }
        public bool AddressMissing { get; init; }
    }

    public sealed class VehicleInput
    {
        public int Id { get; init; }
        public string Plate { get; init; } = "";
        public string VehicleType { get; init; } = "";
        public decimal? CapacityM3 { get; init; }
        public int? CapacityPallets { get; init; }
        public decimal? CapacityKg { get; init; }
        /// <summary>
        /// True when at least one capacity is a positive number, with null and zero both counting
        /// as unknown; it drives the vehicle sort and the missing-capacity warning.
        /// </summary>
        public bool AnyCapacityKnown =>
            (CapacityM3 ?? 0) > 0 || (CapacityPallets ?? 0) > 0 || (CapacityKg ?? 0) > 0;
    }

    public sealed class Options
    {
        /// <summary>
        /// Build keeps only the first MaxLists vehicles after sorting, so 0 leaves no list and
        /// every case ends up unplaced.
        /// </summary>
        public int MaxLists { get; init; } = 3;          // en fazla kaç araç/liste kullanılsın
        /// <summary>
        /// When false, a line that does not fit whole is skipped for that list and offered to the
        /// next list instead of being split.
        /// </summary>
        public bool AllowPartialLines { get; init; } = true; // kısmi kalem bölünmesi
        public decimal FillTargetPercent { get; init; } = 98;
    }

    public sealed class PlannedLine
    {
        public int SalesOrderDetailId { get; init; }
        public int SalesOrderId { get; init; }
        public int CustomerId { get; init; }
        public string StopKey { get; init; } = "";
        public int Cases { get; init; }
        public decimal Quantity { get; init; }
        /// <summary>
        /// True for any piece carrying fewer cases than the line's full PlannableCases, including
        /// the later pieces of a split line.
        /// </summary>
        public bool IsPartial { get; init; }
    }

    public sealed class PlannedList
    {
        public VehicleInput Vehicle { get; init; } = default!;
        public List<PlannedLine> Lines { get; } = new();
        /// <summary>
        /// Set only by Kapat after all stops are placed, so it is null while placement runs.
        /// </summary>
        public DispatchCapacityCalculator.FillView Fill { get; set; } = default!;
        /// <summary>
        /// EkleToplam replaces this after each placed piece, and SiganKoli reads it to find the
        /// room still free.
        /// </summary>
        public DispatchCapacityCalculator.Total Total { get; set; } = new();
        public List<string> Warnings { get; } = new();
        /// <summary>
        /// Takes the zone of the first stop that adds lines to the list, in every scenario; only
        /// ZONE uses it to steer later stops.
        /// </summary>
        public string? ZoneKey { get; set; }
        public string? ZoneName { get; set; }
        public DateTime? TargetDeliveryDate { get; set; }
        // kaç farklı müşteri-adres duruğu
        public int StopCount => Lines.Select(l => l.StopKey).Distinct().Count();
        /// <summary>
        /// Number of distinct sales orders among the placed lines.
        /// </summary>
        public int OrderCount => Lines.Select(l => l.SalesOrderId).Distinct().Count();
    }

    public sealed class ScenarioScore
    {
        public decimal AvgFillPercent { get; set; }
        public int VehicleCount { get; set; }
        public int CoveredLines { get; set; }
        public int CoveredCases { get; set; }
        public int StopCount { get; set; }
        /// <summary>
        /// Average number of distinct zones per list, rounded.
        /// </summary>
        public int ZoneSpread { get; set; }
        public int OverdueCovered { get; set; }
        /// <summary>
        /// Days since the earliest requested date among the covered stops that are past due.
        /// </summary>
        public int LatestOverdueDays { get; set; }
    }

    public sealed class ScenarioResult
    {
        public string Code { get; init; } = "";
        public string Title { get; init; } = "";
        public string Rationale { get; init; } = "";
        public List<PlannedList> Lists { get; } = new();
        public ScenarioScore Score { get; } = new();
        public List<string> Warnings { get; } = new();
    }

    /// <summary>
    /// The lines of one stop key in line-id order; its totals are recomputed on every read from the
    /// full PlannableCases, not from what remains.
    /// </summary>
    private sealed class Stop
    {
        public string Key = "";
        public string Name = "";
        public string ZoneKey = "";
        public string ZoneName = "";
        public List<LineInput> Lines = new();
        /// <summary>
        /// For no dated line, DefaultIfEmpty yields DateTime's default value, which the pattern
        /// turns back into null, so undated stops report null.
        /// </summary>
        public DateTime? EnErkenTeslim => Lines.Where(l => l.RequestedDeliveryDate.HasValue)
            .Select(l => l.RequestedDeliveryDate!.Value).DefaultIfEmpty().Min() is { } d && d != default ? d : null;
        public int Cases => Lines.Sum(l => l.PlannableCases);
        public decimal WeightKg => Lines.Sum(l => l.PlannableCases * l.WeightKgPerCase);
        public decimal VolumeM3 => Lines.Sum(l => l.PlannableCases * l.VolumeM3PerCase);
        public decimal Pallets => Lines.Sum(l => l.PlannableCases * l.PalletsPerCase);
        /// <summary>
        /// Each stop comes from a non-empty group, so Min always has a line to read.
        /// </summary>
        public int MinLineId => Lines.Min(l => l.SalesOrderDetailId); // deterministik sıra için
    }

    /// <summary>
    /// Returns an empty list when there are no lines, no vehicles, or no line with positive cases;
    /// otherwise it returns three results, in the order FULLEST, URGENT, ZONE.
    /// </summary>
    public static List<ScenarioResult> Build(
        IReadOnlyList<LineInput> lines, IReadOnlyList<VehicleInput> vehicles, Options? options = null)
    {
        var opt = options ?? new Options();
        var sonuc = new List<ScenarioResult>();
        if (lines.Count == 0 || vehicles.Count == 0) return sonuc;

        // Tek "durak" = müşteri + sevk adresi anahtarı (ayrı adres = ayrı irsaliye)
        var duraklar = lines
            .Where(l => l.PlannableCases > 0)
            .GroupBy(l => l.StopKey)
            .Select(g => new Stop
            {
                Key = g.Key,
                Name = g.First().StopName,
                ZoneKey = g.First().ZoneKey,
                ZoneName = g.First().ZoneName,
                Lines = g.OrderBy(x => x.SalesOrderDetailId).ToList(),
            })
            .ToList();
        // Stop name and zone come from the group's first input line, and lines with zero or
        // negative cases were filtered out before grouping.
        if (duraklar.Count == 0) return sonuc;

        // Vehicles with some known capacity come first, then larger m3, then larger kg, with Id
        // breaking ties, so the same input always yields the same list order.
        var araclar = vehicles
            .OrderByDescending(v => v.AnyCapacityKnown)
            .ThenByDescending(v => v.CapacityM3 ?? 0)
            .ThenByDescending(v => v.CapacityKg ?? 0)
            .ThenBy(v => v.Id)
            .Take(opt.MaxLists)
            .ToList();

        // Every scenario gets its own ordered list of the same Stop objects, which placement only
        // reads.
        sonuc.Add(Senaryo(Fullest, "En Dolu Araç",
            "Aracı en çok dolduran dağıtım; en hacimli duraklar önce yerleştirilir.",
            SiralaFullest(duraklar), araclar, opt));
        sonuc.Add(Senaryo(Urgent, "En Acil Teslim",
            "Teslim tarihi geçmiş ve en yakın duraklar önce yüklenir.",
            SiralaUrgent(duraklar), araclar, opt));
        sonuc.Add(Senaryo(Zone, "Tek Bölge Yoğun",
            "En yüklü bölgeden başlanır; araç mümkün olduğunca tek bölgede kalır.",
            SiralaZone(duraklar), araclar, opt));
        return sonuc;
    }

    // FULLEST: hacim desc → koli desc → durak id asc
    private static List<Stop> SiralaFullest(List<Stop> d) =>
        d.OrderByDescending(s => s.VolumeM3 > 0 ? s.VolumeM3 : s.Cases)
         .ThenByDescending(s => s.Cases)
         .ThenBy(s => s.MinLineId)
         .ToList();

    // URGENT: teslim tarihi asc (tarih yoksa sona) → koli desc → durak id asc
    private static List<Stop> SiralaUrgent(List<Stop> d) =>
        d.OrderBy(s => s.EnErkenTeslim ?? DateTime.MaxValue)
         .ThenByDescending(s => s.Cases)
         .ThenBy(s => s.MinLineId)
         .ToList();

    // ZONE: bölge yükü desc (bölge gruplu toplam) → aynı bölge içinde koli desc
    private static List<Stop> SiralaZone(List<Stop> d)
    {
        // A zone's load is the sum of its stops' cases: zone A with stops of 10 and 5 (15) sorts
        // before zone B with one 12-case stop, and the ordinal key tie-break keeps equal-load
        // zones from interleaving.
        var bolgeYuku = d.GroupBy(s => s.ZoneKey)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Cases));
        return d.OrderByDescending(s => bolgeYuku.TryGetValue(s.ZoneKey, out var y) ? y : 0)
                .ThenBy(s => s.ZoneKey, StringComparer.Ordinal)
                .ThenByDescending(s => s.Cases)
                .ThenBy(s => s.MinLineId)
                .ToList();
    }

    // ── Atama + skor ──────────────────────────────────────────────
    private static ScenarioResult Senaryo(
        string kod, string baslik, string gerekce,
        List<Stop> sirali, List<VehicleInput> araclar, Options opt)
    {
        // Builds one fresh PlannedList per vehicle, so a scenario never sees another scenario's
        // lists.
        var sonuc = new ScenarioResult { Code = kod, Title = baslik, Rationale = gerekce };
        var listeler = araclar.Select(v => new PlannedList { Vehicle = v }).ToList();

        // Kalan koli: stop × satır
        var kalanKoli = sirali.ToDictionary(
            s => s.Key, s => s.Lines.ToDictionary(l => l.SalesOrderDetailId, l => l.PlannableCases));

        // Stops are placed greedily in the given order, and a stop can spread over several lists
        // when one runs out of room.
        foreach (var durak in sirali)
        {
            var stopKalan = kalanKoli[durak.Key];
            // Stops already fully placed are skipped.
            if (stopKalan.Sum(k => k.Value) <= 0) continue;

            foreach (var liste in listeler)
            {
                // Stops offering lists once all of this stop's cases are placed.
                if (stopKalan.Sum(k => k.Value) <= 0) break;
                // ZONE: mümkünse bölgeyi tek tut — aynı bölgeli listeye önce yükle,
                // hiçbir listede bu bölge yoksa ilk boş liste kabul eder.
                if (kod == Zone && liste.ZoneKey is not null && liste.ZoneKey != durak.ZoneKey
                    && listeler.Any(l => l != liste && (l.ZoneKey is null || l.ZoneKey == durak.ZoneKey)))
                    continue;

                // In ZONE, a list tied to another zone is skipped while any other list is free or
                // holds the stop's zone; with lists in zones A and C, a B stop still lands in A,
                // because no other list qualifies.
                Yerlestir(liste, durak, stopKalan, opt);
                // Only a list that actually received lines takes a zone, and later stops never
                // change it.
                if (liste.Lines.Count > 0 && liste.ZoneKey is null)
                {
                    liste.ZoneKey = durak.ZoneKey;
                    liste.ZoneName = durak.ZoneName;
                }
            }
        }

        // Lists that got nothing are dropped, so VehicleCount can be below the number of vehicles
        // used.
        foreach (var liste in listeler.Where(l => l.Lines.Count > 0))
        {
            Kapat(liste, sirali);
            sonuc.Lists.Add(liste);
        }
        // Puanla reads the remaining-cases dictionary to report what was left unplaced.
        Puanla(sonuc, sirali, kalanKoli);
        return sonuc;
    }

    /// <summary>
    /// Walks the stop's lines in id order and writes each new remainder into kalanlar, the same
    /// dictionary Senaryo checks between lists.
    /// </summary>
    private static void Yerlestir(PlannedList liste, Stop durak, Dictionary<int, int> kalanlar, Options opt)
    {
        var arac = liste.Vehicle;
        if (arac is null) return;
        foreach (var satir in durak.Lines)
        {
            var kalan = kalanlar[satir.SalesOrderDetailId];
            if (kalan <= 0) continue;

            // Sığan koli = min(kalan, kg sığan, m3 sığan, palet sığan)
            var sigan = SiganKoli(liste, satir, kalan, arac);
            // With splitting allowed, a line that gets no room ends this stop for the list and
            // leaves the later lines for the next list; without splitting, a smaller later line
            // may still fit whole.
            if (sigan <= 0)
            {
                if (!opt.AllowPartialLines) continue;
                break; // bu durağın sonraki satırları için yer yok
            }
            if (sigan < kalan && !opt.AllowPartialLines)
                continue; // tam sığmıyor, kısmi kapalı → kalem bu listeye alınmaz

            var yuklenecek = Math.Min(sigan, kalan);
            // The quantity is the cases times the units per case, with a units per case below 1
            // counted as 1, and it is capped at the plannable quantity not yet taken by earlier pieces of
            // the line; for example 4 cases of 12 give 48, or less if that quantity is smaller.
            decimal miktar = (decimal)yuklenecek * Math.Max(1, satir.UnitsPerCase);
            // Quantity already taken is inferred from cases placed earlier: for a 120-unit line of
            // 10 cases of 12 with 4 cases left, 120 − 6 × 12 leaves 48.
            decimal kalanMiktar = satir.PlannableQuantity
                - (decimal)(satir.PlannableCases - kalan) * Math.Max(1, satir.UnitsPerCase);
            if (miktar > kalanMiktar) miktar = Math.Max(0m, kalanMiktar); // güvenlik kilidi

            liste.Lines.Add(new PlannedLine
            {
                SalesOrderDetailId = satir.SalesOrderDetailId,
                SalesOrderId = satir.SalesOrderId,
                CustomerId = satir.CustomerId,
                StopKey = durak.Key,
                Cases = yuklenecek,
                Quantity = miktar,
                IsPartial = yuklenecek < satir.PlannableCases,
            });
            kalanlar[satir.SalesOrderDetailId] = kalan - yuklenecek;
            // Totals must grow before the next line is sized, because SiganKoli reads them.
            EkleToplam(liste, satir, yuklenecek);
        }
    }

    /// <summary>
    /// Starts from the requested cases and lowers them for each capacity that the vehicle has and
    /// the line uses per case; a missing figure on either side sets no limit, so a vehicle without
    /// capacity takes everything. Example: 1000 kg capacity, 640 loaded, 25 kg per case gives
    /// floor(360/25) = 14.
    /// </summary>
    private static int SiganKoli(PlannedList liste, LineInput satir, int istenen, VehicleInput arac)
    {
        var izin = istenen;
        if (arac.CapacityKg is > 0 && satir.WeightKgPerCase > 0)
        {
            var kalanKg = arac.CapacityKg.Value - liste.Total.WeightKg;
            izin = Math.Min(izin, kalanKg <= 0 ? 0 : (int)Math.Floor(kalanKg / satir.WeightKgPerCase));
        }
        if (arac.CapacityM3 is > 0 && satir.VolumeM3PerCase > 0)
        {
            var kalanM3 = arac.CapacityM3.Value - liste.Total.VolumeM3;
            izin = Math.Min(izin, kalanM3 <= 0 ? 0 : (int)Math.Floor(kalanM3 / satir.VolumeM3PerCase));
        }
        if (arac.CapacityPallets is > 0 && satir.PalletsPerCase > 0)
        {
            var kalanPlt = arac.CapacityPallets.Value - liste.Total.Pallets;
            izin = Math.Min(izin, kalanPlt <= 0 ? 0 : (int)Math.Floor(kalanPlt / satir.PalletsPerCase));
        }
        return Math.Max(0, izin);
    }

    /// <summary>
    /// Builds a new Total from the old one plus this piece, and each piece counts as one line, so a
    /// line split over two lists counts once in each.
    /// </summary>
    private static void EkleToplam(PlannedList liste, LineInput satir, int koli)
    {
        var t = liste.Total;
        liste.Total = new DispatchCapacityCalculator.Total
        {
            Cases = t.Cases + koli,
            WeightKg = t.WeightKg + koli * satir.WeightKgPerCase,
            VolumeM3 = t.VolumeM3 + koli * satir.VolumeM3PerCase,
            Pallets = t.Pallets + koli * satir.PalletsPerCase,
            LineCount = t.LineCount + 1,
            UnknownWeightLines = t.UnknownWeightLines + (satir.WeightUnknown ? 1 : 0),
            UnknownVolumeLines = t.UnknownVolumeLines + (satir.VolumeUnknown ? 1 : 0),
            UnknownPalletLines = t.UnknownPalletLines + (satir.PalletUnknown ? 1 : 0),
        };
    }

    /// <summary>
    /// Computes fill against the vehicle's capacities, sets the target date to the earliest
    /// requested date of the stops the list touches, and adds warnings.
    /// </summary>
    private static void Kapat(PlannedList liste, List<Stop> duraklar)
    {
        var arac = liste.Vehicle;
        liste.Fill = DispatchCapacityCalculator.BuildFill(liste.Total,
            new DispatchCapacityCalculator.VehicleCapacity { M3 = arac.CapacityM3, Pallets = arac.CapacityPallets, Kg = arac.CapacityKg });
        // Min over DateTime? values returns null when none of the touched stops has a date.
        liste.TargetDeliveryDate = duraklar
            .Where(d => liste.Lines.Any(l => l.StopKey == d.Key))
            .Select(d => d.EnErkenTeslim)
            .Where(d => d.HasValue)
            .Min();
        if (!arac.AnyCapacityKnown)
            liste.Warnings.Add($"{arac.Plate}: araç kapasitesi tanımlı değil — doluluk hesaplanamıyor.");
        if (liste.Total.HasUnknownWeight)
            liste.Warnings.Add($"{liste.Total.UnknownWeightLines} kalemde ağırlık tanımsız — toplam alt sınırdır.");
        if (liste.Total.HasUnknownPallet)
            liste.Warnings.Add($"{liste.Total.UnknownPalletLines} kalemde palet verisi tanımsız.");
        // Counts all input lines of every touched stop, including lines placed in other lists or
        // left unplaced.
        var adressiz = duraklar
            .Where(d => liste.Lines.Any(l => l.StopKey == d.Key))
            .SelectMany(d => d.Lines)
            .Count(l => l.AddressMissing);
        if (adressiz > 0)
            liste.Warnings.Add($"{adressiz} kalemde sevk adresi eksik — bu müşterilere irsaliye kesilemez.");
    }

    /// <summary>
    /// Fills the score from the closed lists only.
    /// </summary>
    private static void Puanla(ScenarioResult s, List<Stop> duraklar,
        Dictionary<string, Dictionary<int, int>> kalanKoli)
    {
        var sk = s.Score;
        sk.VehicleCount = s.Lists.Count;
        sk.CoveredLines = s.Lists.Sum(l => l.Lines.Count);
        sk.CoveredCases = s.Lists.Sum(l => l.Total.Cases);
        sk.StopCount = s.Lists.Sum(l => l.StopCount);
        // Math.Round rounds halves to even, so lists with 1 and 2 zones (1.5) give 2, and lists
        // with 2 and 3 zones (2.5) also give 2.
        sk.ZoneSpread = s.Lists.Count == 0 ? 0
            : (int)Math.Round(s.Lists.Average(l => l.Lines.Select(x => duraklar.First(d => d.Key == x.StopKey).ZoneKey).Distinct().Count()));
        // Lists whose fill has no dominant percent are left out of the average instead of counting
        // as zero.
        var doluluklar = s.Lists.Where(l => l.Fill is { DominantPercent: not null })
            .Select(l => l.Fill.DominantPercent!.Value).ToList();
        sk.AvgFillPercent = doluluklar.Count > 0 ? Math.Round(doluluklar.Average(), 1) : 0;

        // Overdue status is judged against the local date at call time, so the same input can
        // score differently on different days.
        var bugun = DateTime.Today;
        var kapsananDuraklar = s.Lists.SelectMany(l => l.Lines.Select(x => x.StopKey)).Distinct().ToHashSet();
        var gecikenler = duraklar.Where(d => kapsananDuraklar.Contains(d.Key)
            && d.EnErkenTeslim is { Date: { } tarih } && tarih.Date < bugun).ToList();
        sk.OverdueCovered = gecikenler.Count;
        // A stop whose earliest date was three days before today gives 3.
        sk.LatestOverdueDays = gecikenler.Count == 0 ? 0
            : (int)gecikenler.Max(d => (bugun - d.EnErkenTeslim!.Value.Date).TotalDays);

        // Cases left on all lines after every list was tried.
        var plansiz = kalanKoli.Values.Sum(x => x.Values.Sum());
        if (plansiz > 0)
            s.Warnings.Add($"{plansiz:N0} koli araçlara sığmadı — havuzda kalır.");
    }
}
