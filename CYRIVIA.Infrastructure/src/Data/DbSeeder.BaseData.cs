/*
 * Fills the database with the base permission catalogue, the MANAGER and VIEWER roles, and the
 * role-permission grants for ADMIN, MANAGER and VIEWER, then runs the comprehensive role seeder.
 * Each stage first reads what is already stored and inserts only what is absent, so repeated runs
 * add only missing rows and never change existing ones. Changes are saved after each stage, so new
 * permissions and roles have their database Ids before the grant stages use them.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.System;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Seeds base data for the CYRIVIA ERP system
/// </summary>
public partial class DbSeeder
{
    public async Task SeedBaseDataAsync()
    {
        // Step 1: Seed permissions FIRST (before roles, so role-permission mappings can reference them)
        var permissions = PermissionSeedService.TemelIzinler;

        // Only the codes are loaded. The set ignores case, so a stored "SALES.VIEW" keeps a
        // catalogue entry "sales.view" from being added again.
        var existing = await _context.Permissions.Select(p => p.PermissionCode).ToListAsync();
        var existingSet = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

        var newPerms = new List<Permission>();
        // Catalogue entries are tuples of code, display name, module and risk level. Any code
        // already in the database is skipped.
        foreach (var (code, name, module, risk) in permissions)
        {
            if (!existingSet.Contains(code))
            {
                newPerms.Add(new Permission
                {
                    PermissionCode = code,
                    PermissionName = name,
                    ModuleName = module,
                    Description = name + " izni",
                    RiskLevel = risk,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }
        if (newPerms.Count > 0)
        {
            _context.Permissions.AddRange(newPerms);
            // This save must run before the grant stages, because allPermissions is re-read from
            // the database and needs these rows with their generated Ids.
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {newPerms.Count} new permissions created");
        }

        // Step 2: Ensure MANAGER role exists
        var managerRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "MANAGER");
        // An existing MANAGER row is reused as it is, even if its name or level differ from the
        // values below.
        if (managerRole == null)
        {
            managerRole = new Role
            {
                RoleCode = "MANAGER",
                RoleName = "Yonetici",
                RoleDescription = "Departman yoneticisi - goruntuleyebilir, olusturabilir, duzenleyebilir",
                RoleLevel = 75,
                IsSystemRole = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            _context.Roles.Add(managerRole);
            // Saving here gives the new role its Id, which the grant keys in Step 4 need.
            await _context.SaveChangesAsync();
            Console.WriteLine("[SEEDER] MANAGER role created");
        }

        // Step 2b: Ensure VIEWER role exists
        var viewerRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "VIEWER");
        if (viewerRole == null)
        {
            viewerRole = new Role
            {
                RoleCode = "VIEWER",
                RoleName = "Izleyici",
                RoleDescription = "Salt okunur erisim - sadece goruntuleyebilir",
                RoleLevel = 10,
                IsSystemRole = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            _context.Roles.Add(viewerRole);
            await _context.SaveChangesAsync();
            Console.WriteLine("[SEEDER] VIEWER role created");
        }

        // Step 3: Give ALL permissions to ADMIN role
        var allPermissions = await _context.Permissions.ToListAsync();
        // Only the role and permission Id pairs are loaded. This snapshot is taken once and shared
        // by the ADMIN, MANAGER and VIEWER stages; each key includes the role Id, so one role's
        // grants never hide another's.
        var existingRolePerms = await _context.RolePermissions
            .Select(rp => new { rp.RoleId, rp.PermissionId })
            .ToListAsync();

        // The key joins the two Ids with an underscore. For example, role 3 and permission 12 give
        // "3_12".
        var existingRolePermKeys = new HashSet<string>(
            existingRolePerms.Select(x => $"{x.RoleId}_{x.PermissionId}")
        );

        // If the ADMIN role exists, add its missing permissions
        var adminRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "ADMIN");
        // ADMIN is never created here. If no ADMIN row exists, this stage is skipped and no admin
        // grants are added.
        if (adminRole != null)
        {
            var missingForAdmin = new List<RolePermission>();
            foreach (var perm in allPermissions)
            {
                // Existing grants are not touched, so a stored ADMIN grant with some flags turned
                // off stays that way.
                if (!existingRolePermKeys.Contains($"{adminRole.Id}_{perm.Id}"))
                {
                    missingForAdmin.Add(new RolePermission
                    {
                        RoleId = adminRole.Id,
                        PermissionId = perm.Id,
                        CanCreate = true,
                        CanRead = true,
                        CanUpdate = true,
                        CanDelete = true,
                        CanApprove = true,
                        CanExport = true,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });
                }
            }
            if (missingForAdmin.Count > 0)
            {
                _context.RolePermissions.AddRange(missingForAdmin);
                await _context.SaveChangesAsync();
                Console.WriteLine($"[SEEDER] {missingForAdmin.Count} permissions assigned to ADMIN");
            }
        }

        // Step 4: Give MANAGER role permissions (read and export on all, no delete)
        var missingForManager = new List<RolePermission>();
        foreach (var perm in allPermissions)
        {
            if (!existingRolePermKeys.Contains($"{managerRole.Id}_{perm.Id}"))
            {
                var code = perm.PermissionCode;
                bool canRead = true;
                // These are plain substring checks on the code, so any code containing ".MANAGE"
                // also matches that test.
                bool canCreate = code.Contains(".CREATE") || code.Contains(".MANAGE") || code.EndsWith(".VIEW");
                bool canUpdate = code.Contains(".EDIT") || code.Contains(".MANAGE") || code.EndsWith(".VIEW");
                bool canDelete = false;
                // Approval depends only on the module prefix. For example, "PURCH.ORDER.CREATE"
                // gives create and approve but no update, and "SALES.ORDER.VIEW" gives approve but
                // no create or update.
                bool canApprove = code.StartsWith("PURCH.") || code.StartsWith("SALES.") || code.StartsWith("PROD.");
                bool canExport = true;

                // VIEW permissions stay read-only
                if (code.EndsWith(".VIEW"))
                {
                    // The ".VIEW" terms in the two expressions above are cancelled here, so a view
                    // code never gets create or update whatever else it contains.
                    canCreate = false;
                    canUpdate = false;
                }

                missingForManager.Add(new RolePermission
                {
                    RoleId = managerRole.Id,
                    PermissionId = perm.Id,
                    CanCreate = canCreate,
                    CanRead = canRead,
                    CanUpdate = canUpdate,
                    CanDelete = canDelete,
                    CanApprove = canApprove,
                    CanExport = canExport,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }
        if (missingForManager.Count > 0)
        {
            _context.RolePermissions.AddRange(missingForManager);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {missingForManager.Count} permissions assigned to MANAGER");
        }

        // Step 5: Give VIEWER role read-only access to all permissions (export only on VIEW)
        var missingForViewer = new List<RolePermission>();
        foreach (var perm in allPermissions)
        {
            // viewerRole was either found or created and saved in Step 2b, so it is not null here.
            if (!existingRolePermKeys.Contains($"{viewerRole!.Id}_{perm.Id}"))
            {
                missingForViewer.Add(new RolePermission
                {
                    RoleId = viewerRole!.Id,
                    PermissionId = perm.Id,
                    CanCreate = false,
                    CanRead = true,
                    CanUpdate = false,
                    CanDelete = false,
                    CanApprove = false,
                    CanExport = perm.PermissionCode.EndsWith(".VIEW"),
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }
        if (missingForViewer.Count > 0)
        {
            _context.RolePermissions.AddRange(missingForViewer);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {missingForViewer.Count} permissions assigned to VIEWER");
        }

        // Step 6: Run comprehensive role templates seeder
        await SeedComprehensiveRolesAsync();
    }
}
