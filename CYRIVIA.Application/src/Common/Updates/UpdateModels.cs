using System.Text.Json.Serialization;

namespace CYRIVIA.Application.Common.Updates;

/// <summary>How urgent an update is. Mandatory updates cannot be skipped.</summary>
public enum UpdateSeverity
{
    Normal,
    Important,
    Critical,
    Mandatory,
}

/// <summary>The update server's version.json.</summary>
public class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "0.0.0";
    [JsonPropertyName("minimumVersion")] public string? MinimumVersion { get; set; }
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = string.Empty;
    [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; set; }
    [JsonPropertyName("releaseDate")] public string? ReleaseDate { get; set; }
    [JsonPropertyName("fileSize")] public long FileSize { get; set; }
    [JsonPropertyName("checksum")] public string? Checksum { get; set; }
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    /// <summary>"normal", "important" or "critical"; anything else counts as normal.</summary>
    [JsonPropertyName("severity")] public string? Severity { get; set; }

    public UpdateSeverity ResolveSeverity() => Severity?.Trim().ToLowerInvariant() switch
    {
        "critical" => UpdateSeverity.Critical,
        "important" => UpdateSeverity.Important,
        "mandatory" => UpdateSeverity.Mandatory,
        _ => UpdateSeverity.Normal,
    };
}

/// <summary>The outcome of asking the update server whether a newer version exists.</summary>
public class UpdateCheckResult
{
    public string CurrentVersion { get; set; } = string.Empty;
    public string? LatestVersion { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public bool IsMandatory { get; set; }
    public UpdateSeverity Severity { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? ReleaseDate { get; set; }
    public long FileSize { get; set; }
    public string Checksum { get; set; } = string.Empty;
    public string? DownloadUrl { get; set; }
    /// <summary>Set when the server could not be reached.</summary>
    public string? ErrorMessage { get; set; }

    public string SeverityText => Severity switch
    {
        UpdateSeverity.Mandatory => "Zorunlu",
        UpdateSeverity.Critical => "Kritik",
        UpdateSeverity.Important => "Önemli",
        _ => "Normal",
    };
}

/// <summary>changelog.json: the releases, newest first.</summary>
public class ChangelogFile
{
    [JsonPropertyName("releases")] public List<ChangelogRelease> Releases { get; set; } = new();
}

public class ChangelogRelease
{
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("changes")] public List<string> Changes { get; set; } = new();
    /// <summary>Marks the release the program runs now (not part of the file).</summary>
    [JsonIgnore] public bool IsCurrent { get; set; }
}
