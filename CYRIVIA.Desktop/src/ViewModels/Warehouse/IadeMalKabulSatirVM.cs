/*
 * Holds one row of a return goods-receipt grid. Plain settable properties carry the row's
 * identity, quantities and status. Only the accepted quantity is edited with change notification.
 * The read-only properties below are computed from the others on every read; because the plain
 * setters raise no notification, the UI sees new values only when it reads them again.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    /// <summary>İade Mal Kabul tablosundaki tek satırın ekran modeli.</summary>
    public partial class IadeMalKabulSatirVM : ObservableObject
    {
        public int LotId { get; set; }
        public int? SourceReferenceId { get; set; }
        public int ProductId { get; set; }
        public string Kaynak { get; set; } = "Fatura";
        public string SourceType { get; set; } = "";
        public string FaturaNo { get; set; } = "-";
        public DateTime Tarih { get; set; }
        public string Musteri { get; set; } = "-";
        public string UrunKod { get; set; } = "-";
        public string UrunAd { get; set; } = "-";
        public string Depo { get; set; } = "-";
        public string UnitCode { get; set; } = "AD";
        public string LotNumber { get; set; } = string.Empty;
        public decimal BekleyenMiktar { get; set; }
        public decimal ToplamMiktar { get; set; }
        public decimal KabulEdilenMiktar { get; set; }
        /// <summary>
        /// The toolkit generates a public KabulMiktari property from this field that raises
        /// PropertyChanged when it changes.
        /// </summary>
        [ObservableProperty] private decimal _kabulMiktari;
        public decimal HasarliMiktar { get; set; }
        public DateTime? QcTarihi { get; set; }
        public string QcKisi { get; set; }
        public string Durum { get; set; } = "Bekliyor";
        /// <summary>
        /// The comparison is exact and case-sensitive, so any Durum text other than "Bekliyor"
        /// disables the actions.
        /// </summary>
        public bool AksiyonAktif => Durum == "Bekliyor";

        /// <summary>İmha aksiyonu: Bekliyor ya da Hasarlı satırda, bekleyen miktar varsa.</summary>
        public bool ImhaAktif => (Durum == "Bekliyor" || Durum == "Hasarlı") && BekleyenMiktar > 0m;

        /// <summary>
        /// If either part is null, the concatenation treats it as empty.
        /// </summary>
        public string UrunKodAd => UrunKod + " — " + UrunAd;

        /// <summary>Kalite kontrol izi: "tarih saat · kişi"; tarih yoksa "-".</summary>
        public string QcIzi
        {
            get
            {
                if (!QcTarihi.HasValue) return "-";
                // A null, empty or whitespace-only person name shows as "-".
                var kisi = string.IsNullOrWhiteSpace(QcKisi) ? "-" : QcKisi;
                return $"{QcTarihi.Value:dd.MM.yyyy HH:mm} · {kisi}";
            }
        }
    }
}
