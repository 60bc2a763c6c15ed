namespace CYRIVIA.Desktop.Helpers;

/// <summary>Enum values with their Description texts, for combo boxes.</summary>
public static class EnumHelper
{
    /// <summary>One item per value, in ascending numeric order.</summary>
    public static List<EnumDisplayItem<T>> GetDisplayItems<T>() where T : Enum
        => EnumExtensions.GetDisplayItems<T>().ToList();

    /// <summary>The value's Description attribute, or its name when it has none.</summary>
    public static string GetDescription(Enum value) => value.GetDescription();

    public static string GetDescription<T>(T value) where T : Enum => value.GetDescription();
}
