/*
 * Converts between a total unit count and a breakdown into pallets, cases and loose units. It adds
 * weight totals on top and formats or parses the breakdown as short text with P, K and A suffixes
 * (Palet, Koli, Adet). Calculate is the core step: units divide into cases by packQuantity, and
 * cases divide into pallets by casesPerPallet. CalculateDetailed builds on Calculate, and
 * ParseToQuantity goes the other way through ParsePalletFormat and CalculateTotal. When either
 * size is zero or negative, the whole quantity is treated as loose units.
 */
using System;

namespace CYRIVIA.Desktop.Helpers;

public static class PalletCalculator
{
    /// <summary>
    /// Integer division and remainder: 1000 units with a pack of 12 and 40 cases per pallet give 83
    /// cases with 4 units left over, which is 2 full pallets and 3 loose cases. Negative totals
    /// truncate toward zero, so -25 gives -2 cases and -1 unit.
    /// </summary>
    public static PalletInfo Calculate(int totalQuantity, int packQuantity, int casesPerPallet)
    {
        // Bazı iş akışlarında adet/koli/palet yapısı tanımlı
        // değil; bu durumda paletleme hesabı 0/0/0 çıkarmasın diye "tüm miktar serbest ürün"
        // olarak gösterilir.
        if (packQuantity <= 0 || casesPerPallet <= 0)
        {
            // All other fields stay 0, including UnitsPerCase and CasesPerPallet, so the derived
            // percentages read 0.
            return new PalletInfo
            {
                TotalQuantity = totalQuantity,
                LooseUnits = totalQuantity
            };
        }

        var totalCases = totalQuantity / packQuantity;
        var looseUnits = totalQuantity % packQuantity;

        var fullPallets = totalCases / casesPerPallet;
        var looseCases = totalCases % casesPerPallet;

        return new PalletInfo
        {
            TotalQuantity = totalQuantity,
            FullPallets = fullPallets,
            LooseCases = looseCases,
            LooseUnits = looseUnits,
            TotalCases = totalCases,
            UnitsPerCase = packQuantity,
            CasesPerPallet = casesPerPallet
        };
    }

    /// <summary>
    /// Case tare is counted only for full cases. One extra pallet is counted when any case or unit
    /// remains beyond the full pallets. With the Calculate example and a unit weight of 0.5: net
    /// 500, case tare 83 × 0.3 = 24.9, 3 pallets × 25 = 75, so gross is 599.9.
    /// </summary>
    public static PalletDetailInfo CalculateDetailed(int totalQuantity, int packQuantity, int casesPerPallet,
        decimal unitWeight, decimal caseWeight = 0.3m, decimal palletWeight = 25m)
    {
        var basicInfo = Calculate(totalQuantity, packQuantity, casesPerPallet);

        var netWeight = totalQuantity * unitWeight;
        var totalCaseTare = basicInfo.TotalCases * caseWeight;
        // On the fallback path, FullPallets is 0 and LooseUnits equals the total. Any positive
        // total therefore counts as one pallet with no case tare.
        var usedPallets = basicInfo.FullPallets + (basicInfo.LooseCases > 0 || basicInfo.LooseUnits > 0 ? 1 : 0);
        var totalPalletTare = usedPallets * palletWeight;
        var grossWeight = netWeight + totalCaseTare + totalPalletTare;

        return new PalletDetailInfo
        {
            TotalQuantity = totalQuantity,
            FullPallets = basicInfo.FullPallets,
            LooseCases = basicInfo.LooseCases,
            LooseUnits = basicInfo.LooseUnits,
            TotalCases = basicInfo.TotalCases,
            UnitsPerCase = packQuantity,
            CasesPerPallet = casesPerPallet,
            UsedPallets = usedPallets,
            NetWeight = netWeight,
            GrossWeight = grossWeight,
            TotalCaseTare = totalCaseTare,
            TotalPalletTare = totalPalletTare,
            UnitWeight = unitWeight,
            CaseWeight = caseWeight,
            PalletWeight = palletWeight
        };
    }

    /// <summary>
    /// Inverse of Calculate: 2 pallets, 3 cases and 4 units with a pack of 12 and 40 cases per
    /// pallet give 960 + 36 + 4 = 1000. Without a structure, the pallet and case counts are dropped
    /// and only the units are returned.
    /// </summary>
    public static int CalculateTotal(int pallets, int cases, int units, int packQuantity, int casesPerPallet)
    {
        if (packQuantity <= 0 || casesPerPallet <= 0)
        {
            return units;
        }

        var palletQty = pallets * casesPerPallet * packQuantity;
        var caseQty = cases * packQuantity;
        return palletQty + caseQty + units;
    }

    public static int CalculateUnitsForPallets(int palletCount, int packQuantity, int casesPerPallet)
    {
        if (packQuantity <= 0 || casesPerPallet <= 0)
        {
            return 0;
        }

        return palletCount * casesPerPallet * packQuantity;
    }

    /// <summary>
    /// Rounds down, so 10 kg at 0.3 kg per unit gives 33.33, returned as 33. A quotient outside the
    /// int range makes the decimal-to-int cast throw OverflowException.
    /// </summary>
    public static int CalculateUnitsForWeight(decimal targetWeightKg, decimal unitWeightKg)
    {
        if (unitWeightKg <= 0)
        {
            return 0;
        }

        return (int)Math.Floor(targetWeightKg / unitWeightKg);
    }

