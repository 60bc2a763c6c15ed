namespace CYRIVIA.Infrastructure.Pdks.Entities;

/// <summary>
/// Vardiya tipi — ilk girişten (PdksShiftDetector) ya da atamadan belirlenir.
/// </summary>
public enum PdksShiftType
{
    Unknown = 0,
    Day = 1,
    Evening = 2,
    Night = 3,
    Office = 4
}
