using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Veritabanı sağlayıcısı genişletmeleri — SQL Server + PostgreSQL agnostik.
///
/// appsettings.json → "Database:Provider": "SqlServer" | "PostgreSql".
/// Yoksa SqlServer varsayılır (geriye uyumluluk).
/// </summary>
public static class CyriviaDbProviderExtensions
{
    /// <summary>
    /// Configuration key, e.g. "Database": { "Provider": "PostgreSql" } in appsettings.json.
    /// </summary>
    public const string ConfigAnahtari = "Database:Provider";

    /// <summary>
    /// Only "PostgreSql" (any letter case) selects PostgreSQL; a missing, empty or misspelled value
    /// silently falls back to SQL Server.
    /// </summary>
    public static CyriviaDbProvider SecilenSaglayici(this IConfiguration config)
    {
        var deger = config[ConfigAnahtari];
        if (string.Equals(deger, "PostgreSql", StringComparison.OrdinalIgnoreCase))
            return CyriviaDbProvider.PostgreSql;
        return CyriviaDbProvider.SqlServer;
    }

    /// <summary>
    /// DbContext options builder'ına seçili provider'ın UseXxx() çağrısını ekler.
    /// Migration assembly attribute'u runtime'da aynı.
    /// </summary>
    public static DbContextOptionsBuilder UseCyriviaDb(
        this DbContextOptionsBuilder options,
        string connectionString,
        CyriviaDbProvider provider)
    {
        // Any enum value other than PostgreSql, including future ones, goes to SQL Server. Both
        // branches keep migrations in the context's assembly, so one migration set is shared by
        // both providers.
        return provider switch
        {
            CyriviaDbProvider.PostgreSql =>
                options.UseNpgsql(connectionString, b =>
                    b.MigrationsAssembly(typeof(CyriviaDbContext).Assembly.FullName)),
            _ => options.UseSqlServer(connectionString, b =>
                b.MigrationsAssembly(typeof(CyriviaDbContext).Assembly.FullName))
        };
    }

    /// <summary>
    /// Generic overload (DbContextOptionsBuilder&lt;CyriviaDbContext&gt;).
    /// </summary>
    public static DbContextOptionsBuilder<CyriviaDbContext> UseCyriviaDb(
        this DbContextOptionsBuilder<CyriviaDbContext> options,
        string connectionString,
        CyriviaDbProvider provider)
    {
        // The cast makes the call resolve to the non-generic overload; without it this method
        // would call itself and recurse.
        UseCyriviaDb(
            (DbContextOptionsBuilder)options,
            connectionString,
            provider);
        return options;
    }
}
