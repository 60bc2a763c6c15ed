/*
 * Holds the outcome of a seeding run: success with counts and a per-prefix maximum-sequence map,
 * or failure with an error message; each static factory fills only its own fields.
 */
namespace CYRIVIA.Application.Interfaces.MDM;

public class Valretor2013SeedResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; }
    public int TotalBarcodesFound { get; set; }
    public int PrefixesUpdated { get; set; }
    public int ConfigsCreated { get; set; }
    public int ConfigsUpdated { get; set; }

    /// <summary>
    /// Assigns the caller's dictionary reference in place of the empty default, so passing null
    /// leaves PrefixMaxSequences null.
    /// </summary>
    public static Valretor2013SeedResult Succeeded(int totalBarcodes, int prefixesUpdated,
        int configsCreated, int configsUpdated,
        Dictionary<string, int> maxSequences) =>
        new()
        {
            Success = true,
            TotalBarcodesFound = totalBarcodes,
            PrefixesUpdated = prefixesUpdated,
            ConfigsCreated = configsCreated,
            ConfigsUpdated = configsUpdated,
            PrefixMaxSequences = maxSequences
        };

    /// <summary>
    /// Counts stay zero and PrefixMaxSequences keeps its empty initializer.
    /// </summary>
    public static Valretor2013SeedResult Failed(string errorMessage) =>
        new()
        {
            Success = false,
            ErrorMessage = errorMessage
        };

    public Dictionary<string, int> PrefixMaxSequences { get; set; } = new Dictionary<string, int>();

    public Valretor2013SeedResult() { }
}
