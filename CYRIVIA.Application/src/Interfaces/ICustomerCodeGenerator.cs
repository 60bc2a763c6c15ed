/*
 * Declares how customer, supplier and branch account codes are built, validated, parsed and
 * converted. IsValidCityCode and ParseCode are synchronous, and the three generators are
 * asynchronous.
 */
namespace CYRIVIA.Application.Interfaces;

/// <summary>
/// Müşteri / tedarikçi / şube kodu üretici (120/320.{İlKodu}.{Sıra} ve şube ":{İl}{Sıra}").
/// </summary>
public interface ICustomerCodeGenerator
{
    Task<string> GenerateCodeAsync(string cityCode);
    Task<string> GenerateSupplierCodeAsync(string cityCode);
    Task<string> GenerateBranchCodeAsync(string parentCode, string branchCityCode);
    bool IsValidCityCode(string cityCode);
    /// <summary>
    /// The return type allows null, so callers must check for null before reading the parts.
    /// </summary>
    CustomerCodeInfo? ParseCode(string code);
    string? ConvertOldToNewFormat(string oldCode, string? parentNewCode = null, string? branchCityCode = null, int branchSequence = 1);
}

/// <summary>Çözümlenmiş müşteri kodu parçaları.</summary>
public sealed record CustomerCodeInfo(
    string AccountCode,
    string CityCode,
    string SequenceCode,
    bool IsBranch,
    string? BranchCityCode,
    string? BranchSequence);
