using CYRIVIA.Domain.Entities.System;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Girişli kullanıcının departmanını tek kaynaktan çözer.
/// Öncelik sırası: (1) kullanıcıya bağlı çalışanın departmanı → (2) geçerli rolünde atanmış departman →
/// (3) geriye dönük uyumluluk: departman bulunamazsa ilk aktif departman varsayılır.
/// </summary>
public static class KullaniciDepartmanCozucu
{
    /// <summary>Yalnız kişisel departman (çalışan veya rol ataması) — varsayılan dönüşümü yok; bulunamazsa null.</summary>
    public static async Task<int?> KisiselAsync(CyriviaDbContext ctx, int userId, CancellationToken ct = default)
    {
        // 1) Kullanıcının bağlı çalışanının departmanı
        var employeeId = await ctx.Users.AsNoTracking()
            .Where(u => u.Id == userId && u.EmployeeId != null)
            .Select(u => u.EmployeeId)
            .FirstOrDefaultAsync(ct);
        // A user with no linked employee skips straight to the role lookup.
        if (employeeId != null)
        {
            // Soft-deleted employees are ignored, so a deleted employee record falls through to
            // the role-based department.
            var id = await ctx.Employees.AsNoTracking()
                .Where(e => e.Id == employeeId && e.DepartmentId != null && !e.IsDeleted)
                .Select(e => e.DepartmentId)
                .FirstOrDefaultAsync(ct);
            if (id != null) return id.Value;
        }

        // 2) Geçerli rolünde atanmış departman (en yüksek yetkili geçerli atama)
        var simdi = DateTime.UtcNow;
        // Only assignments active now and inside their validity window count; ordering by
        // RoleLevel then Role.Id makes the pick deterministic when several roles carry a
        // department.
        var rolDepId = await ctx.UserRoles.AsNoTracking()
            .Where(ur => ur.UserId == userId && ur.IsActive && !ur.IsDeleted
                         && ur.Role.IsActive && !ur.Role.IsDeleted
                         && ur.ValidFrom <= simdi && (ur.ValidTo == null || ur.ValidTo > simdi)
                         && ur.Role.DepartmentId != null)
            .OrderBy(ur => ur.Role.RoleLevel).ThenBy(ur => ur.Role.Id)
            .Select(ur => ur.Role.DepartmentId)
            .FirstOrDefaultAsync(ct);
        // Null here means neither source gave a department; callers needing a value use
        // TalepIcinAsync.
        return rolDepId;
    }

    /// <summary>Talep/iş süreçleri için departman (kişisel departman yoksa ilk aktif departmana düşer).</summary>
    public static async Task<int> TalepIcinAsync(CyriviaDbContext ctx, int userId, CancellationToken ct = default)
    {
        var kisisel = await KisiselAsync(ctx, userId, ct);
        if (kisisel != null) return kisisel.Value;
        // Falls back to the lowest-id active department; with no active departments this yields 0,
        // not null.
        return await ctx.Departments.AsNoTracking()
            .Where(dep => dep.IsActive && !dep.IsDeleted)
            .OrderBy(dep => dep.Id)
            .Select(dep => dep.Id)
            .FirstOrDefaultAsync(ct);
    }
}
