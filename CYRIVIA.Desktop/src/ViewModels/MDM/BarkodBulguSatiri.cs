/*
 * Wraps one GS1 finding as a display row. Most values pass straight through to the wrapped
 * finding, while the category and severity names are resolved once, in the constructor. The only
 * mutable state is the selection flag, and each change to it invokes a callback that the owner
 * sets at initialization.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.Interfaces.MDM;

namespace CYRIVIA.Desktop.ViewModels.MDM
{
    /// <summary>
    /// Barkod denetim bulgularinin DataGrid'deki satir sarmalayicisi.
    ///
    /// Her bulgu sutunlarla ayrilmis sekilde gosterilir: Kategori (Tur),
    /// Siddet, Kaynak (GTIN/GLN), Alan, ilgili kart kodu+adi, mevcut deger,
    /// onerilen deger, aciklama.
    /// </summary>
    public partial class BarkodBulguSatiri : ObservableObject
    {
        private readonly Gs1Bulgu _bulgu;

        public BarkodBulguSatiri(Gs1Bulgu bulgu)
        {
            _bulgu = bulgu;
            KategoriAdi = EnumAciklama(bulgu.Tur);
            SiddetAdi = EnumAciklama(bulgu.Siddet);
        }

        /// <summary>Kullanici "Secili" checkbox'ini cevirince VM'e haber verir.</summary>
        public Action? SecimDegisti { get; init; }

        public Gs1BulguAnahtari Anahtar => _bulgu.Anahtar;
        public Gs1BulguTuru Kategori => _bulgu.Tur;
        public Gs1Siddet Siddet => _bulgu.Siddet;
        public string KategoriAdi { get; }
        public string SiddetAdi { get; }
        public string Kaynak => _bulgu.Kaynak;
        public string Alan => _bulgu.Alan;
        public string KayitKodu => _bulgu.KayitKodu;
        public string KayitAdi => _bulgu.KayitAdi;
        public string MevcutDeger => _bulgu.MevcutDeger;
        public string OnerilenDeger => _bulgu.OnerilenDeger;
        public string Aciklama => _bulgu.Aciklama;
        public bool OtomatikOnarilabilir => _bulgu.OtomatikOnarilabilir;

        public bool Kritik => _bulgu.Siddet == Gs1Siddet.Kritik;
        public bool UyariMi => _bulgu.Siddet == Gs1Siddet.Uyari;

        /// <summary>
        /// Shows a dash when the suggested value is null or empty, so the column never looks blank.
        /// </summary>
        public string OnerilenGosterim => string.IsNullOrEmpty(_bulgu.OnerilenDeger)
            ? "—"
            : _bulgu.OnerilenDeger;

        /// <summary>Kullanicinin bu bulguyu "Duzelt" icin secmesi.</summary>
        [ObservableProperty]
        private bool _secili;
        /// <summary>
        /// The toolkit-generated setter calls this only when the value actually changes. The
        /// null-conditional call lets rows work without a callback.
        /// </summary>
        partial void OnSeciliChanged(bool value) => SecimDegisti?.Invoke();

        /// <summary>
        /// Returns the enum member's Description attribute text, falling back to the member name.
        /// </summary>
        private static string EnumAciklama<T>(T deger) where T : Enum
        {
            // A value that matches no single named member, such as an undefined number, finds no
            // field here. The method then returns the plain ToString text.
            var alan = typeof(T).GetField(deger.ToString());
            var ozellik = alan?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                .FirstOrDefault() as DescriptionAttribute;
            return ozellik?.Description ?? deger.ToString();
        }
    }
}
