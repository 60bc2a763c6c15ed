/*
 * Finds or creates one ClientMachines row per source and client-key pair on each login, then
 * refreshes its profile and counters. It saves at once and returns the persisted, tracked entity.
 */
namespace CYRIVIA.Infrastructure.Services.SystemAdmin;

using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

/// <summary>İstemci makine kaydı — her başarılı girişte makinenin profilini (ClientMachines) günceller.</summary>
public static class ClientMachineTracker
{
    /// <summary>
    /// Kaynak + istemci anahtarı ile makineyi bulur (yoksa ekler); son giriş bilgisini yazar ve
    /// giriş sayacını bir artırır.
    /// </summary>
    public static async Task<ClientMachine> RecordLoginAsync(CyriviaDbContext ctx, string source, string clientKey,
        string? machineName, string? deviceModel, string? osVersion, string? appVersion,
        int? userId, string? username, string? windowsUser, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // Soft-deleted rows are ignored. A machine whose row was deleted gets a fresh row, with a
        // new FirstSeenAt and a LoginCount that starts again at one.
        var m = await ctx.ClientMachines.FirstOrDefaultAsync(c => c.Source == source && c.ClientKey == clientKey && !c.IsDeleted, ct);
        if (m == null)
        {
            m = new ClientMachine { Source = source, ClientKey = clientKey, FirstSeenAt = now, CreatedDate = now };
            ctx.ClientMachines.Add(m);
        }
        // A profile field keeps its stored value when the caller passes null. The last-user fields
        // below are overwritten even with null.
        m.MachineName = machineName ?? m.MachineName;
        m.DeviceModel = deviceModel ?? m.DeviceModel;
        m.OsVersion = osVersion ?? m.OsVersion;
        m.AppVersion = appVersion ?? m.AppVersion;
        m.WindowsUser = windowsUser ?? m.WindowsUser;
        m.LastUserId = userId;
        m.LastUsername = username;
        m.LastLoginAt = now;
        m.LastSeenAt = now;
        m.LoginCount++;
        m.ModifiedDate = now;
        await ctx.SaveChangesAsync(ct);
        return m;
    }
}
