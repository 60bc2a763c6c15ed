using CYRIVIA.Application.DTOs.MDM;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// A screen with a line grid whose package column offers the product's package definitions
/// (KalemAmbalajKolonuConverter reads them through this).
/// </summary>
public interface IKalemIzgarasiSahibi
{
    IReadOnlyList<PackageDefinitionDto> GetPackageOptionsForProduct(int productId);
}
