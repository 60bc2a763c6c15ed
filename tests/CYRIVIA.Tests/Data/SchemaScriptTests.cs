using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CYRIVIA.Tests.Data;

/// <summary>Yeni kurulumun veritabanı: programla gelen şema betiği ve README'deki ilk kullanıcı.</summary>
public class SchemaScriptTests
{
    // The line of the script after which the generated schema ends and the first user begins.
    private const string IlkKullaniciBasligi = "-- İlk kurulum: ADMIN rolü ve ilk kullanıcı";

    [Fact]
    public async Task Shipped_schema_script_is_what_the_model_generates()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var uretilen = ctx.Database.GenerateCreateScript().ReplaceLineEndings("\n").TrimEnd();
        var betik = File.ReadAllText(TestDatabase.SchemaScriptPath).ReplaceLineEndings("\n");
        var kesim = betik.IndexOf(IlkKullaniciBasligi, StringComparison.Ordinal);
        Assert.True(kesim >= 0, $"{TestDatabase.SchemaScriptPath} has no line '{IlkKullaniciBasligi}'.");
        if (betik[..kesim].TrimEnd() == uretilen) return;

        var yeni = Path.Combine(Path.GetTempPath(), "cyrivia-" + Guid.NewGuid().ToString("N") + ".sql");
        File.WriteAllText(yeni, uretilen + "\n\n" + betik[kesim..]);
        Assert.Fail("CYRIVIA.Infrastructure/Schema/cyrivia.sql is not what the model generates now. " +
            $"Regenerate it (schema from GenerateCreateScript, first user kept): cp {yeni} {TestDatabase.SchemaScriptPath}");
    }

    // Test databases are copies of the script's database, so this one is a new installation.
    [Fact]
    public async Task Database_made_from_the_script_lets_the_README_user_log_in()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            await PermissionSeedService.EnsureAsync(ctx);

        var auth = new AuthService(db.Factory);
        Assert.False(await auth.LoginAsync("admin", "yanlis"));
        Assert.True(await auth.LoginAsync("admin", "admin123"));
        var yetki = new AuthorizationService(db.Factory);
        await yetki.LoadPermissionsAsync(auth.CurrentUser!.Id);
        Assert.True(yetki.IsAdmin);
    }
}
