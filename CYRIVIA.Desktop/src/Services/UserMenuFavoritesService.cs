/*
 * Holds the signed-in user's favourite menu entries in one observable collection and mirrors it to
 * a per-user JSON file under local application data. LoadAsync fills the collection from the file,
 * sorted by SortOrder. Toggle, remove and move all edit the collection in place and then call
 * KaydetAsync, which renumbers SortOrder from position and rewrites the whole file. The file name
 * is resolved from the current user on every call, so LoadAsync must run again after the user
 * changes. Otherwise the next save writes the previous user's list into the new user's file.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CYRIVIA.Desktop.Models;

namespace CYRIVIA.Desktop.Services;

/// <summary>The signed-in user's favourite menu entries, in the user's order.</summary>
public interface IUserMenuFavoritesService
{
    /// <summary>The loaded favourites; every change below edits this same collection, so a view
    /// bound to it follows.</summary>
    ObservableCollection<FavoriteMenuItem> Favorites { get; }

    /// <summary>Reads the signed-in user's favourites into Favorites.</summary>
    Task LoadAsync();

    /// <summary>
    /// Returns a snapshot copy, so later changes to Favorites do not show up in the returned list.
    /// </summary>
    Task<IReadOnlyList<FavoriteMenuItem>> GetFavoritesAsync();

    /// <summary>Adds the entry at the end, or removes it when it is already a favourite.</summary>
    Task ToggleFavoriteAsync(string menuItemKey, string? title);

    Task RemoveFavoriteAsync(string menuItemKey);

    Task MoveFavoriteUpAsync(string menuItemKey);

    Task MoveFavoriteDownAsync(string menuItemKey);
}

/// <summary>
/// Keeps each user's favourites in a file of the user's profile
/// (%LOCALAPPDATA%\CYRIVIA\favoriler_{userId}.json).
/// </summary>
public class UserMenuFavoritesService : IUserMenuFavoritesService
{
    /// <summary>
    /// Folder shared by all users' favourite files.
    /// </summary>
    private static readonly string Klasor = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRIVIA");

    /// <summary>
    /// IAuthService is looked up from this provider at each call rather than injected, so the
    /// current user is read fresh every time.
    /// </summary>
    private readonly IServiceProvider _services;

    public UserMenuFavoritesService(IServiceProvider services)
    {
        _services = services;
    }

    private string DosyaYolu()
    {
        // With no auth service or no signed-in user the id is 0, so all such sessions share
        // favoriler_0.json.
        var userId = (_services.GetService(typeof(IAuthService)) as IAuthService)?.CurrentUser?.Id ?? 0;
        return Path.Combine(Klasor, $"favoriler_{userId}.json");
    }

    public ObservableCollection<FavoriteMenuItem> Favorites { get; } = new();

    public Task LoadAsync()
    {
        List<FavoriteMenuItem> liste;
        try
        {
            var yol = DosyaYolu();
            // A missing file, or JSON that deserializes to null, gives an empty list.
            liste = File.Exists(yol)
                ? JsonSerializer.Deserialize<List<FavoriteMenuItem>>(File.ReadAllText(yol)) ?? new()
                : new();
        }
        catch
        {
            // Any read or parse failure, such as malformed JSON, also gives an empty list. The bad
            // file stays on disk until the next save overwrites it.
            liste = new();
        }
        // The same collection instance is cleared and refilled, so views bound to Favorites keep
        // working.
        Favorites.Clear();
        // Items are added in ascending SortOrder. OrderBy is stable, so equal values keep file
        // order.
        foreach (var f in liste.OrderBy(f => f.SortOrder)) Favorites.Add(f);
        // All work above is synchronous. The returned task is already complete.
        return Task.CompletedTask;
    }

    private Task KaydetAsync()
    {
        // SortOrder is rewritten from position before saving. For example, removing the middle of
        // 0, 1, 2 leaves 0, 1.
        for (var i = 0; i < Favorites.Count; i++) Favorites[i].SortOrder = i;
        Directory.CreateDirectory(Klasor);
        // The whole list is written each time. Failures are not caught here and reach the caller.
        return File.WriteAllTextAsync(DosyaYolu(), JsonSerializer.Serialize(Favorites.ToList()));
    }

    public Task<IReadOnlyList<FavoriteMenuItem>> GetFavoritesAsync()
        => Task.FromResult<IReadOnlyList<FavoriteMenuItem>>(Favorites.ToList());

    public Task ToggleFavoriteAsync(string menuItemKey, string? title)
    {
        // Keys are compared with ordinal string equality, and only the first match is used.
        var mevcut = Favorites.FirstOrDefault(f => f.MenuItemKey == menuItemKey);
        if (mevcut != null) Favorites.Remove(mevcut);
        else Favorites.Add(new FavoriteMenuItem { MenuItemKey = menuItemKey, Title = title ?? menuItemKey });
        return KaydetAsync();
    }

    public Task RemoveFavoriteAsync(string menuItemKey)
    {
        var mevcut = Favorites.FirstOrDefault(f => f.MenuItemKey == menuItemKey);
        // An unknown key changes nothing and writes nothing.
        if (mevcut == null) return Task.CompletedTask;
        Favorites.Remove(mevcut);
        return KaydetAsync();
    }

    public Task MoveFavoriteUpAsync(string menuItemKey) => TasiAsync(menuItemKey, -1);

    public Task MoveFavoriteDownAsync(string menuItemKey) => TasiAsync(menuItemKey, +1);

    private Task TasiAsync(string menuItemKey, int yon)
    {
        // The collection is copied to a List because ObservableCollection has no FindIndex. The
        // result is -1 when the key is absent.
        var i = Favorites.ToList().FindIndex(f => f.MenuItemKey == menuItemKey);
        var j = i + yon;
        // A missing key or a move past either end is ignored. For example, moving the first item
        // up gives i=0, j=-1, so nothing changes and nothing is saved.
        if (i < 0 || j < 0 || j >= Favorites.Count) return Task.CompletedTask;
        // Move raises a single Move notification, so a bound list reorders in place.
        Favorites.Move(i, j);
        return KaydetAsync();
    }
}
