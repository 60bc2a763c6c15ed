using CYRIVIA.Domain.Entities.Sales;

namespace CYRIVIA.Domain.Helpers
{
    /// <summary>
    /// Every method takes "bugun" as a parameter and never reads the clock, so a given input always
    /// gives the same result.
    /// </summary>
    public static class ShelfLifeMath
    {
        /// <summary>Min kabul günü ve raf ömrü bilgisi yoksa varsayılan eşik (gün).</summary>
        public const int VarsayilanEsikGun = 30;
        /// <summary>Raf ömründen (gün) türetilen eşik yüzdesi: raf ömrünün %25'i, min 1.</summary>
        public const int RafOmruEsikYuzdesi = 25;

        /// <summary>SKT çözüm önceliği: expiry_date → uretim + ürün raf ömrü → uretim + kategori raf ömrü → null (yok).</summary>
        public static DateTime? CozSkt(DateTime? expiry, DateTime? uretim, int? urunRafOmruGun, int? kategoriRafOmruGun)
        {
            // An explicit expiry date always wins, even when production date plus shelf life would
            // give another date. The time of day is dropped.
            if (expiry.HasValue)
                return expiry.Value.Date;
            // A shelf life of zero or less is ignored, and the category shelf life is used
            // instead.
            if (uretim.HasValue && urunRafOmruGun is > 0)
                return uretim.Value.Date.AddDays(urunRafOmruGun.Value);
            if (uretim.HasValue && kategoriRafOmruGun is > 0)
                return uretim.Value.Date.AddDays(kategoriRafOmruGun.Value);
            return null;
        }

        /// <summary>Kalan gün: (SKT - bugün). Geçmiş için negatif, SKT yoksa null.</summary>
        public static int? KalanGun(DateTime? skt, DateTime bugun)
            => skt.HasValue ? (int)(skt.Value.Date - bugun.Date).TotalDays : null;

        /// <summary>Eşik (gün): önce `min_accept_days`, yoksa raf ömründen türet, o da yoksa varsayılan.</summary>
        public static int Esik(int? urunMinKabulGun, int? urunRafOmruGun)
        {
            // Zero is a valid minimum. With a threshold of 0, only a product expiring today is
            // "Yakin". Negative values fall through.
            if (urunMinKabulGun is >= 0)
                return urunMinKabulGun.Value;
            // 365 days gives 365*25/100 = 91. 3 days gives 75/100 = 0, which is raised to 1.
            if (urunRafOmruGun is > 0)
                return Math.Max(1, urunRafOmruGun.Value * RafOmruEsikYuzdesi / 100);
            return VarsayilanEsikGun;
        }

        /// <summary>SKT seviyesi: kalan ≤ eşik → Yakin, kalan &lt; 0 → Gecmis, kalan &gt; eşik → Normal, SKT yoksa Yok.</summary>
        public static SktSeviye Seviye(DateTime? skt, DateTime bugun, int esikGun)
        {
            var kalan = KalanGun(skt, bugun);
            if (!kalan.HasValue) return SktSeviye.Yok;
            // This check must come before the threshold comparison. Otherwise any negative
            // remainder would also satisfy kalan ≤ eşik and expired goods would be shown as
            // "Yakin".
            if (kalan.Value < 0) return SktSeviye.Gecmis;
            return kalan.Value <= esikGun ? SktSeviye.Yakin : SktSeviye.Normal;
        }

        /// <summary>Ham ölçümden (expiry + üretim + raf ömürleri + min kabul) seviye/SKT/kalan gün/eşik üret. Test edilebilir saf fonksiyon.</summary>
        public static (SktSeviye Seviye, DateTime? Skt, int? Kalan, int Esik) Degerlendir(
            DateTime? expiry, DateTime? uretim, int? urunRafOmruGun, int? kategoriRafOmruGun, int? urunMinKabulGun, DateTime bugun)
        {
            var skt = CozSkt(expiry, uretim, urunRafOmruGun, kategoriRafOmruGun);
            var esik = Esik(urunMinKabulGun, urunRafOmruGun);
            var kalan = KalanGun(skt, bugun);
            return (Seviye(skt, bugun, esik), skt, kalan, esik);
        }

        public static string Rozet(SktSeviye seviye) => seviye switch
        {
            SktSeviye.Normal => "🟢",
            SktSeviye.Yakin => "🟠",
            SktSeviye.Gecmis => "🔴",
            _ => "⚪",
        };

        public static string Etiket(SktSeviye seviye) => seviye switch
        {
            SktSeviye.Normal => "SKT normal",
            SktSeviye.Yakin => "SKT yakın",
            SktSeviye.Gecmis => "SKT geçmiş",
            _ => "SKT bilinmiyor",
        };

        public static string RozetliEtiket(SktSeviye seviye) => Rozet(seviye) + " " + Etiket(seviye);
    }
}
