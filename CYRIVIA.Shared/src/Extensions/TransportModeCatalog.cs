using System.Collections.Generic;

namespace CYRIVIA.Shared.Extensions;

/// <summary>
/// Maps human-readable transport mode labels to UBL transport mode codes.
/// </summary>
public static class TransportModeCatalog
{
    public static readonly IReadOnlyList<string> Labels = new[]
    {
        "Denizyolu", "Karayolu", "Havayolu", "Demiryolu", "Posta"
    };

    /// <summary>
    /// Matches full labels and their short stems, ignoring case. Anything else, including null,
    /// gives null. The codes do not follow the order of Labels.
    /// </summary>
    public static string? ToCode(string? label) => label?.Trim().ToLowerInvariant() switch
    {
        "denizyolu" or "deniz" => "1",
        "demiryolu" or "demir" => "2",
        "karayolu" or "kara" => "3",
        "havayolu" or "hava" => "4",
        "posta" => "5",
        _ => null
    };
}
