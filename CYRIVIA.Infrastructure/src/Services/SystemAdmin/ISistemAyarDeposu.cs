using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.SystemAdmin;

/// <summary>
/// Sistem Ayarları deposu — ayar değerlerini okuma/yazma ve önbellekte tutma katmanı.
/// </summary>
public interface ISistemAyarDeposu
{
    /// <summary>Senkron — yalnız önbellekten okur.</summary>
    string? Onbellekten(string anahtar);

    /// <summary>Ayar değerini okur.</summary>
    Task<string?> OkuAsync(string anahtar, CancellationToken ct = default);

    /// <summary>Ayar değerini yazar; başarı durumunu döner.</summary>
    Task<bool> YazAsync(string anahtar, string? deger, SistemAyarYazimBilgisi bilgi, CancellationToken ct = default);

    /// <summary>Önbelleği (verilen anahtar için ya da tümünü) boşaltır.</summary>
    void OnbellegiBosalt(string? anahtar = null);
}
