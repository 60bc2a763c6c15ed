/*
 * Outcome of one barcode generation attempt, built through two factories: Succeeded fills the
 * barcode, sequence, config id, prefix and an optional allocation id, while Failed sets only the
 * error message and leaves the other values null.
 */
namespace CYRIVIA.Application.Interfaces.MDM;

public class BarcodeGenerationResult
{
    public bool Success { get; set; }
    public string? Barcode { get; set; }
    public string? ErrorMessage { get; set; }
    public int? SequenceUsed { get; set; }
    public int? ConfigId { get; set; }
    public string? PrefixCode { get; set; }
    /// <summary>
    /// Stays null unless an allocation id is passed to Succeeded.
    /// </summary>
    public int? AllocationId { get; set; }

    public static BarcodeGenerationResult Succeeded(
        string barcode, int sequence, int configId, string prefixCode,
        int? allocationId = null) => new()
        {
            Success = true,
            Barcode = barcode,
            SequenceUsed = sequence,
            ConfigId = configId,
            PrefixCode = prefixCode,
            AllocationId = allocationId
        };

    public static BarcodeGenerationResult Failed(string errorMessage) => new()
    {
        Success = false,
        ErrorMessage = errorMessage
    };
}
