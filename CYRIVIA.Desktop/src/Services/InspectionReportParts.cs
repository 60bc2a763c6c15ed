namespace CYRIVIA.Desktop.Services;

/// <summary>Muayene raporunun ölçüm parametresi satırı.</summary>
public class InspectionReportParam
{
    public string ParameterName { get; set; } = "";
    public bool IsCcp { get; set; }
    public string RangeText { get; set; } = "";
    public string ActualText { get; set; } = "";
    public string DeviationText { get; set; } = "";
    public string StatusText { get; set; } = "";
    /// <summary>"Ok", "Out" ya da başka bir değer (gri gösterilir).</summary>
    public string? StatusKind { get; set; }
}

/// <summary>Muayene raporuna eklenen fotoğraf.</summary>
public class InspectionReportPhoto
{
    public byte[] Bytes { get; set; } = [];
    public string Aciklama { get; set; } = "";
}
