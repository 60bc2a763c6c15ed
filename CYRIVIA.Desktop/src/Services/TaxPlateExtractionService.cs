using System.IO;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace CYRIVIA.Desktop.Services;

/// <summary>Vergi levhasından okunan alanlar; okunamayan alan null kalır.</summary>
public sealed class TaxPlateData
{
    public string? Vkn { get; set; }
    public string? Title { get; set; }
    public string? TaxOffice { get; set; }
    public string? AddressFull { get; set; }
    public string? Neighborhood { get; set; }
    public string? Street { get; set; }
    public string? DoorNo { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }

    public bool HasAny => !string.IsNullOrWhiteSpace(Vkn) || !string.IsNullOrWhiteSpace(Title)
        || !string.IsNullOrWhiteSpace(TaxOffice) || !string.IsNullOrWhiteSpace(AddressFull);
}

/// <summary>Vergi levhası dosyasından (metin içeren PDF) cari kartı alanlarını çıkarır.</summary>
public interface ITaxPlateExtractionService
{
    /// <summary>Dosyayı okuyup ayrıştırır; metin içermeyen dosyada (görüntü, taranmış levha) null döner.</summary>
    TaxPlateData? ExtractAndParse(string filePath);
}

/// <summary>
/// GİB vergi levhası PDF'inin metnini satır satır okur ve etiketlerin (VERGİ KİMLİK NO,
/// ADI SOYADI / TİCARET ÜNVANI, VERGİ DAİRESİ, İŞ YERİ ADRESİ) yanındaki ya da altındaki
/// değeri alır; adres <see cref="TurkishAddressParser"/> ile parçalara ayrılır.
/// </summary>
public sealed class TaxPlateExtractionService : ITaxPlateExtractionService
{
    public TaxPlateData? ExtractAndParse(string filePath)
    {
        if (!File.Exists(filePath) || !string.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase))
            return null;
        using var doc = PdfDocument.Open(filePath);
        var metin = string.Join("\n", doc.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)));
        return string.IsNullOrWhiteSpace(metin) ? null : Parse(metin);
    }

    private static readonly string[] Etiketler =
        ["TICARET UNVANI", "ADI SOYADI", "VERGI DAIRESI", "IS YERI ADRESI", "ISYERI ADRESI", "VERGI KIMLIK", "TC KIMLIK", "VERGI TURU"];

    public static TaxPlateData Parse(string metin)
    {
        var satirlar = metin.Split('\n').Select(s => Regex.Replace(s, @"\s+", " ").Trim()).Where(s => s.Length > 0).ToList();
        var katli = satirlar.Select(TurkishAddressParser.Fold).ToList();

        bool EtiketMi(string katliSatir) => Etiketler.Any(e => katliSatir.StartsWith(e, StringComparison.Ordinal));

        string? Deger(params string[] etiketler)
        {
            foreach (var etiket in etiketler)
                for (var i = 0; i < satirlar.Count; i++)
                {
                    var k = katli[i].IndexOf(etiket, StringComparison.Ordinal);
                    if (k < 0) continue;
                    // Folding keeps the length, so the position found in the folded line is the
                    // position in the original line.
                    var kalan = satirlar[i][(k + etiket.Length)..].TrimStart(' ', ':', '.').Trim();
                    if (kalan.Length > 0) return kalan;
                    // A label alone on its line takes the next line, unless that is another label.
                    if (i + 1 < satirlar.Count && !EtiketMi(katli[i + 1])) return satirlar[i + 1];
                }
            return null;
        }

        var data = new TaxPlateData
        {
            Title = Deger("TICARET UNVANI", "ADI SOYADI"),
            TaxOffice = Deger("VERGI DAIRESI"),
            AddressFull = Deger("IS YERI ADRESI", "ISYERI ADRESI"),
        };
        var vkn = Regex.Match(string.Join(" ", katli), @"(?:VERGI KIMLIK|TC KIMLIK|T\.C\. KIMLIK)\s*(?:NO|NUMARASI)\s*:?\s*(\d{10,11})\b");
        data.Vkn = vkn.Success ? vkn.Groups[1].Value : Regex.Match(metin, @"\b\d{10}\b") is { Success: true } m ? m.Value : null;

        if (!string.IsNullOrWhiteSpace(data.AddressFull))
        {
            var p = TurkishAddressParser.Parse(data.AddressFull);
            (data.Neighborhood, data.Street, data.DoorNo, data.City, data.District) = (p.Neighborhood, p.Street, p.DoorNo, p.City, p.District);
        }
        return data;
    }
}
