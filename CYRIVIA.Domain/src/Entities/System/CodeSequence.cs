/*
 * Keeps a configurable document-number counter and builds codes from it. GenerateNextNumber first
 * applies any yearly or monthly reset, then advances CurrentNumber and formats it. Because it
 * changes the entity's state, the caller has to save the entity for the new counter to last.
 * PeekNextNumber only formats the following value and leaves the counter alone.
 */
namespace CYRIVIA.Domain.Entities.System;

/// <summary>Otomatik Kodlama Yapısı (Otomatik Kodlar)</summary>
public class CodeSequence : AuditableEntity
{
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string? DocumentType { get; set; }
    
    // Format ayarları
    public string? Prefix { get; set; }
    public string? Suffix { get; set; }
    public int NumberLength { get; set; } = 4;
    public int CurrentNumber { get; set; } = 0;
    public int IncrementBy { get; set; } = 1;
    
    // Yılda, Aybaşına sıfırlama
    public bool ResetOnYear { get; set; } = false;
    public bool ResetOnMonth { get; set; } = false;
    public bool IncludeYear { get; set; } = false;
    public bool IncludeMonth { get; set; } = false;
    
    // Son sıfırlama tarihi
    public int? LastResetYear { get; set; }
    public int? LastResetMonth { get; set; }
    
    public bool IsDefault { get; set; } = false;
    public int Priority { get; set; } = 0;
    
    /// <summary>
    /// The reset has to run before the increment, so the first code of a new period comes out as
    /// IncrementBy (for example 1), not as the old counter plus one.
    /// </summary>
    public string GenerateNextNumber()
    {
        CheckAndResetIfNeeded();
        CurrentNumber += IncrementBy;
        return FormatNumber(CurrentNumber);
    }
    
    /// <summary>
    /// Reads without changing state and skips the reset check, so the preview is always built from
    /// the stored CurrentNumber.
    /// </summary>
    public string PeekNextNumber()
    {
        var next = CurrentNumber + IncrementBy;
        return FormatNumber(next);
    }
    
    private string FormatNumber(int number)
    {
        // PadLeft only widens: with NumberLength 4, the value 42 becomes "0042", but 12345 stays
        // five digits.
        var numberPart = number.ToString().PadLeft(NumberLength, '0');
        var parts = new List<string>();
        
        if (!string.IsNullOrEmpty(Prefix))
            parts.Add(Prefix);
            
        if (IncludeYear)
            parts.Add(DateTime.Now.Year.ToString());
            
        if (IncludeMonth)
            parts.Add(DateTime.Now.Month.ToString("D2"));
            
        parts.Add(numberPart);
        
        if (!string.IsNullOrEmpty(Suffix))
            parts.Add(Suffix);
            
        return string.Join("", parts);
    }
    
    /// <summary>
    /// A null LastResetYear never equals the current year, so the first call with either flag set
    /// resets the counter to 0. A yearly reset also records the month, so the monthly branch does
    /// not run in that same call.
    /// </summary>
    private void CheckAndResetIfNeeded()
    {
        var now = DateTime.Now;
        
        if (ResetOnYear && LastResetYear != now.Year)
        {
            CurrentNumber = 0;
            LastResetYear = now.Year;
            LastResetMonth = now.Month;
        }
        else if (ResetOnMonth && (LastResetYear != now.Year || LastResetMonth != now.Month))
        {
            CurrentNumber = 0;
            LastResetYear = now.Year;
            LastResetMonth = now.Month;
        }
    }
}
