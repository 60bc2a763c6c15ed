/*
 * Seeds the permissions into a fresh database and puts the seeded codes into a case-insensitive
 * set. It then uses reflection to gather the codes the desktop asks for: menu entries come from
 * calling the private InitializeMenuSearch on a MainViewModel whose constructor never ran, and
 * pages come from every concrete PageViewModel subclass. All mismatches are collected into one
 * list, so a single failure reports every code that is not seeded and every page whose code
 * differs from its menu entry.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using CYRIVIA.Desktop.Models;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CYRIVIA.Tests.Data;

/// <summary>Menü girişlerinin ve sayfaların istediği izin kodları açılışta eklenen izinlerle buluşur.</summary>
public class PermissionCodeTests
{
    [Fact]
    public async Task Every_menu_and_page_permission_code_is_seeded_and_pages_ask_for_their_menu_code()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using var ctx = await db.Factory.CreateDbContextAsync();
        await PermissionSeedService.EnsureAsync(ctx);
        var ekli = (await ctx.Permissions.Select(p => p.PermissionCode).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Menü girişleri: MainViewModel'in kurduğu katalog (yapıcısı çalıştırılmadan).
        var ana = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        // The test depends on the private names InitializeMenuSearch and _allMenuItems; if either
        // is renamed, reflection returns null and the null-forgiving access fails with a
        // NullReferenceException instead of a clear assertion.
        typeof(MainViewModel).GetMethod("InitializeMenuSearch", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(ana, null);
        var menu = (List<MenuItemInfo>)typeof(MainViewModel).GetField("_allMenuItems", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ana)!;

        // Sayfalar: masaüstü derlemesindeki her PageViewModel'in istediği kod.
        Type?[] tipler;
        // When some types fail to load, ex.Types still holds the loaded ones, with null in place
        // of each failure; the "t is { ... }" pattern below drops those nulls.
        try { tipler = typeof(PageViewModel).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { tipler = ex.Types; }
        // RequiredPermissionCode is read from an instance whose constructor never ran, so a page
        // that sets the code only in its constructor or in a property initializer yields null and
        // is skipped by the empty checks. Keys are class names, so two page classes with the same
        // name in different namespaces would make ToDictionary throw.
        var sayfalar = tipler.Where(t => t is { IsAbstract: false, ContainsGenericParameters: false } && t.IsSubclassOf(typeof(PageViewModel)))
            .ToDictionary(t => t!.Name, t => ((PageViewModel)RuntimeHelpers.GetUninitializedObject(t!)).RequiredPermissionCode);

        var hatalar = new List<string>();
        foreach (var m in menu.Where(m => m.RequiredPermissionCode != "" && !ekli.Contains(m.RequiredPermissionCode)))
            hatalar.Add($"menü {m.Key}: {m.RequiredPermissionCode} eklenmiyor");
        foreach (var (ad, kod) in sayfalar.Where(s => !string.IsNullOrEmpty(s.Value) && !ekli.Contains(s.Value)))
            hatalar.Add($"sayfa {ad}: {kod} eklenmiyor");
        // A menu entry is paired with a page when its Key equals the page class name; empty codes
        // on either side are not compared.
        foreach (var m in menu.Where(m => m.RequiredPermissionCode != "" && sayfalar.ContainsKey(m.Key!)))
            if (!string.IsNullOrEmpty(sayfalar[m.Key!]) && sayfalar[m.Key!] != m.RequiredPermissionCode)
                hatalar.Add($"sayfa {m.Key}: {sayfalar[m.Key!]}, menü girişi {m.RequiredPermissionCode}");
        // The lower bounds guard against reflection finding almost nothing, which would leave the
        // error list empty and let the test pass on no data.
        Assert.True(menu.Count > 150 && sayfalar.Count > 150, $"{menu.Count} menü girişi, {sayfalar.Count} sayfa");
        Assert.True(hatalar.Count == 0, string.Join("\n", hatalar));
    }
}
