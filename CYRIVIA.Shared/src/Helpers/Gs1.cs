using System;
using System.Collections.Generic;

namespace CYRIVIA.Shared.Helpers;

/// <summary>
/// Kanonik GS1 yardımcıları — check digit, uzunluk, önek ve sıra hesapları
/// tek yerden okunur.
/// </summary>
public static partial class Gs1
{
    // ── Sabitler ─────────────────────────────────────────────────────────

    public const int Ean8BodyLength   = 7;
    /// <summary>
    /// These constants count body digits without the check digit, so the full lengths are one more:
    /// 8, 13, 14 and 18.
    /// </summary>
    public const int Ean13BodyLength  = 12;
    /// <summary>
    /// Several methods below also use this value as the full length of an EAN-13 code (13 digits
    /// including its check digit). Changing it changes those checks too.
    /// </summary>
    public const int Gtin14BodyLength = 13;
    public const int Sscc18BodyLength = 17;

    // ── Rakam denetimi ───────────────────────────────────────────────────

    /// <summary>TRUE ⇒ en az bir karakter ne standart rakam ne de izinli ayırıcı
    /// (tab, boşluk, tire, nokta, nbsp, zero-width space) — bu durumda parse
    /// tamamen reddedilmeli.</summary>
    public static bool RakamDisiIceriyorMu(string? ham)
    {
        // Null, empty or whitespace-only input reports false here, so the caller has to check for
        // emptiness separately.
        if (string.IsNullOrWhiteSpace(ham)) return false;
        // Only ASCII 0-9 count as digits. Any other Unicode digit is treated as a foreign
        // character.
        foreach (var ch in ham)
            if (ch is not ('0' or '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9')
                && ch is not ('\t' or ' ' or '-' or '.' or '\u00A0' or '\u200B'))
                return true;
        return false;
    }

    /// <summary>Barkodu yalnız standart rakamlarına indirir (ayırıcılar ve diğer
    /// karakterler atılır). Null/boş girişte <c>""</c> döner.</summary>
    public static string Normalize(string? ham)
        => string.IsNullOrEmpty(ham) ? string.Empty : new string(ham.Where(char.IsAsciiDigit).ToArray());

    // ── Check digit (GS1 mod-10) ─────────────────────────────────────────

    /// <summary>Sağdan sola; sağdaki haneler ×3/×1 alternatif. Hesap
    /// brütü toplamın 10 tabanına yuvarlanmış farkı mod 10 alınarak. Gövde
    /// yalnız rakamdan oluşmalı; aksi <see cref="ArgumentException"/>.</summary>
    public static int CheckDigitMod10(ReadOnlySpan<char> govde)
    {
        // An empty body has no check digit, so it is rejected instead of returning 0.
        if (govde.Length == 0)
            throw new ArgumentException("Gövde boş olamaz.", nameof(govde));
        int topla = 0;
        for (int i = govde.Length - 1; i >= 0; i--)
        {
            char ch = govde[i];
            if (ch is < '0' or > '9')
                throw new ArgumentException($"Gövde yalnız rakam içerebilir: '{govde.ToString()}'", nameof(govde));
            int r = ch - '0';
            // konum counts from the right, so the rightmost body digit always gets weight 3
            // whatever the length. Example: "123" gives 3×3 + 2 + 1×3 = 14.
            int konum = govde.Length - 1 - i;
            topla += (konum % 2 == 0) ? r * 3 : r;
        }
        // A sum of 14 gives 6. The outer mod turns 10 into 0 when the sum is already a multiple of
        // 10.
        return (10 - (topla % 10)) % 10;
    }

    /// <summary>TRUE ⇒ <paramref name="barkod"/> 8/13/14/18 hane, yalnız rakam
    /// ve son hane doğru check digit. Aksi halde <see langword="false"/>.</summary>
    public static bool Validate(string? barkod)
    {
        if (string.IsNullOrEmpty(barkod)) return false;
        int n = barkod.Length;
        if (n != Ean8BodyLength + 1 && n != Ean13BodyLength + 1
            && n != Gtin14BodyLength + 1 && n != Sscc18BodyLength + 1)
            return false;
        // Digits are checked here so that bad input returns false instead of reaching the throwing
        // check-digit routine.
        foreach (var ch in barkod)
            if (ch is < '0' or > '9') return false;
        int beklenen = CheckDigitMod10(barkod.AsSpan(0, barkod.Length - 1));
        return beklenen == (barkod[^1] - '0');
    }

