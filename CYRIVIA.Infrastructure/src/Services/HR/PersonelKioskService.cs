/*
 * Declares four sealed data classes with only publicly settable properties and no behavior;
 * AylikOzetBilgisi holds a list of GunSatiriBilgisi rows, while the other two classes stand alone.
 */
using System;
using System.Collections.Generic;

namespace CYRIVIA.Infrastructure.Services.HR
{
    public sealed class VurusSonucuBilgisi
    {
        public bool Basarili { get; set; }
        /// <summary>
        /// Defaults to an empty string, so a new instance never reads null here unless a caller
        /// assigns null.
        /// </summary>
        public string Mesaj { get; set; } = "";
        public DateTime? Zaman { get; set; }
    }

    public sealed class BugunDurumuBilgisi
    {
        /// <summary>
        /// Nullable, so a missing time stays distinct from a real one.
        /// </summary>
        public DateTime? GirisZamani { get; set; }
        public DateTime? CikisZamani { get; set; }
        public bool AcikGeceKaydi { get; set; }
        public string? VardiyaAdi { get; set; }
        public int GecDakika { get; set; }
        public decimal CalismaSaati { get; set; }
        public TimeSpan? VardiyaBaslangic { get; set; }
        public TimeSpan? VardiyaBitis { get; set; }
    }

    public sealed class AylikOzetBilgisi
    {
        public int Yil { get; set; }
        public int Ay { get; set; }
        public decimal ToplamCalismaSaati { get; set; }
        public int CalisilanGun { get; set; }
        public int GecGun { get; set; }
        /// <summary>
        /// Starts as an empty list, so rows can be added without a null check.
        /// </summary>
        public List<GunSatiriBilgisi> Gunler { get; set; } = new();
    }

    public sealed class GunSatiriBilgisi
    {
        public DateTime Tarih { get; set; }
        /// <summary>
        /// Stored as a TimeSpan time of day, kept apart from the date in Tarih.
        /// </summary>
        public TimeSpan? Giris { get; set; }
        public TimeSpan? Cikis { get; set; }
        public decimal CalismaSaati { get; set; }
        public int GecDakika { get; set; }
        public bool HaftaSonu { get; set; }
        public bool ResmiTatil { get; set; }
        public string DurumMetni { get; set; } = "";
    }
}
