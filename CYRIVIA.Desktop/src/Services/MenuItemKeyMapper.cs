using CYRIVIA.Desktop.Models;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// The main menu's entries by key (the name of the screen's view model), as MainViewModel builds
/// them. Favourites and the menu search reach their screens through these entries.
/// </summary>
public static class MenuItemKeyMapper
{
    private static IReadOnlyDictionary<string, MenuItemInfo> _items = new Dictionary<string, MenuItemInfo>();

    public static void Register(IReadOnlyDictionary<string, MenuItemInfo> items) => _items = items;

    public static MenuItemInfo? GetInfo(string? key)
        => key != null && _items.TryGetValue(key, out var info) ? info : null;
}
