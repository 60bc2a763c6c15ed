namespace CYRIVIA.Domain.Helpers
{
    /// <summary>Mal kabul koşul/bayrak kodu tanımı.</summary>
    public readonly record struct ReceiptConditionDefinition(string Kod, string Rozet, string Etiket, string Aciklama);

    /// <summary>
    /// Only "OK" means no problem. Any other non-blank code counts as a flag, including codes not
    /// listed in Hepsi, and a flagged line needs a reason.
    /// </summary>
    public static class ReceiptConditionCodes
    {
        public const string Ok = "OK";
        public const string PkgDamaged = "PKG_DAMAGED";
        public const string WetSpoiled = "WET_SPOILED";
        public const string ColdChain = "COLD_CHAIN";
        public const string Pest = "PEST";
        public const string ExpNear = "EXP_NEAR";
        public const string Expired = "EXPIRED";
        public const string ScrapCandidate = "SCRAP_CANDIDATE";
        public const string Suspect = "SUSPECT";

        public const int GerekceMinUzunluk = 5;
        public const int GerekceMaxUzunluk = 500;

        /// <summary>Tüm koşul tanımları (kod + görsel rozet + etiket + açıklama).</summary>
        public static readonly IReadOnlyList<ReceiptConditionDefinition> Hepsi = new List<ReceiptConditionDefinition>
        {
            new(Ok, "✅", "SAĞLAM", "Mal göründüğü kadarıyla sorunsuz teslim alındı."),
            new(PkgDamaged, "📦", "AMBALAJ HASARLI", "Koli/çuval/palet ezik, yırtık ya da açılmış."),
            new(WetSpoiled, "💧", "ISLAK/BOZULMUŞ", "Islanma, akma, küf ya da bozulma izi var."),
            new(ColdChain, "🌡", "SOĞUK ZİNCİR KIRIK", "Araç/ürün sıcaklığı uygun değil, zincir kırılmış."),
            new(Pest, "🐛", "HAŞERE/BULAŞ İZİ", "Haşere, kemirgen ya da yabancı madde bulaşı izi."),
            new(ExpNear, "⚠️", "SKT YAKIN", "Son kullanma tarihine kalan süre eşiğin altında."),
            new(Expired, "⛔", "SKT GEÇMİŞ", "Son kullanma tarihi geçmiş mal."),
            new(ScrapCandidate, "🗑", "İMHALIK", "İmha adayı olarak İŞARETLENİR; imhayı yetkili onaylar."),
            new(Suspect, "❓", "ŞÜPHELİ—KALİTEYE BİLDİR", "Tarif edilemeyen bir şüphe var; kalite baksın."),
        };

        /// <summary>Kodu kırpıp büyük harfe çevirir; boş kod OK sayılır.</summary>
        public static string Normalize(string? kod) =>
            !string.IsNullOrWhiteSpace(kod) ? kod.Trim().ToUpperInvariant() : Ok;

        /// <summary>Koda karşılık gelen tanım (bilinmeyen kodda null).</summary>
        public static ReceiptConditionDefinition? Tanim(string? kod)
        {
            // Input is normalized before lookup, so " pkg_damaged " finds PKG_DAMAGED. Null or
            // blank input resolves to the OK definition, not to null.
            var normal = Normalize(kod);
            foreach (var item in Hepsi)
                if (string.Equals(item.Kod, normal, StringComparison.Ordinal)) return item;
            return null;
        }

        /// <summary>"SAĞLAM" gibi etiket. Bilinmeyen kodda normalize edilmiş kodu döndürür.</summary>
        public static string Etiket(string? kod) => Tanim(kod)?.Etiket ?? Normalize(kod);
        /// <summary>
        /// Codes not in Hepsi get a plain bullet, so RozetliEtiket never returns an empty badge.
        /// </summary>
        public static string Rozet(string? kod) => Tanim(kod)?.Rozet ?? "•";
        public static string RozetliEtiket(string? kod) => Rozet(kod) + " " + Etiket(kod);

        /// <summary>Boş olmayan ve "OK" dışı kod — bayrak kodudur.</summary>
        public static bool Bayrakli(string? kod) =>
            !string.IsNullOrWhiteSpace(kod) && !string.Equals(Normalize(kod), Ok, StringComparison.Ordinal);

        /// <summary>Bayrak koduyla satır kaydediliyorsa gerekçe zorunlu.</summary>
        public static bool GerekceZorunlu(string? kod) => Bayrakli(kod);

        /// <summary>
        /// Guard: bayrak koduyla satırda geçerli gerekçe var mı? null=geçerli,
        /// aksi halde kullanıcıya gösterilecek HATA mesajı.
        /// </summary>
        public static string? Dogrula(string? kod, string? gerekce)
        {
            // Blank and "OK" codes skip the check whatever the reason says. An unknown code such
            // as "XYZ" is still flagged and needs a reason.
            if (!Bayrakli(kod)) return null;
            var temiz = (gerekce ?? "").Trim();
            // Length is measured after trimming, so "  ab  " counts as 2 characters and fails the
            // 5-character minimum.
            if (temiz.Length < GerekceMinUzunluk)
                return $"\"{Etiket(kod)}\" işaretlenen satırda GEREKÇE zorunludur (en az {GerekceMinUzunluk} karakter).";
            if (temiz.Length > GerekceMaxUzunluk)
                return $"Gerekçe en fazla {GerekceMaxUzunluk} karakter olabilir.";
            return null;
        }

        /// <summary>Gerekçeyi üst sınıra kırpar; gerekçe yoksa null.</summary>
        public static string? Kirp(string? gerekce)
        {
            var temiz = (gerekce ?? "").Trim();
            // A whitespace-only reason is stored as null, not as an empty string.
            if (temiz.Length == 0) return null;
            // Cutting at 500 keeps stored text within the limit Dogrula enforces. Anything longer
            // loses its tail without an error.
            return temiz.Length <= GerekceMaxUzunluk ? temiz : temiz[..GerekceMaxUzunluk];
        }

        /// <summary>
        /// Bayrak kodlu satır için tespit damgası:
        /// "[DEPO TESPİTİ: AMBALAJ HASARLI — Koli 3 ezik]". Bayrak yoksa
        /// boş döner (damgalanacak bir şey yok).
        /// </summary>
        public static string DamgaMetni(string? kod, string? gerekce)
        {
            // An unflagged code returns an empty string, never null.
            if (!Bayrakli(kod)) return "";
            var temiz = (gerekce ?? "").Trim();
            // This text is not truncated. PKG_DAMAGED with " Koli 3 ezik " gives "[DEPO TESPİTİ:
            // AMBALAJ HASARLI — Koli 3 ezik]".
            return temiz.Length > 0
                ? $"[DEPO TESPİTİ: {Etiket(kod)} — {temiz}]"
                : $"[DEPO TESPİTİ: {Etiket(kod)}]";
        }

        /// <summary>SKT seviyesinden önerilen koşul kodu. Sınıflandırma
        /// ShelfLifeMath'te; bu yalnız seviye→kod çevirimi.</summary>
        public static string SktKoduOner(SktSeviye seviye) => seviye switch
        {
            SktSeviye.Gecmis => Expired,
            SktSeviye.Yakin => ExpNear,
            _ => Ok,
        };
    }
}
