namespace CYRIVIA.Application.Interfaces;

/// <summary>
/// Google Maps bağlantı tanısının TEK SATIRI.
/// Mesaj: kullanıcı tek bakışta oku (ne denendi, ne oldu).
/// HamDurum: root cause gerekirse (HTTP kodu + Google'ın kendi status alanı).
/// </summary>
public record GoogleTaniSatiri(string Ad, bool Tamam, string Mesaj, string? HamDurum = null)
{
    /// <summary>
    /// Single-character mark so each line of the text report starts with an at-a-glance pass or
    /// fail.
    /// </summary>
    public string Isaret => Tamam ? "✓" : "✕";
}

/// <summary>
/// Geocoding servisinin anahtarı nasıl gördüğünün tam dökümü.
/// ⚠️ ANAHTAR HERHANGİ BİR FORMDA DÖNMEZ — yalnız maskesi.
/// </summary>
public record GoogleTaniRaporu(
    bool AnahtarVar,
    string AnahtarKaynagi,
    string AnahtarMaskesi,
    IReadOnlyList<GoogleTaniSatiri> Satirlar,
    string Ozet,               // tek cümle sonuç
    DateTime ZamanDamgasi)
{
    /// <summary>
    /// Vacuously true when Satirlar is empty, so an empty report counts as all passed.
    /// </summary>
    public bool TumuTamam => Satirlar.All(s => s.Tamam);

    /// <summary>Panoya kopyalamak için düz metin rapor.</summary>
    public string MetinRapor
    {
        get
        {
            var sb = new global::System.Text.StringBuilder();
            // Fixed day-first pattern with the current culture; ZamanDamgasi is printed as stored,
            // with no time-zone conversion.
            sb.AppendLine("GOOGLE MAPS BAĞLANTI TANISI — " + ZamanDamgasi.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine(new string('─', 72));
            sb.AppendLine($"Anahtar kaynağı : {AnahtarKaynagi}");
            sb.AppendLine($"Anahtar         : {AnahtarMaskesi}");
            sb.AppendLine(new string('─', 72));
            foreach (var s in Satirlar)
            {
                sb.AppendLine($"{s.Isaret} {s.Ad}");
                sb.AppendLine($"    {s.Mesaj}");
                // The raw-code line is added only when HamDurum has visible text, so null, empty
                // and whitespace values leave no empty bracket.
                if (!string.IsNullOrWhiteSpace(s.HamDurum))
                    sb.AppendLine($"    [ham kod: {s.HamDurum}]");
            }
            sb.AppendLine(new string('─', 72));
            sb.AppendLine("SONUÇ: " + Ozet);
            return sb.ToString();
        }
    }
}
