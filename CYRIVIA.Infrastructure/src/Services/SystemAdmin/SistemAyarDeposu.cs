/*
 * Provides a read-through cache over the SystemSettings table, keyed by the setting key. OkuAsync
 * queries the database only on a cache miss and caches the result, including null for a missing
 * key. YazAsync inserts or updates the setting, writes an audit entry in a second save and then
 * refreshes the cache. Onbellekten reads the cache without touching the database, and
 * OnbellegiBosalt drops one key or all of them.
 */
using System.Collections.Concurrent;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.SystemAdmin;

/// <summary>
/// Sistem Ayarları deposu — System.SystemSettings tablosunu okur/yazar, okunan değerleri önbellekte tutar.
/// </summary>
public sealed class SistemAyarDeposu : ISistemAyarDeposu
{
    private readonly IDbContextFactory<CyriviaDbContext> _fabrika;
    /// <summary>
    /// Keys are case-sensitive, and null values are cached too.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> _onbellek = new(StringComparer.Ordinal);

    public SistemAyarDeposu(IDbContextFactory<CyriviaDbContext> fabrika) => _fabrika = fabrika;

    /// <summary>
    /// Returns null both when the key was never loaded and when a cached null is stored for it.
    /// </summary>
    public string? Onbellekten(string anahtar) => _onbellek.TryGetValue(anahtar, out var deger) ? deger : null;

    public async Task<string?> OkuAsync(string anahtar, CancellationToken ct = default)
    {
        // A cached null means a missing setting is not queried again until it is written or
        // cleared.
        if (_onbellek.TryGetValue(anahtar, out var deger)) return deger;
        await using var ctx = await _fabrika.CreateDbContextAsync(ct);
        deger = await ctx.SystemSettings.AsNoTracking()
            .Where(s => s.SettingKey == anahtar && !s.IsDeleted)
            .Select(s => s.SettingValue)
            .FirstOrDefaultAsync(ct);
        _onbellek[anahtar] = deger;
        return deger;
    }

    public async Task<bool> YazAsync(string anahtar, string? deger, SistemAyarYazimBilgisi bilgi, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _fabrika.CreateDbContextAsync(ct);
            // A tracked query, so changes to an existing setting are saved by SaveChangesAsync.
            var ayar = await ctx.SystemSettings.FirstOrDefaultAsync(s => s.SettingKey == anahtar && !s.IsDeleted, ct);
            if (ayar == null)
            {
                ayar = new SystemSetting
                {
                    SettingKey = anahtar,
                    SettingGroup = bilgi.Grup ?? "System",
                    DataType = bilgi.DataType,
                    Description = bilgi.Aciklama,
                    CreatedDate = DateTime.UtcNow,
                    IsActive = true
                };
                ctx.SystemSettings.Add(ayar);
            }
            else
            {
                ayar.ModifiedDate = DateTime.UtcNow;
                if (bilgi.Aciklama != null) ayar.Description = bilgi.Aciklama;
            }
            ayar.SettingValue = deger;
            // The first save gives a new setting its Id, which the audit entry then needs.
            await ctx.SaveChangesAsync(ct);
            // Günlük satırı ayarla aynı context'te, ayrı bir kayıtla yazılır (ayar Id'si artık belli).
            ctx.Denetle(bilgi.Modul, bilgi.Islem, "SystemSettings", ayar.Id, bilgi.IzOzeti, anahtar, bilgi.Onem);
            // If this second save fails, the setting is already stored, yet the method returns
            // false and the cache is not updated.
            await ctx.SaveChangesAsync(ct);
            _onbellek[anahtar] = deger;
            return true;
        }
        catch (Exception)
        {
            // Any exception gives false and leaves the cache untouched.
            return false;
        }
    }

    public void OnbellegiBosalt(string? anahtar = null)
    {
        // A null key clears every entry.
        if (anahtar == null) _onbellek.Clear();
        else _onbellek.TryRemove(anahtar, out _);
    }
}
