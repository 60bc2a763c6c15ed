using System.Text.RegularExpressions;
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Adres alanlarını kıyas için normalleştirir: Türkçe-kayıtsız katlama, baştaki/sondaki
/// boşluklar atılır, ardışık boşluklar teke indirilir. Null girdi boş metin verir.
/// </summary>
public static class WarehouseAddressComparer
{
    public static string Norm(string? s) =>
        Regex.Replace(TurkishText.Katla(s?.Trim()), @"\s+", " ");
}
