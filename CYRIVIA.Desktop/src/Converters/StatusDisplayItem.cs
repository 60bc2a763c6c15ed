namespace CYRIVIA.Desktop.Converters;

/// <summary>
/// A choice of a filter or status combo box: the stored value (an enum's name, or a code) and the
/// text shown. The "all" entry has an empty value.
/// </summary>
public class StatusDisplayItem
{
    public StatusDisplayItem(string value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public string Value { get; }
    public string DisplayName { get; }

    public override string ToString() => DisplayName;

    /// <summary>One item per enum value: its name and its Description text.</summary>
    public static StatusDisplayItem[] GetEnumDisplayItems<T>() where T : struct, Enum
        => Enum.GetValues<T>().Select(v => new StatusDisplayItem(v.ToString(), v.GetDescription())).ToArray();

    /// <summary>The enum's items after an "all" entry with an empty value.</summary>
    public static StatusDisplayItem[] GetEnumDisplayItemsWithAll<T>(string allText) where T : struct, Enum
        => GetEnumDisplayItems<T>().Prepend(new StatusDisplayItem(string.Empty, allText)).ToArray();
}
