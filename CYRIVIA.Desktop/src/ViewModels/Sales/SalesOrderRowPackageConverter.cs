/*
 * Builds one display value for a sales order row's package cell, chosen by the converter
 * parameter. It reads positional bindings, asks CreateSalesOrderViewModel for the product's
 * package options and matches the row's package id against them. Bindings must keep the order:
 * product id, package id, view model, units, units per package.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Desktop.ViewModels;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public class SalesOrderRowPackageConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // ElementAtOrDefault tolerates short value arrays, and non-int or missing values become 0,
        // which turns text entry off.
        var productId = values.ElementAtOrDefault(0) is int value ? value : 0;
        var packageId = values.ElementAtOrDefault(1) as int?;
        var unitsFromProduct = values.ElementAtOrDefault(3) is int stockUnits ? stockUnits : 0;
        var productUnitsPerPackage = values.ElementAtOrDefault(4) is decimal productUnits ? productUnits : 0m;
        var viewModel = values.ElementAtOrDefault(2) as CreateSalesOrderViewModel;
        // With no view model bound, options is empty, so "vis" collapses and "name" falls back to
        // the units-based labels.
        var options = viewModel?.GetPackageOptionsForProduct(productId)
                      ?? Array.Empty<PackageDefinitionDto>();
        // A package id with no matching option leaves selected null, the same as no id.
        var selected = packageId is null ? null : options.FirstOrDefault(o => o.Id == packageId.Value);
        var allowTextEntry = productId > 0;

        // For "name" with product 5 and nothing selected: one or more options give the first
        // label; zero options and units 12 give the second; units 1 gives the third. Any other
        // parameter, including null, returns the options list.
        return (parameter as string) switch
        {
            "vis" => options.Count > 1 ? Visibility.Visible : Visibility.Collapsed,
            "name" => !allowTextEntry
                ? string.Empty
                : selected?.PackageCode
                  ?? (options.Count > 0 ? "SEÇİLMEDİ" : unitsFromProduct > 1 ? "KART" : "TANIMSIZ"),
            "warn" => allowTextEntry && selected is null && productUnitsPerPackage > 0
                ? Visibility.Visible
                : Visibility.Collapsed,
            "tip" => !allowTextEntry
                ? "Koli tipi — ürün seçilince dolar."
                : selected is not null
                    ? $"Koli tipi tanımı: {selected.PackageName} (1 koli = {selected.UnitsPerPackage:0.###})"
                    : options.Count > 0
                        ? "Bu üründe koli tipi tanımı VAR ama bu satıra seçilmemiş. K.İÇİ ürün kartındaki koli içi adetten geliyor; tanımla farklıysa koli hesabı sapar. Hücreye çift tıklayıp koli tipini seçin."
                        : unitsFromProduct > 1
                            ? $"Bu üründe koli tipi tanımı YOK. K.İÇİ ({unitsFromProduct}) ürün kartındaki \"koli içi adet\" alanından geliyor, ambalaj tanımıyla doğrulanmadı. Depo çıkışta koli/palet hesabı için ürüne koli tanımı girin."
                            : "Bu üründe koli tipi tanımı YOK ve ürün kartında koli içi adet de yok — K.İÇİ 1 varsayıldı. Koli olarak girilen miktar ADET olarak işlenir. Ürüne koli tanımı girmeden koli ile sipariş açmayın.",
            _ => options
        };
    }

    /// <summary>
    /// Only one-way bindings can use this converter.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
