namespace CYRIVIA.Infrastructure.Pdks.Entities;

/// <summary>
/// PDKS personel tipi Enum'u
/// </summary>
public enum PdksEmployeeType
{
    /// <summary>
    /// Zero is Unknown, so an unassigned field defaults to it.
    /// </summary>
    Unknown = 0,
    Production = 1,
    Office = 2,
    Other = 3,
    WhiteCollar = Office,
    BlueCollar = Production
}
