namespace CYRIVIA.Application.Interfaces.MDM
{
    /// <summary>
    /// Ürün → sonuç haritası önerisinin sonucu: satır bazında ne önerildiği ya da neden atlandığı.
    /// </summary>
    public sealed class SonucUrunuOneriRaporu
    {
        /// <summary><c>true</c> ise önizleme — hiçbir ürün kaydı yapılmadı.</summary>
        public bool KuruCalisma { get; init; }

        /// <summary>Her satıra karşılık gelen sonuç.</summary>
        public List<SonucUrunuOneriSatiri> Satirlar { get; init; } = new();

        /// <summary>
        /// Onerilen and Atlanan split Satirlar by whether Atlama is null, so together they always
        /// equal Satirlar.Count. Uygulanan counts a separate flag and follows neither rule.
        /// </summary>
        public int Onerilen => Satirlar.Count(s => s.Atlama == null);
        public int Uygulanan => Satirlar.Count(s => s.Uygulandi);
        public int Atlanan => Satirlar.Count(s => s.Atlama != null);

        /// <summary>Rapor üretilirken hata olduysa dolar; aksi halde <c>null</c>.</summary>
        public string? HataMesaji { get; init; }
    }
}