    /// <summary>Gövdenin sonuna check digit ekler.</summary>
    public static string CheckDigitEkle(string govde)
    {
        // An empty or non-digit body throws from CheckDigitMod10, and nothing is appended.
        int cd = CheckDigitMod10(govde.AsSpan());
        return govde + (char)('0' + cd);
    }

    // ── Uzunluk sırası ──────────────────────────────────────────────────

    /// <summary>Beklenen toplam uzunluk (check digit DAHİL). EAN-8=8,
    /// EAN-13=13, GTIN-14=14, SSCC=18.</summary>
    public static int? BeklenenUzunluk(BarkodBicimi bicim) => bicim switch
    {
        BarkodBicimi.Ean8   => 8,
        BarkodBicimi.Ean13  => Gtin14BodyLength,
        BarkodBicimi.Gtin14 => 14,
        BarkodBicimi.Sscc18 => 18,
        _ => null,
    };

    // ── EAN-13 gövdesi: <ülke><önek><sıra(siraUzunlugu)> ────────────────

    /// <summary>EAN-13 barkodunu üretir: ülke + önek + sola sıfırla doldurulmuş
    /// sıra 12 haneli gövdeyi oluşturur, sonuna check digit eklenir.
    /// Sıra <paramref name="siraUzunlugu"/> haneye sığmazsa
    /// <see cref="ArgumentOutOfRangeException"/>, gövde 12 hane tutmazsa
    /// <see cref="ArgumentException"/> fırlatır.</summary>
    public static string Ean13(string ulkeKodu, string onek, int sira, int siraUzunlugu = 5)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ulkeKodu);
        ArgumentException.ThrowIfNullOrWhiteSpace(onek);
        if (sira < 0) throw new ArgumentOutOfRangeException(nameof(sira), "Sıra numarası negatif olamaz.");
        if (siraUzunlugu <= 0) throw new ArgumentOutOfRangeException(nameof(siraUzunlugu));

        // PadLeft only widens and never cuts. A number longer than siraUzunlugu comes back longer
        // and is caught below. Example: 123 at length 5 gives "00123", and 123456 gives "123456".
        string siraStr = sira.ToString().PadLeft(siraUzunlugu, '0');
        if (siraStr.Length > siraUzunlugu)
        {
            int azami = (int)Math.Pow(10, siraUzunlugu) - 1;
            throw new ArgumentOutOfRangeException(nameof(sira),
                $"Sıra {sira}, {siraUzunlugu} haneye sığmıyor (tavan {azami}).");
        }

        string govde = ulkeKodu + onek + siraStr;
        // Country code, prefix and sequence lengths must add up to 12, for example 3 + 4 + 5.
        if (govde.Length != Ean13BodyLength)
            throw new ArgumentException(
                $"EAN-13 gövdesi 12 hane olmalı, {govde.Length} çıktı " +
                $"(ülke:{ulkeKodu.Length} + önek:{onek.Length} + sıra:{siraUzunlugu}).");
        return CheckDigitEkle(govde);
    }

    // ── ITF-14: <indicator(1)><EAN-13 gövdesi(12)><check(14.hane)> ──────

    /// <summary>GTIN-13'ten ITF-14 üretir — önüne indicator digit (1-8) ekler,
    /// check digit'i ITF-14 kendi bazında yeniden hesaplar.
    /// <paramref name="gtin13"/> tam olarak 13 hane olmalı.</summary>
    public static string Itf14From(string gtin13, int indicatorDigit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gtin13);
        // A full 13-digit code is expected. Its own check digit is dropped below and never
        // verified.
        if (gtin13.Length != Gtin14BodyLength)
            throw new ArgumentException($"GTIN-13 tam 13 hane olmalı, {gtin13.Length} geldi.", nameof(gtin13));
        // 0 and 9 are rejected with separate messages, so only 1 to 8 pass.
        if (indicatorDigit is < 1 or > 8)
            throw new ArgumentOutOfRangeException(nameof(indicatorDigit),
                indicatorDigit == 0
                    ? "Indicator 0 GS1'de 'aynı ticari birim' demektir; ambalaj seviyesi için 1-8 kullanılmalı."
                    : "Indicator 1-8 aralığında olmalı (9 = değişken ölçü, ayrı akış).");
        // int + string concatenates. Indicator 3 in front of the first 12 digits gives a 13-digit
        // body, and a fresh 14th check digit is computed over it.
        return CheckDigitEkle(indicatorDigit + gtin13[..Ean13BodyLength]);
    }

    /// <summary>GTIN-14'ün indicator digit'i (ilk hane) — 0-9. Parse
    /// edilemiyorsa (null, wrong length, non-digit) <see langword="null"/>.</summary>
    public static int? IndicatorOf(string? gtin14)
        => string.IsNullOrEmpty(gtin14) || gtin14.Length != 14 || gtin14[0] is < '0' or > '9'
            ? null
            : gtin14[0] - '0';

    // ── Eşdeğer biçim üretimi ───────────────────────────────────────────

    /// <summary>Barkodun eşdeğer biçimleri — EAN-13↔GTIN-14 köprüsü. İlk eleman
    /// normalleştirilmiş giriştir; 13 haneliyse başa '0' eklenmiş biçim,
    /// 14 haneli ve '0' ile başlıyorsa baştaki '0' soyulmuş biçim de döner.</summary>
    public static IReadOnlyList<string> EsdegerBicimler(string? barkod)
    {
        var ham = Normalize(barkod);
        if (string.IsNullOrEmpty(ham)) return Array.Empty<string>();
        // A 13-character code also gets its 14-character form with a leading '0'. The input always
        // stays first.
        if (ham.Length == Gtin14BodyLength) return new[] { ham, "0" + ham };
        // Only a leading '0' is stripped. A 14-character code with indicator 1-9 has no
        // 13-character twin here.
        if (ham.Length == 14 && ham[0] == '0') return new[] { ham, ham[1..] };
        return new[] { ham };
    }

    // ── Slot ayrıştırma ─────────────────────────────────────────────────

    /// <summary>Barkod (13 haneli EAN-13 / 14 haneli ITF-14) → (sira, indicator?).
    /// 14 hanede ilk hane indicator olarak ayrılır; kalan 13 hane ülke + önek
    /// ile başlamalı, önek sonrası haneler (check digit hariç) sıra olarak okunur.</summary>
    public static bool TryParseSlot(string? barkod, string ulkeKodu, string onek, out int sira, out int? indicator)
    {
        // Both outputs are assigned up front. A false return after the indicator is read can still
        // leave indicator set.
        sira = 0; indicator = null;
        if (string.IsNullOrEmpty(barkod)) return false;
        string govde = barkod;
        // A 14-character input splits into an indicator and a 13-character rest. Any length other
        // than 13 or 14 fails.
        if (barkod.Length == Gtin14BodyLength + 1)
        {
            indicator = barkod[0] - '0';
            govde = barkod[1..];
        }
        else if (barkod.Length != Gtin14BodyLength) return false;
        string on = ulkeKodu + onek;
        if (!govde.StartsWith(on, StringComparison.Ordinal)) return false;
        // The last character is the check digit and is excluded, not verified. Example: with a
        // 7-character country code plus prefix, characters 7 to 11 are parsed as the sequence.
        return int.TryParse(govde[on.Length..^1], out sira);
    }

    /// <summary>Eski basımlar için sıra adayları: cesitNo'nun son 4 hanesi
    /// (ilk 3 hane + check digit) alınır; 00-99 arası her iki haneli ön ek için
    /// ülke + önek + ön ek + ilk 3 gövdesi denenir, check digit'i tutan
    /// adayların sırası (ön ek + ilk 3) döner.</summary>
    public static IEnumerable<int> LegacySiraAdaylari(string ulkeKodu, string onek, string? cesitNo)
    {
        // Fewer than four normalized characters yield no candidates.
        if (string.IsNullOrWhiteSpace(cesitNo) || Normalize(cesitNo).Length < 4)
            yield break;
        var ham = Normalize(cesitNo!);
        var son4 = ham[^4..];
        var hedefCheck = son4[3] - '0';
        var ilk3 = son4[..3];
        // The units digit of the two-digit part has weight 1 and runs through all ten residues. So
        // exactly one fits per tens digit, giving ten candidates out of 100 when every part is
        // digits.
        for (int h = 0; h <= 99; h++)
        {
            var ikiHane = h.ToString("D2");
            var govde = ulkeKodu + onek + ikiHane + ilk3;
            // The body length does not depend on h. A wrong country code plus prefix length
            // therefore ends on the first pass with no candidates.
            if (govde.Length != Ean13BodyLength) yield break;
            // The sequence is the two digits followed by the kept three, e.g. "07" + "123" gives
            // 7123.
            if (CheckDigitMod10(govde.AsSpan()) == hedefCheck && int.TryParse(ikiHane + ilk3, out var sira))
                yield return sira;
        }
    }
}
