namespace CYRIVIA.Desktop.Helpers;

/// <summary>Period preferences of the screens.</summary>
public static class UserPreferences
{
    /// <summary>First month of the fiscal year (1 = January, as TarihAraligi.MaliYilBasi takes it).</summary>
    public static int FiscalYearStartMonth { get; set; } = 1;
}
