/*
 * Resolves the package column of an item row from five positional multi-binding values, using
 * defaults for missing or mistyped ones. It fetches the package options for the product from the
 * row's owner and finds the selected package by id. It then has AmbalajCozumu classify the case,
 * and the converter parameter picks which projection to return: visibility, label, warning badge,
 * tooltip or the option list.
 */
using System;
using System.Globalization;
using System.Runtime;
using System.Windows.Data;
using CYRIVIA.Application.DTOs.MDM;

namespace CYRIVIA.Desktop.Helpers
{
    /// <summary>
    /// Kalem satırındaki Ambalaj kolonu için sunum çözümü. Değerler:
    ///   0 = ProductId,
    ///   1 = PackageId,
    ///   2 = seçenek kaynağı (IKalemIzgarasiSahibi),
    ///   3 = satır indeksi,
    ///   4 = Miktar.
    /// Parametre: "vis" görünürlük, "name" etiket, "warn" rozet görünürlüğü, "tip" açıklama;
    /// diğer durumlarda seçenek listesi döner.
    /// </summary>
    public class KalemAmbalajKolonuConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing or non-int value gives 0, which KaynakBelirle receives as "no product"
            // through productId > 0; a null values array yields all defaults.
            var productId = values?.Length > 0 && values[0] is int pid ? pid : 0;
            // as int? keeps only a boxed int; null or a value of any other type means no package
            // is selected.
            var packageId = values?.Length > 1 ? values[1] as int? : null;
            var kaynak = values?.Length > 2 ? values[2] as IKalemIzgarasiSahibi : null;
            var satir = values?.Length > 3 && values[3] is int rowIndex ? rowIndex : 0;
            var miktar = values?.Length > 4 && values[4] is decimal qty ? qty : 0m;
            // Without a source, or when it returns null, the option list is empty, so the count is
            // 0 and the column stays collapsed.
            var seceneklerAll = kaynak?.GetPackageOptionsForProduct(productId)
                                ?? Array.Empty<PackageDefinitionDto>();
            // If options share an id, the first one wins; an id that matches no option leaves
            // secilen null.
            var secilen = packageId.HasValue
                ? System.Linq.Enumerable.FirstOrDefault(seceneklerAll, o => o.Id == packageId.Value)
                : null;
            var kaynakK = AmbalajCozumu.KaynakBelirle(productId > 0, secilen, seceneklerAll.Count, satir);

            switch (parameter as string)
            {
                case "vis":
                    // Kolon yalnız birden çok seçenek varsa görünür.
                    return seceneklerAll.Count > 1
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                case "name":
                    return AmbalajCozumu.Etiket(kaynakK, secilen);
                case "warn":
                    return AmbalajCozumu.RozetGorunur(kaynakK, miktar)
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                case "tip":
                    return AmbalajCozumu.Aciklama(kaynakK, secilen, satir);
                default:
                    // A null or unrecognised parameter returns the option list itself, suitable as
                    // the column's ItemsSource.
                    return seceneklerAll;
            }
        }

        /// <summary>
        /// The conversion is one-way; any attempt to write back throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();

    }
}
