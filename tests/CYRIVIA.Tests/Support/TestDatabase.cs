using CYRIVIA.Infrastructure;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace CYRIVIA.Tests.Support;

/// <summary>
/// A fresh, uniquely named PostgreSQL database on the server named by CYRIVIA_TEST_PG, with the
/// services built as the program's start builds them and the schema of the shipped script
/// (CYRIVIA.Infrastructure/Schema/cyrivia.sql), as a new installation makes it.
/// </summary>
public sealed class TestDatabase : IAsyncDisposable
{
    private readonly ServiceProvider _provider;
    private readonly string _serverConnection;
    private readonly string _name;

    public IServiceProvider Services => _provider;
    public IDbContextFactory<CyriviaDbContext> Factory { get; }

    // The program's start sets the same switch: DateTime values are written to PostgreSQL as
    // "timestamp without time zone", whatever their Kind.
    static TestDatabase() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    private TestDatabase(ServiceProvider provider, string serverConnection, string name)
    {
        _provider = provider;
        _serverConnection = serverConnection;
        _name = name;
        Factory = provider.GetRequiredService<IDbContextFactory<CyriviaDbContext>>();
    }

    private static readonly SemaphoreSlim TemplateLock = new(1, 1);
    private static string? _template;

    /// <param name="configure">Kayıtlar AddInfrastructure'dan sonra eklenir (App'in kendi kayıtları gibi).</param>
    public static async Task<TestDatabase> CreateAsync(Action<IServiceCollection>? configure = null)
    {
        var server = Environment.GetEnvironmentVariable("CYRIVIA_TEST_PG");
        if (string.IsNullOrWhiteSpace(server))
            server = "Host=localhost;Port=5432;Username=postgres;Password=postgres";
        var name = "cyrivia_test_" + Guid.NewGuid().ToString("N");
        var template = await TemplateAsync(server);
        await ExecuteAsync(server, $"CREATE DATABASE \"{name}\" TEMPLATE \"{template}\"");
        return Build(server, name, configure);
    }

    private static TestDatabase Build(string server, string name, Action<IServiceCollection>? configure)
    {
        var connection = new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:DefaultConnection"] = connection,
                ["Database:Provider"] = "PostgreSql",
            })
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddInfrastructure(configuration);
        configure?.Invoke(services);
        return new TestDatabase(services.BuildServiceProvider(), server, name);
    }

    /// <summary>The schema script that ships with the program.</summary>
    public static string SchemaScriptPath
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir!.FullName, "CYRIVIA.sln"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "CYRIVIA.Infrastructure", "Schema", "cyrivia.sql");
        }
    }

    // The schema script is run once per run, in a template database; each test's database is a
    // copy of it. The template is dropped when the run ends.
    private static async Task<string> TemplateAsync(string server)
    {
        await TemplateLock.WaitAsync();
        try
        {
            if (_template != null) return _template;
            var name = "cyrivia_template_" + Guid.NewGuid().ToString("N");
            await ExecuteAsync(server, $"CREATE DATABASE \"{name}\"");
            await ExecuteAsync(new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString,
                await File.ReadAllTextAsync(SchemaScriptPath));
            NpgsqlConnection.ClearAllPools();
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                ExecuteAsync(server, $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)").GetAwaiter().GetResult();
            return _template = name;
        }
        finally
        {
            TemplateLock.Release();
        }
    }

    private static async Task ExecuteAsync(string server, string sql)
    {
        await using var conn = new NpgsqlConnection(server);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _provider.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await ExecuteAsync(_serverConnection, $"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");
    }
}
