using System.Windows.Controls;

namespace CYRIVIA.Desktop.Models;

/// <summary>
/// One entry of the main menu, as the menu search lists it. Key is the name of the screen's view
/// model; NavigateAction opens the screen.
/// </summary>
public class MenuItemInfo
{
    public string? Key { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    /// <summary>Empty: every signed-in user sees the entry.</summary>
    public string RequiredPermissionCode { get; set; } = string.Empty;
    public Action? NavigateAction { get; set; }
    /// <summary>The sidebar element of the entry, when the menu knows it.</summary>
    public ContentControl? AssociatedContentControl { get; set; }

    public string DisplayName => Name;
}

/// <summary>A menu entry the user marked as favourite, in the user's order.</summary>
public class FavoriteMenuItem
{
    public string MenuItemKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
