namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>Posta kodu aramasının sonucu; <see cref="IsExact"/> il+ilçe+mahalle tam eşleşmesidir.</summary>
public sealed record PostalCodeLookupResult(string? Code, bool IsExact);

/// <summary>İl/ilçe/mahalle adlarından posta kodu ve ilçe çözümü.</summary>
public interface IPostalCodeService
{
    /// <summary>İl + mahalle adından ilçe ve posta kodu; tek anlamlı değilse (null, null).</summary>
    Task<(string? Ilce, string? PostaKodu)> ResolveByNeighborhoodAsync(string il, string mahalle);

    /// <summary>İl + ilçe + mahalle için posta kodu; mahalle bulunamazsa ilçenin kodu (tam değil).</summary>
    Task<PostalCodeLookupResult?> LookupAsync(string il, string ilce, string mahalle, string? cityCode = null);
}