    /// <summary>
    /// Percentage of the last pallet that is filled: 3 of 40 gives 7.5. Nothing caps the result at
    /// 100.
    /// </summary>
    public static decimal CalculatePalletUtilization(int looseCases, int casesPerPallet)
    {
        if (casesPerPallet <= 0)
        {
            return 0;
        }

        return (decimal)looseCases / casesPerPallet * 100;
    }

    /// <summary>
    /// Starts from the coarsest non-zero level and keeps zero parts after it, e.g. "2P 0K 4A".
    /// Without full pallets it shows TotalCases rather than LooseCases.
    /// </summary>
    public static string FormatPalletInfo(PalletInfo info)
    {
        if (info.FullPallets > 0)
        {
            return $"{info.FullPallets}P {info.LooseCases}K {info.LooseUnits}A";
        }
        else if (info.TotalCases > 0)
        {
            return $"{info.TotalCases}K {info.LooseUnits}A";
        }

        return $"{info.LooseUnits}A";
    }

    /// <summary>
    /// Omits zero parts and joins the rest with "+", e.g. "2P+3K+4A". All zeros give "0A".
    /// ParsePalletFormat accepts this output back, because it treats "+" as a separator.
    /// </summary>
    public static string FormatCompact(PalletInfo info)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (info.FullPallets > 0) parts.Add($"{info.FullPallets}P");
        if (info.LooseCases > 0) parts.Add($"{info.LooseCases}K");
        if (info.LooseUnits > 0) parts.Add($"{info.LooseUnits}A");

        return parts.Count > 0 ? string.Join("+", parts) : "0A";
    }

    public static string FormatDetailed(PalletInfo info)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (info.FullPallets > 0) parts.Add($"{info.FullPallets} Palet");
        if (info.LooseCases > 0) parts.Add($"{info.LooseCases} Koli");
        if (info.LooseUnits > 0) parts.Add($"{info.LooseUnits} Adet");

        var result = parts.Count > 0 ? string.Join(", ", parts) : "0 Adet";
        return $"{result} ({info.TotalQuantity:N0} adet toplam)";
    }

    /// <summary>
    /// Input is upper-cased, so "2p" counts. A token is used only when it ends in P, K or A and the
    /// rest parses as an integer; other tokens are ignored. A repeated suffix keeps the last value,
    /// so "1P 2P" gives 2 pallets.
    /// </summary>
    public static (int Pallets, int Cases, int Units) ParsePalletFormat(string input)
    {
        int pallets = 0, cases = 0, units = 0;

        if (string.IsNullOrWhiteSpace(input))
            return (0, 0, 0);

        input = input.ToUpper().Replace("+", " ");
        var parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.EndsWith("P") && int.TryParse(trimmed[..^1], out int p))
                pallets = p;
            else if (trimmed.EndsWith("K") && int.TryParse(trimmed[..^1], out int c))
                cases = c;
            else if (trimmed.EndsWith("A") && int.TryParse(trimmed[..^1], out int u))
                units = u;
        }

        return (pallets, cases, units);
    }

    public static int ParseToQuantity(string input, int packQuantity, int casesPerPallet)
    {
        var (pallets, cases, units) = ParsePalletFormat(input);
        return CalculateTotal(pallets, cases, units, packQuantity, casesPerPallet);
    }
}

public class PalletInfo
{
    public int TotalQuantity { get; set; }
    public int FullPallets { get; set; }
    public int LooseCases { get; set; }
    public int LooseUnits { get; set; }
    public int TotalCases { get; set; }
    public int UnitsPerCase { get; set; }
    public int CasesPerPallet { get; set; }

    /// <summary>
    /// Total cases expressed as pallets, fractions included: 83 cases at 40 per pallet gives 2.075.
    /// </summary>
    public decimal TotalPalletCapacity => CasesPerPallet > 0 ? (decimal)TotalCases / CasesPerPallet : 0;

    /// <summary>
    /// Same percentage as CalculatePalletUtilization, but 0 when there are no loose cases.
    /// </summary>
    public decimal LastPalletUtilization =>
        CasesPerPallet > 0 && LooseCases > 0
            ? (decimal)LooseCases / CasesPerPallet * 100
            : 0;

    public string FormattedDisplay => PalletCalculator.FormatPalletInfo(this);
    public string CompactDisplay => PalletCalculator.FormatCompact(this);
}

public class PalletDetailInfo : PalletInfo
{
    public int UsedPallets { get; set; }
    public decimal NetWeight { get; set; }
    public decimal GrossWeight { get; set; }
    public decimal TotalCaseTare { get; set; }
    public decimal TotalPalletTare { get; set; }
    public decimal UnitWeight { get; set; }
    public decimal CaseWeight { get; set; }
    public decimal PalletWeight { get; set; }
    public decimal TotalTare => TotalCaseTare + TotalPalletTare;
    public string WeightDisplay => $"Net: {NetWeight:N2} kg, Brüt: {GrossWeight:N2} kg";
}
