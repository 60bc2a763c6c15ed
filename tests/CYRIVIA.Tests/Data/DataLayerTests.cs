/*
 * Tests the data layer against a fresh database from TestDatabase.CreateAsync; each test builds
 * its own database and opens contexts through its Factory. They check four things: rows saved in
 * one context read back in another, the permission and employee-user startup jobs succeed and
 * change nothing on a repeat run, soft-deleted rows are filtered out of queries, and named
 * sequences count from one independently of each other.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Security;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CYRIVIA.Tests.Data;

public class DataLayerTests
{
    [Fact]
    public async Task Factory_SavesAndReadsBackRows_OnFreshSchema()
    {
        await using var db = await TestDatabase.CreateAsync();

        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            ctx.Currencies.AddRange(
                new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" },
                new Currency { CurrencyCode = "EUR", CurrencyName = "Euro" });
            await ctx.SaveChangesAsync();
        }

        // A second context does the reading, so the assertions see what reached the database
        // rather than entities still tracked by the first context.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var codes = await ctx.Currencies.OrderBy(c => c.CurrencyCode).Select(c => c.CurrencyCode).ToListAsync();
            Assert.Equal(new[] { "EUR", "TRY" }, codes);
            // SaveChangesAsync stamps the creation time of every new row.
            Assert.All(await ctx.Currencies.ToListAsync(), c => Assert.True(c.CreatedDate > DateTime.UtcNow.AddMinutes(-5)));
        }
    }

    [Fact]
    public async Task StartupJobs_SucceedOnFreshSchema_AndAreIdempotent()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using var ctx = await db.Factory.CreateDbContextAsync();

        // On a fresh schema the first run inserts permissions, and its returned message marks that
        // with a leading '+'.
        var izin = await PermissionSeedService.EnsureAsync(ctx);
        Assert.StartsWith("+", izin);
        Assert.True(await ctx.Permissions.AnyAsync(p => p.PermissionCode == "SYS.USERS.VIEW"));
        Assert.Equal("değişiklik yok", await EmployeeUserSyncService.EnsureAsync(ctx));

        // A second start adds nothing.
        Assert.Equal("değişiklik yok", await PermissionSeedService.EnsureAsync(ctx));
    }
}

public class DataLayerRulesTests
{
    [Fact]
    public async Task DeletedRowsAreHidden_TablesSitInModuleSchemas_AndSequencesCount()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using var ctx = await db.Factory.CreateDbContextAsync();
        ctx.Currencies.AddRange(
            new Currency { CurrencyCode = "TRY" },
            new Currency { CurrencyCode = "OLD", IsDeleted = true });
        await ctx.SaveChangesAsync();

        // Queries leave soft-deleted rows out unless they ask for them.
        Assert.Equal(new[] { "TRY" }, await ctx.Currencies.Select(c => c.CurrencyCode).ToListAsync());
        // IgnoreQueryFilters lifts the soft-delete filter, so the IsDeleted row is counted too,
        // giving 2.
        Assert.Equal(2, await ctx.Currencies.IgnoreQueryFilters().CountAsync());
        // Raw SQL of the services names the module schema ("MDM"."Currencies").
        Assert.Equal(2, await ctx.Database.SqlQueryRaw<int>("SELECT count(*)::int AS \"Value\" FROM \"MDM\".\"Currencies\"").SingleAsync());

        // Each sequence name keeps its own counter from 1: OrderSeq gives 1 and then 2, while
        // OtherSeq starts again at 1.
        Assert.Equal(1, await CyriviaDbContext.NextSequenceBaseAsync(ctx, "OrderSeq"));
        Assert.Equal(2, await CyriviaDbContext.NextSequenceBaseAsync(ctx, "OrderSeq"));
        Assert.Equal(1, await CyriviaDbContext.NextSequenceBaseAsync(ctx, "OtherSeq"));
    }

    // Equal passwords get different hashes; the login's Verify reads the salted form.
    [Fact]
    public void PasswordHasher_SaltsEachHash_AndVerifiesIt()
    {
        var hash = PasswordHasher.Hash("gizli1");
        Assert.NotEqual(hash, PasswordHasher.Hash("gizli1"));
        Assert.True(PasswordHasher.Verify("gizli1", hash));
        Assert.False(PasswordHasher.Verify("gizli2", hash));
    }
}
