/*
 * Role list built on ModernListPageViewModel, plus a permission matrix editor for one role at a
 * time. OpenPermissionsAsync loads every non-deleted permission, groups them by module and sets
 * the six flags from that role's rows. It then stores the role Id and switches the page into
 * permission editing, and SavePermissionsAsync writes the matrix back to that stored role. The
 * list hooks supply the base query, search, ordering, new-entity, copy and validation rules.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>Rol yönetimi: roller ve her rolün yetki matrisi.</summary>
public partial class RolesViewModel : ModernListPageViewModel<Role>
{
    [ObservableProperty] private bool _isEditingPermissions;
    [ObservableProperty] private ObservableCollection<ModulePermissionGroup> _permissionGroups = new();
    [ObservableProperty] private string? _permissionsRoleName;
    /// <summary>
    /// Set when the matrix opens and used by the save, so the save targets the role whose matrix is
    /// shown even if the list selection has changed since.
    /// </summary>
    private int _permissionsRoleId;

    public override string RequiredPermissionCode => "SYS.ROLES.VIEW";

    public RolesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Roller", "Rol tanımları ve yetkileri", "ShieldAccount")
    {
        // Fire-and-forget start of the base class loading.
        _ = InitializeAsync();
    }

    protected override IQueryable<Role> GetBaseQuery(CyriviaDbContext context) => context.Roles.AsNoTracking().Where(r => !r.IsDeleted);

    protected override IQueryable<Role> ApplySearchFilter(IQueryable<Role> query, string searchText)
        => query.Where(r => r.RoleCode.Contains(searchText) || r.RoleName.Contains(searchText));

    protected override Expression<Func<Role, object>> GetDefaultOrderExpression() => r => r.RoleCode;

    /// <summary>
    /// New roles start active.
    /// </summary>
    protected override Role CreateNewEntity() => new() { IsActive = true };

    /// <summary>
    /// Copies the scalar fields, including the creation data; navigation properties are not copied.
    /// </summary>
    protected override Role CloneEntity(Role s) => new()
    {
        Id = s.Id, RoleCode = s.RoleCode, RoleName = s.RoleName, RoleDescription = s.RoleDescription, RoleLevel = s.RoleLevel,
        IsSystemRole = s.IsSystemRole, DepartmentId = s.DepartmentId, IsActive = s.IsActive, CreatedDate = s.CreatedDate, CreatedBy = s.CreatedBy
    };

    protected override bool ValidateEntity(Role r)
    {
        if (string.IsNullOrWhiteSpace(r.RoleCode) || string.IsNullOrWhiteSpace(r.RoleName)) { SetError("Rol kodu ve adı zorunludur."); return false; }
        return true;
    }

    [RelayCommand]
    private async Task OpenPermissionsAsync(Role? role)
    {
        // With no argument, the role selected in the list is used; with neither, nothing opens.
        role ??= SelectedItem;
        if (role == null) return;
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var perms = await db.Permissions.AsNoTracking().Where(p => !p.IsDeleted).OrderBy(p => p.PermissionCode).ToListAsync();
            // Keyed by PermissionId, so a duplicate row for one permission makes the call throw
            // and the load ends in SetError.
            var rps = await db.RolePermissions.AsNoTracking().Where(rp => rp.RoleId == role.Id && !rp.IsDeleted).ToDictionaryAsync(rp => rp.PermissionId);
            // Groups by ModuleName, falling back to the code prefix, so "SYS.ROLES.VIEW" without a
            // ModuleName lands in "SYS". ModulePrefix is always taken from the first code of the
            // group.
            PermissionGroups = new(perms.GroupBy(p => p.ModuleName ?? p.PermissionCode.Split('.')[0]).Select(g => new ModulePermissionGroup
            {
                ModuleName = g.Key,
                ModulePrefix = g.First().PermissionCode.Split('.')[0],
                Permissions = new(g.Select(p =>
                {
                    // When the role has no row, rp stays null, every flag starts false and
                    // RolePermissionId is 0.
                    rps.TryGetValue(p.Id, out var rp);
                    return new PermissionMatrixRow
                    {
                        PermissionId = p.Id, RolePermissionId = rp?.Id ?? 0, PermissionCode = p.PermissionCode, PermissionName = p.PermissionName,
                        CanRead = rp?.CanRead ?? false, CanCreate = rp?.CanCreate ?? false, CanUpdate = rp?.CanUpdate ?? false,
                        CanDelete = rp?.CanDelete ?? false, CanApprove = rp?.CanApprove ?? false, CanExport = rp?.CanExport ?? false
                    };
                }))
            }));
            // Stored only after the groups are built, so a failed load leaves the earlier role Id
            // and editing state unchanged.
            _permissionsRoleId = role.Id;
            PermissionsRoleName = role.RoleName;
            IsEditingPermissions = true;
        }
        catch (Exception ex)
        {
            SetError($"Yetkiler yüklenemedi: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task SavePermissionsAsync()
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            // Unlike the load, this includes rows marked deleted, so an existing row is updated
            // rather than a second one being added.
            var mevcut = await db.RolePermissions.Where(rp => rp.RoleId == _permissionsRoleId).ToDictionaryAsync(rp => rp.PermissionId);
            foreach (var row in PermissionGroups.SelectMany(g => g.Permissions))
            {
                if (!mevcut.TryGetValue(row.PermissionId, out var rp))
                {
                    // A permission without a row and with no flag set gets no new row.
                    if (!row.HasAnyFlag) continue;
                    rp = new RolePermission { RoleId = _permissionsRoleId, PermissionId = row.PermissionId };
                    db.RolePermissions.Add(rp);
                }
                (rp.CanRead, rp.CanCreate, rp.CanUpdate, rp.CanDelete, rp.CanApprove, rp.CanExport)
                    = (row.CanRead, row.CanCreate, row.CanUpdate, row.CanDelete, row.CanApprove, row.CanExport);
            }
            await db.SaveChangesAsync();
            // The editor closes only after a successful save; on error it stays open with the
            // edits.
            IsEditingPermissions = false;
            SetSuccess("Rol yetkileri kaydedildi.");
        }
        catch (Exception ex)
        {
            SetError($"Yetkiler kaydedilemedi: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ClosePermissions() => IsEditingPermissions = false;
}
