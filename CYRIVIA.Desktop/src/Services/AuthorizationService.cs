using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// The signed-in user's permissions, loaded once after login from the user's active roles.
/// Members of the ADMIN role may do everything.
/// </summary>
public interface IAuthorizationService
{
    bool IsAdmin { get; }

    /// <summary>True when the last load could not read the database; the user then holds no
    /// permission until the next login.</summary>
    bool YuklemeBasarisiz { get; }

    Task LoadPermissionsAsync(int userId);

    /// <summary>True when one of the user's roles grants the permission code.</summary>
    bool HasPermission(string permissionCode);

    bool CanView(string permissionCode);

    bool CanCreate(string permissionCode);

    bool CanEdit(string permissionCode);

    bool CanApprove(string permissionCode);
}

public class AuthorizationService : IAuthorizationService
{
    private const string AdminRoleCode = "ADMIN";

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>Per permission code, the rights granted by any of the user's roles.</summary>
    private Dictionary<string, Hak> _haklar = new(StringComparer.OrdinalIgnoreCase);

    private sealed record Hak(bool Read, bool Create, bool Update, bool Approve);

    public AuthorizationService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public bool IsAdmin { get; private set; }

    public bool YuklemeBasarisiz { get; private set; }

    public async Task LoadPermissionsAsync(int userId)
    {
        try
        {
            await YukleAsync(userId);
            YuklemeBasarisiz = false;
        }
        catch (Exception ex)
        {
            // The main window still opens; every permission check answers no.
            System.Diagnostics.Trace.WriteLine($"[YETKI] yetkiler yüklenemedi: {ex.Message}");
            _haklar = new(StringComparer.OrdinalIgnoreCase);
            IsAdmin = false;
            YuklemeBasarisiz = true;
        }
    }

    private async Task YukleAsync(int userId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var roller = await context.UserRoles.AsNoTracking()
            .Where(ur => ur.UserId == userId && ur.IsActive)
            .Select(ur => new { ur.RoleId, ur.Role.RoleCode })
            .ToListAsync();
        var roleIds = roller.Select(r => r.RoleId).Distinct().ToList();

        var satirlar = await context.RolePermissions.AsNoTracking()
            .Where(rp => roleIds.Contains(rp.RoleId) && rp.IsActive)
            .Select(rp => new
            {
                rp.Permission.PermissionCode,
                rp.CanRead,
                rp.CanCreate,
                rp.CanUpdate,
                rp.CanApprove,
            })
            .ToListAsync();

        // Several roles may grant the same code; their rights add up.
        _haklar = satirlar
            .Where(s => !string.IsNullOrEmpty(s.PermissionCode))
            .GroupBy(s => s.PermissionCode!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => new Hak(g.Any(s => s.CanRead), g.Any(s => s.CanCreate), g.Any(s => s.CanUpdate), g.Any(s => s.CanApprove)),
                StringComparer.OrdinalIgnoreCase);
        IsAdmin = roller.Any(r => string.Equals(r.RoleCode, AdminRoleCode, StringComparison.OrdinalIgnoreCase));
    }

    public bool HasPermission(string permissionCode)
        => IsAdmin || (!string.IsNullOrEmpty(permissionCode) && _haklar.ContainsKey(permissionCode));

    public bool CanView(string permissionCode)
        => IsAdmin || (_haklar.TryGetValue(permissionCode, out var h) && h.Read);

    public bool CanCreate(string permissionCode)
        => IsAdmin || (_haklar.TryGetValue(permissionCode, out var h) && h.Create);

    public bool CanEdit(string permissionCode)
        => IsAdmin || (_haklar.TryGetValue(permissionCode, out var h) && h.Update);

    public bool CanApprove(string permissionCode)
        => IsAdmin || (_haklar.TryGetValue(permissionCode, out var h) && h.Approve);
}
