/*
 * Decides which menu screens a role sees by editing only the CanRead flag of permissions whose
 * code ends in ".VIEW". Selecting a role rebuilds the sections from the permissions and that
 * role's permission rows, grouped by the code prefix before the first dot. Saving writes the ticks
 * back, updating existing rows and adding rows only for newly visible screens. Section checkboxes
 * push their state down to every item in the section.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>
/// Menü yönetimi: seçilen rolün hangi menü ekranlarını göreceği (…VIEW yetkilerinin okuma hakkı),
/// modül sekmelerine göre.
/// </summary>
public partial class MenuManagementViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty] private ObservableCollection<Role> _roles = new();
    [ObservableProperty] private Role? _selectedRole;
    [ObservableProperty] private ObservableCollection<MenuSectionItem> _sections = new();

    public override string RequiredPermissionCode => "SYS.MENUS.VIEW";

    public MenuManagementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Menü Yönetimi", "Rollere göre menü görünürlüğü", "MenuOpen")
    {
        _contextFactory = contextFactory;
        // Fire-and-forget; errors are shown with SetError.
        _ = LoadRolesAsync();
    }

    [RelayCommand]
    private async Task LoadRolesAsync()
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            Roles = new(await db.Roles.AsNoTracking().Where(r => !r.IsDeleted && r.IsActive).OrderBy(r => r.RoleName).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Roller yüklenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Every role change reloads the sections; a null role just clears them.
    /// </summary>
    partial void OnSelectedRoleChanged(Role? value) => _ = LoadSectionsAsync();

    private async Task LoadSectionsAsync()
    {
        // Cleared first so the previous role's items never show while loading or after a failure.
        Sections = new();
        if (SelectedRole == null) return;
        try
        {
            IsLoading = true;
            await using var db = await _contextFactory.CreateDbContextAsync();
            var perms = await db.Permissions.AsNoTracking().Where(p => !p.IsDeleted && p.PermissionCode.EndsWith(".VIEW"))
                .OrderBy(p => p.PermissionCode).ToListAsync();
            var rps = await db.RolePermissions.AsNoTracking().Where(rp => rp.RoleId == SelectedRole.Id && !rp.IsDeleted)
                .ToDictionaryAsync(rp => rp.PermissionId);
            // The prefix is the part before the first dot, so "SYS.ROLES.VIEW" belongs to "SYS".
            // The section name is the first permission's ModuleName, or the prefix when that is
            // null.
            Sections = new(perms.GroupBy(p => p.PermissionCode.Split('.')[0]).Select(g =>
            {
                // A permission with no row for the role gets RolePermissionId 0 and starts hidden,
                // because rp is null there and IsVisible becomes false.
                var s = new MenuSectionItem
                {
                    ModulePrefix = g.Key,
                    SectionName = g.First().ModuleName ?? g.Key,
                    Items = new(g.Select(p => new MenuItemRow
                    {
                        PermissionId = p.Id, PermissionCode = p.PermissionCode, DisplayName = p.PermissionName,
                        RolePermissionId = rps.TryGetValue(p.Id, out var rp) ? rp.Id : 0, IsVisible = rp?.CanRead == true
                    }))
                };
                // The section box starts checked only when every item in it is visible.
                s.IsSectionChecked = s.Items.All(i => i.IsVisible);
                return s;
            }));
        }
        catch (Exception ex)
        {
            SetError($"Menü yetkileri yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ToggleSection(MenuSectionItem? section)
    {
        if (section == null) return;
        // Copies the section box's current value to all its items.
        foreach (var i in section.Items) i.IsVisible = section.IsSectionChecked;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedRole == null) return;
        try
        {
            IsLoading = true;
            await using var db = await _contextFactory.CreateDbContextAsync();
            // Unlike the load, this also picks up rows marked deleted, so such a row is updated
            // rather than duplicated.
            var mevcut = await db.RolePermissions.Where(rp => rp.RoleId == SelectedRole.Id).ToDictionaryAsync(rp => rp.PermissionId);
            foreach (var item in Sections.SelectMany(s => s.Items))
            {
                // Existing rows take the new CanRead, true or false, with their other flags
                // untouched; a row is added only for a visible item that had none.
                if (mevcut.TryGetValue(item.PermissionId, out var rp)) rp.CanRead = item.IsVisible;
                else if (item.IsVisible) db.RolePermissions.Add(new RolePermission { RoleId = SelectedRole.Id, PermissionId = item.PermissionId, CanRead = true });
            }
            await db.SaveChangesAsync();
            SetSuccess($"'{SelectedRole.RoleName}' menü yetkileri kaydedildi.");
        }
        catch (Exception ex)
        {
            SetError($"Kaydedilemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
