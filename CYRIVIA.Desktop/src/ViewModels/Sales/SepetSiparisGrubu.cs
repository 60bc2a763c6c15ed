using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    /// <summary>Sepette bekleyen aynı siparişe ait satırların özet başlığı. <see cref="AcikDurumDegisti"/> ile, kullanıcının açıp kapattığı durum ViewModel'e söylenir (sepeti yeniden kurarken geri yüklemek için).</summary>
    public partial class SepetSiparisGrubu : ObservableObject
    {
        public int SalesOrderId { get; init; }
        public string OrderNumber { get; init; } = "";
        public string MusteriGosterim { get; init; } = "";

        // PaletBilinmiyor / M3Bilinmiyor: değer bilinmiyorsa gösterime "?" eki konur.
        public int Koli { get; init; }
        public int KalemSayisi { get; init; }
        public decimal Palet { get; init; }
        public bool PaletBilinmiyor { get; init; }
        /// <summary>
        /// A "?" suffix marks a pallet total that includes at least one line with an unknown value.
        /// </summary>
        public string PaletGosterim => PaletBilinmiyor ? $"{Palet:0.#}?" : $"{Palet:0.#}";
        public decimal M3 { get; init; }
        public bool M3Bilinmiyor { get; init; }
        public string M3Gosterim => M3Bilinmiyor ? $"{M3:0.##}?" : $"{M3:0.##}";

        public ObservableCollection<PoolLineItem> Lines { get; init; } = new();

        /// <summary>
        /// Groups start open, so a restored state has to be set after the callback is attached.
        /// </summary>
        [ObservableProperty] private bool _isExpanded = true;

        /// <summary>
        /// This fires on every change of the open state, including ones made in code, so the
        /// ViewModel can store it by order id and restore it when the basket is rebuilt.
        /// </summary>
        partial void OnIsExpandedChanged(bool value) => AcikDurumDegisti?.Invoke(SalesOrderId, value);
        /// <summary>
        /// This can be null, and then open or close changes are simply not reported.
        /// </summary>
        public System.Action<int, bool> AcikDurumDegisti { get; set; }
    }
}
