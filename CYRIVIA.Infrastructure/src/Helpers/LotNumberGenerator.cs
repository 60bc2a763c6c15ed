namespace CYRIVIA.Infrastructure.Helpers;

/// <summary>
/// Lot / Parti Numarası üretici:
///
/// ÜRETİM PARTİ NUMARASI → "26A0027" (içinde tire YOK)
///   Format: YY(2)+Vardiya(1)+Sıra(4) → 2+1+4 = 7 karakter
///   Bkz: ProductionLotHelper.GenerateBatchNumberAsync()
///
/// Talep / Depo Lot → "BAL26B01E"
///   Format: [Grup][YY][Ay][GG][Vardiya][Sıra]
///   Sıra yalnızca 1'den büyükse eklenir.
///
/// Ay harfleri: Ocak=A, Şubat=B, ..., Eylül=I, Aralık=L
/// </summary>
public static class LotNumberGenerator
{
    private static readonly char[] MonthLetters = ['A','B','C','D','E','F','G','H','I','J','K','L'];

    /// <summary>
    /// Talep / depo lotu için tam format.
    /// Örnek: Generate("BAL", new DateTime(2026,2,1), 'E', 1) → "BAL26B01E"
    /// </summary>
    public static string Generate(string groupShortCode, DateTime date, char shiftLetter, int sequenceNumber = 1)
    {
        // Two-digit year keeps the leading zero, so year 2005 gives "05" and 2026 gives "26".
        var year2 = (date.Year % 100).ToString("D2");
        // Month is 1..12 for any DateTime, so the index 0..11 is always in range; February gives
        // 'B'.
        var month = MonthLetters[date.Month - 1];
        var day2  = date.Day.ToString("D2");
        var lot   = $"{groupShortCode}{year2}{month}{day2}{shiftLetter}";
        // A sequence of 1 or less adds nothing, so Generate(...,1) and Generate(...,0) return the
        // same lot; 2 gives "BAL26B01E2".
        if (sequenceNumber > 1) lot += sequenceNumber.ToString();
        return lot;
    }

    /// <summary>
    /// Üretim sayfası parti numarası.
    /// YY(2) + vardiya(1) + 4 haneli sıra. Tiresiz.
    /// "YYA####" — örn: "26A0001", "26B0012".
    /// </summary>
    public static string GenerateProductionLot(int year, char shiftLetter, int sequence)
    {
        // D4 pads but does not cut, so sequence 12345 gives eight characters, e.g. "26A12345".
        return $"{year % 100:D2}{shiftLetter}{sequence:D4}";
    }

    public static char GetMonthLetter(int month)
    {
        if (month is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(month), "Ay 1-12 arasında olmalıdır.");
        return MonthLetters[month - 1];
    }
}
