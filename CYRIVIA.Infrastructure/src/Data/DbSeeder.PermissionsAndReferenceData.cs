/*
 * Seeds the permission catalogue, a fixed set of roles with their approval-chain links, and
 * reference master data (currencies, countries, Turkish cities, districts, taxes, payment terms
 * and units) through the shared _context. Permissions and roles are matched by code, and only the
 * missing ones are inserted, so reruns add new entries without duplicating old ones. Each
 * reference table is filled only while it is empty. Cities need the TR country row and districts
 * need the city rows, so countries, cities and districts must be seeded in that order.
 * SeedComprehensiveRolesAsync finishes by calling AssignOptimalPermissionsAsync.
 * AssignRolePermissionsAsync adds role-permission links and records their keys in a set the caller
 * passes in and keeps between calls.
 */
using CYRIVIA.Domain.Entities.System;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Inserts every permission in the catalogue below whose code is not yet stored. Rows that
    /// already exist are never updated, so editing a name, module or group here changes only
    /// databases where that code is still missing.
    /// </summary>
    private async Task SeedPermissionsAsync()
    {
        // The catalogue is an array of anonymous objects. Code is the only field used to match
        // against stored permissions, so a code should appear only once here.
        var requiredPermissions = new[]
        {
            // Module access permissions
            new { Code = "MOD.SYSTEM", Name = "Sistem Yönetimi Modülü", Module = "SYSTEM", Group = "Module Access" },
            new { Code = "MOD.HUMAN_RESOURCES", Name = "İnsan Kaynakları Modülü", Module = "HUMAN_RESOURCES", Group = "Module Access" },
            new { Code = "MOD.TASK_MANAGEMENT", Name = "Görev Yönetimi Modülü", Module = "TASK_MANAGEMENT", Group = "Module Access" },
            new { Code = "MOD.WORKFLOW", Name = "İş Akışı Modülü", Module = "WORKFLOW", Group = "Module Access" },
            new { Code = "MOD.REPORTING", Name = "Raporlama Modülü", Module = "REPORTING", Group = "Module Access" },
            new { Code = "MOD.API_MANAGEMENT", Name = "API Yönetimi Modülü", Module = "API_MANAGEMENT", Group = "Module Access" },
            new { Code = "MOD.AUDIT_LOGGING", Name = "Denetim ve Günlük Modülü", Module = "AUDIT_LOGGING", Group = "Module Access" },
            new { Code = "MOD.NOTIFICATION_MANAGEMENT", Name = "Bildirim Yönetimi Modülü", Module = "NOTIFICATION_MANAGEMENT", Group = "Module Access" },
            new { Code = "MOD.INTEGRATION_MANAGEMENT", Name = "Entegrasyon Yönetimi Modülü", Module = "INTEGRATION_MANAGEMENT", Group = "Module Access" },

            // Admin permissions
            new { Code = "ADMIN.FULL", Name = "Tam Yönetici Erişimi", Module = "ADMIN", Group = "Administrative" },
            new { Code = "ADMIN.APPROVE", Name = "Onay Yönetimi", Module = "ADMIN", Group = "Administrative" },
            new { Code = "ADMIN.EXPORT", Name = "Veri Dışa Aktarma", Module = "ADMIN", Group = "Administrative" },

            // User management
            new { Code = "USER.CREATE", Name = "Yeni Kullanıcı Oluşturma", Module = "USER_MANAGEMENT", Group = "User Management" },
            new { Code = "USER.READ", Name = "Kullanıcı Bilgisi Görüntüleme", Module = "USER_MANAGEMENT", Group = "User Management" },
            new { Code = "USER.UPDATE", Name = "Kullanıcı Bilgisi Güncelleme", Module = "USER_MANAGEMENT", Group = "User Management" },
            new { Code = "USER.DELETE", Name = "Kullanıcı Silme", Module = "USER_MANAGEMENT", Group = "User Management" },
            new { Code = "USER.ASSIGN_ROLE", Name = "Kullanıcıya Rol Atama", Module = "USER_MANAGEMENT", Group = "User Management" },
            new { Code = "USER.RESET_PASSWORD", Name = "Kullanıcı Şifresi Sıfırlama", Module = "USER_MANAGEMENT", Group = "User Management" },

            // Role management
            new { Code = "ROLE.CREATE", Name = "Yeni Rol Oluşturma", Module = "HUMAN_RESOURCES", Group = "Role Management" },
            new { Code = "ROLE.READ", Name = "Rol Bilgisi Görüntüleme", Module = "HUMAN_RESOURCES", Group = "Role Management" },
            new { Code = "ROLE.UPDATE", Name = "Rol Güncelleme", Module = "HUMAN_RESOURCES", Group = "Role Management" },
            new { Code = "ROLE.DELETE", Name = "Rol Silme", Module = "HUMAN_RESOURCES", Group = "Role Management" },

            // Department permissions
            new { Code = "DEPT.CREATE", Name = "Departman Oluşturma", Module = "HUMAN_RESOURCES", Group = "Department" },
            new { Code = "DEPT.READ", Name = "Departman Bilgisi Görüntüleme", Module = "HUMAN_RESOURCES", Group = "Department" },
            new { Code = "DEPT.UPDATE", Name = "Departman Bilgisi Güncelleme", Module = "HUMAN_RESOURCES", Group = "Department" },
            new { Code = "DEPT.DELETE", Name = "Departman Silme", Module = "HUMAN_RESOURCES", Group = "Department" },

            // Permission Assignment
            new { Code = "PERM.ASSIGN", Name = "Rol/Kullanıcı Yetkilendirme ve Modüller", Module = "SYSTEM", Group = "Permission Assignment" },
            
            // System Settings
            new { Code = "SYS.LOGIN", Name = "Sisteme Giriş Yapabilme", Module = "SYSTEM", Group = "System Settings" },

            // Task permissions
            new { Code = "TASK.CREATE", Name = "Görev Oluşturma", Module = "TASK_MANAGEMENT", Group = "Task Management" },
            new { Code = "TASK.READ", Name = "Görevleri Listeleme", Module = "TASK_MANAGEMENT", Group = "Task Management" },
            new { Code = "TASK.UPDATE", Name = "Görev Güncelleme", Module = "TASK_MANAGEMENT", Group = "Task Management" },
            new { Code = "TASK.DELETE", Name = "Görev Silme", Module = "TASK_MANAGEMENT", Group = "Task Management" },
            new { Code = "TASK.ASSIGN", Name = "Görev Atama", Module = "TASK_MANAGEMENT", Group = "Task Management" },

            // Approval permissions
            new { Code = "APPROVAL.CREATE", Name = "Onay Talebi Oluşturma", Module = "WORKFLOW", Group = "Approval System" },
            new { Code = "APPROVAL.READ", Name = "Onay Talebi Görüntüleme", Module = "WORKFLOW", Group = "Approval System" },
            new { Code = "APPROVAL.APPROVE", Name = "Onay Talebi Onaylama", Module = "WORKFLOW", Group = "Approval System" },
            new { Code = "APPROVAL.REJECT", Name = "Onay Talebini Reddetme", Module = "WORKFLOW", Group = "Approval System" },
            new { Code = "APPROVAL.CANCEL", Name = "Onay Talebini İptal Etme", Module = "WORKFLOW", Group = "Approval System" },
            new { Code = "APPROVAL.ESCALATE", Name = "Onay Talebini Üst Seviyeye Arttırma", Module = "WORKFLOW", Group = "Approval System" },

            // Approval Definition
            new { Code = "APPROVAL.DEFINE", Name = "Onay Bölgeleri Tanımlama ve Yönetimi", Module = "WORKFLOW", Group = "Approval Definition" },
            
            // Workflow Template Admin
            new { Code = "WF.ADMIN", Name = "İş Akışı Şablonlarını Yönetme", Module = "WORKFLOW", Group = "Approval System" },

            // Task Template permissions
            new { Code = "TASK.TEMPLATE.CREATE", Name = "Görev Şablonu Oluşturma", Module = "TASK_MANAGEMENT", Group = "Task Management" },
            new { Code = "TASK.TEMPLATE.READ", Name = "Görev Şablonları Listeleme", Module = "TASK_MANAGEMENT", Group = "Task Management" },
            new { Code = "TASK.TEMPLATE.UPDATE", Name = "Görev Şablonu Güncelleme", Module = "TASK_MANAGEMENT", Group = "Task Management" },
            new { Code = "TASK.TEMPLATE.DELETE", Name = "Görev Şablonu Silme", Module = "TASK_MANAGEMENT", Group = "Task Management" },
            new { Code = "TASK.TEMPLATE.ASSIGN", Name = "Şablon Atama", Module = "TASK_MANAGEMENT", Group = "Task Management" },

            // Report permissions
            new { Code = "REPORT.VIEW", Name = "Raporları Görüntüleme", Module = "REPORTING", Group = "Reports" },
            new { Code = "REPORT.EXPORT", Name = "Raporları Dışa Aktarma", Module = "REPORTING", Group = "Reports" },

            // Integration permissions
            new { Code = "INTEGRATION.VIEW", Name = "Entegrasyonları Görüntüleme", Module = "INTEGRATION_MANAGEMENT", Group = "Integrations" },
            new { Code = "INTEGRATION.MANAGE", Name = "Entegrasyonları Yönetme", Module = "INTEGRATION_MANAGEMENT", Group = "Integrations" },

            // API permissions
            new { Code = "API.ALL", Name = "Tüm API Servislerine Erişim", Module = "SYSTEM", Group = "API Services" },

            // System Setting permissions
            new { Code = "SETTINGS.VIEW", Name = "Sistem Ayarlarını Görüntüleme", Module = "SYSTEM", Group = "System Settings" },
            new { Code = "SETTINGS.MANAGE", Name = "Sistem Ayarlarını Yönetme", Module = "SYSTEM", Group = "System Settings" },

            // Notification permissions
            new { Code = "NOTIFICATION.VIEW", Name = "Bildirimleri Görüntüleme", Module = "NOTIFICATION_MANAGEMENT", Group = "Notifications" },
            new { Code = "NOTIFICATION.MANAGE", Name = "Bildirimleri Yönetme", Module = "NOTIFICATION_MANAGEMENT", Group = "Notifications" },
            
            // Notification Recipients
            new { Code = "PERM_NOT.ASSIGN", Name = "Bildirim ve Entegrasyon Alıcı/Kişi Otomasyonu", Module = "SYSTEM", Group = "Permission Assignment" },

            // Carrier Portal permissions
            new { Code = "CARRIER.ACCESS", Name = "Carrier Portal Erişimi", Module = "CARRIER_PORTAL", Group = "Carrier Portal" },
            new { Code = "CARRIER.CREATE", Name = "Carrier Girişi Oluşturma", Module = "CARRIER_PORTAL", Group = "Carrier Portal" },
            new { Code = "CARRIER.UPDATE_SPECS", Name = "Carrier Boyut Güncelleme", Module = "CARRIER_PORTAL", Group = "Carrier Portal" },
            new { Code = "CARRIER.DELETE", Name = "Carrier Silme", Module = "CARRIER_PORTAL", Group = "Carrier Portal" }
        };

        // Loads only the codes of stored permissions, not whole entities, because the code is the
        // only value the diff below needs.
        var existingPerms = await _context.Permissions
            .Select(p => p.PermissionCode)
            .ToListAsync();

        // Compares with List.Contains, which is an exact, case-sensitive string match in memory.
        // For example, a stored "user.read" would not stop "USER.READ" from being inserted. New
        // rows start active, and CreatedDate is read once per row as the Select runs.
        var toInsert = requiredPermissions
            .Where(p => !existingPerms.Contains(p.Code))
            .Select(p => new Permission
            {
                PermissionCode = p.Code,
                PermissionName = p.Name,
                ModuleName = p.Module,
                PermissionGroup = p.Group,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            })
            .ToList();

        // Skips SaveChangesAsync and the log line when nothing is missing, so a fully seeded
        // database produces no write and no output.
        if (toInsert.Count > 0)
        {
            _context.Permissions.AddRange(toInsert);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] Ensured {toInsert.Count} new HR permissions are seeded successfully");
        }
    }

    /// <summary>
    /// Adds any missing roles from the fixed list and saves them. It then makes sure each role has
    /// an approval-chain row and finally calls AssignOptimalPermissionsAsync. The roles must be
    /// saved before the chains are built, because each chain row needs database Ids.
    /// </summary>
    private async Task SeedComprehensiveRolesAsync()
    {
        // This order decides which roles are created and in what order they are scanned when the
        // parent role is picked. ADMIN comes first, so it is found before HR_MANAGER in that scan.
        var roleOrder = new[]
        {
            "ADMIN", "HR_MANAGER", "TEAM_LEAD", "DEVELOPER",
            "REVIEWER", "ORDER_ANALYST", "SHIPMENT_PLANNER",
            "WAREHOUSE_OPERATOR", "CARGO_DISPATCHER", "MANAGEMENT_CLIENT"
        };

        var allRoles = await _context.Roles.ToListAsync();
        // A role counts as present when any stored RoleCode matches ignoring case. A stored
        // "admin" therefore stops a second ADMIN row from being added.
        var missingRoles = roleOrder
            .Where(roleCode => allRoles.All(r => !string.Equals(r.RoleCode, roleCode, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        if (missingRoles.Count > 0)
        {
            foreach (var roleCode in missingRoles)
            {
                // Maps each code to a Turkish display name and a level. The level is stored as a
                // string, not a number: "1" for ADMIN, "2" for HR_MANAGER, "3" for TEAM_LEAD and
                // MANAGEMENT_CLIENT, and "4" for the rest.
                var (displayName, level) = roleCode switch
                {
                    "ADMIN" => ("Sistem Yöneticisi", "1"),
                    "HR_MANAGER" => ("İK Yöneticisi", "2"),
                    "TEAM_LEAD" => ("Ekip Lideri", "3"),
                    "DEVELOPER" => ("Geliştirici", "4"),
                    "REVIEWER" => ("Kontrol Edici", "4"),
                    "ORDER_ANALYST" => ("Sipariş Analisti", "4"),
                    "SHIPMENT_PLANNER" => ("Sevk Planlayıcı", "4"),
                    "WAREHOUSE_OPERATOR" => ("Depo Operatörü", "4"),
                    "CARGO_DISPATCHER" => ("Kargo pazarlamacı", "4"),
                    "MANAGEMENT_CLIENT" => ("Yönetim Görünümü", "3"),
                    _ => (roleCode, "4")
                };

                // The display name is also used in the generated Description text. Every role is
                // created active.
                _context.Roles.Add(new Role
                {
                    RoleCode = roleCode,
                    RoleName = displayName,
                    RoleLevel = level,
                    Description = $"{displayName} rolü Aras Takip uyumlu olarak seed edildi",
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
            // Saves the new roles here, before the chain step, so the reload below picks them up
            // with their generated Ids.
            await _context.SaveChangesAsync();
        }

        // Reloads the roles after the save, because the earlier list does not contain the roles
        // just inserted.
        allRoles = await _context.Roles.ToListAsync();
        // Builds the list in roleOrder order, with one entry per code found by a case-insensitive
        // match. Codes that have no stored role are dropped by the null filter, and Cast<Role>
        // removes the nullable type for later use.
        var rolesInOrder = roleOrder
            .Select(roleCode => allRoles.FirstOrDefault(r => string.Equals(r.RoleCode, roleCode, StringComparison.OrdinalIgnoreCase)))
            .Where(r => r != null)
            .Cast<Role>()
            .ToList();

        // Local helper that captures _context and rolesInOrder. For a single role, it queues at
        // most one LEAVE_REQUEST approval-chain row. Nothing is saved inside the helper; the
        // caller saves once after the loop.
        async Task EnsureRoleAsync(string roleCode)
        {
            // Looks the role up again by exact code. If that code has no row, no chain is created
            // for it.
            var role = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == roleCode);
            if (role == null) return;

            // Picks the first role in roleOrder order whose code is HR_MANAGER or ADMIN, or whose
            // name is HR_MANAGER. It does not depend on the role being handled, so every role gets
            // the same parent. If an ADMIN row exists, it is chosen before HR_MANAGER because it
            // comes first in the list.
            var parentRole = rolesInOrder
                .FirstOrDefault(r =>
                    r.RoleName == "HR_MANAGER" ||
                    r.RoleCode == "HR_MANAGER" ||
                    r.RoleCode == "ADMIN");

            var hasParent = parentRole != null;

            if (hasParent)
            {
                // Any existing chain row for this RoleId, in any module, stops the insert. The
                // query reads only saved rows, which is enough here because each role is handled
                // once per run.
                var alreadyExists = await _context.ApprovalChains.AnyAsync(ac => ac.RoleId == role.Id);
                if (!alreadyExists)
                {
                    // The chain is always created for the LEAVE_REQUEST module, at approval order
                    // 1. The null-forgiving operator is safe because hasParent was checked just
                    // above.
                    _context.ApprovalChains.Add(new ApprovalChain
                    {
                        Module = "LEAVE_REQUEST",
                        RoleId = role.Id,
                        ParentRoleId = parentRole!.Id,
                        ApprovalOrder = 1,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });
                }
            }
        }

        // Runs the calls one after another. Each call awaits its own queries on the shared context
        // before the next call starts.
        foreach (var roleCode in roleOrder)
        {
            await EnsureRoleAsync(roleCode);
        }

        // Commits all approval-chain rows queued by EnsureRoleAsync in one save.
        await _context.SaveChangesAsync();
        Console.WriteLine("[SEEDER] Ensured all comprehensive HR roles are seeded successfully");
        // Runs only after the roles and chains above have been saved.
        await AssignOptimalPermissionsAsync();
    }

    /// <summary>
    /// Grants one role every permission that the resolver gives at least one flag, and skips pairs
    /// already listed in existingRpSet. The set is shared with the caller: each key is
    /// "roleId_permissionId", and the method adds the keys it inserts. Later calls with the same
    /// set therefore skip those pairs. The resolver takes a permission code and returns the flags
    /// in the order create, read, update, delete, approve, export.
    /// </summary>
    private async Task AssignRolePermissionsAsync(string roleCode, List<Permission> allPerms,
        HashSet<string> existingRpSet, Func<string, (bool, bool, bool, bool, bool, bool)> flagResolver)
    {
        var role = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == roleCode);
        // If the role code is not found, the method returns with no change to the database or to
        // the set.
        if (role == null) return;

        var newRps = new List<RolePermission>();
        foreach (var perm in allPerms)
        {
            // The key format must match the one the caller uses to fill the set. For example, role
            // Id 3 and permission Id 12 give "3_12". A pair that is already assigned is never
            // updated, even if the resolver now returns different flags.
            if (!existingRpSet.Contains($"{role.Id}_{perm.Id}"))
            {
                var (c, r, u, d, a, e) = flagResolver(perm.PermissionCode);
                // A tuple with all six flags false means no access, so no row is created. A
                // resolver can leave a permission out simply by returning all false.
                if (c || r || u || d || a || e)
                {
                    newRps.Add(new RolePermission
                    {
                        RoleId = role.Id,
                        PermissionId = perm.Id,
                        CanCreate = c, CanRead = r, CanUpdate = u, CanDelete = d, CanApprove = a, CanExport = e,
                        IsActive = true, CreatedBy = null, CreatedDate = DateTime.UtcNow
                    });
                }
            }
        }

        // Inserts the whole batch in one save, and only when the batch is not empty.
        if (newRps.Count > 0)
        {
            _context.RolePermissions.AddRange(newRps);
            await _context.SaveChangesAsync();
            // Records the new pairs only after the save succeeds, so the set reflects saved rows.
            // The Ids come from the role and permission entities, which were already saved before
            // this call.
            foreach (var rp in newRps) existingRpSet.Add($"{rp.RoleId}_{rp.PermissionId}");
            Console.WriteLine($"[SEEDER] {newRps.Count} permissions assigned to {roleCode}");
        }
    }
    /// <summary>
    /// Seeds four currencies. TRY is the only one that sets IsDefault to true; the others leave
    /// IsDefault at the entity's default value.
    /// </summary>
    private async Task SeedCurrenciesAsync()
    {
        // Checks whether the table is empty, row by row is not compared. If any currency exists,
        // even one created by hand, nothing is added, so new entries in this array never reach a
        // database that already has currencies.
        if (await _context.Currencies.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding currencies...");
        var currencies = new[]
        {
            new CYRIVIA.Domain.Entities.MDM.Currency { CurrencyCode = "TRY", CurrencyName = "Turk Lirasi", Symbol = "₺", DecimalPlaces = 2, IsDefault = true, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Currency { CurrencyCode = "USD", CurrencyName = "Amerikan Dolari", Symbol = "$", DecimalPlaces = 2, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Currency { CurrencyCode = "EUR", CurrencyName = "Euro", Symbol = "€", DecimalPlaces = 2, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Currency { CurrencyCode = "GBP", CurrencyName = "Ingiliz Sterlini", Symbol = "£", DecimalPlaces = 2, IsActive = true, CreatedDate = DateTime.UtcNow }
        };
        _context.Currencies.AddRange(currencies);
        await _context.SaveChangesAsync();
        // The count in this message is a fixed literal and must be changed by hand if the array
        // changes.
        Console.WriteLine("[SEEDER] 4 currencies seeded");
    }

    /// <summary>
    /// Seeds ten countries with ISO-style two-letter codes and dialling prefixes. SeedCitiesAsync
    /// later looks up the "TR" code, so it must stay exactly as written.
    /// </summary>
    private async Task SeedCountriesAsync()
    {
        // Runs only while the table is empty; like the other reference seeders, it never adds to
        // or updates existing rows.
        if (await _context.Countries.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding countries...");
        var countries = new[]
        {
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "TR", CountryName = "Turkiye", PhoneCode = "+90", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "US", CountryName = "Amerika Birlesik Devletleri", PhoneCode = "+1", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "DE", CountryName = "Almanya", PhoneCode = "+49", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "GB", CountryName = "Ingiltere", PhoneCode = "+44", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "FR", CountryName = "Fransa", PhoneCode = "+33", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "IT", CountryName = "Italya", PhoneCode = "+39", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "ES", CountryName = "Ispanya", PhoneCode = "+34", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "NL", CountryName = "Hollanda", PhoneCode = "+31", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "RU", CountryName = "Rusya", PhoneCode = "+7", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Country { CountryCode = "AE", CountryName = "Birlesik Arap Emirlikleri", PhoneCode = "+971", IsActive = true, CreatedDate = DateTime.UtcNow }
        };
        _context.Countries.AddRange(countries);
        await _context.SaveChangesAsync();
        Console.WriteLine("[SEEDER] 10 countries seeded");
    }

    /// <summary>
    /// Seeds the 81 Turkish provinces under the TR country, each with a two-digit code that keeps
    /// its leading zero, for example "06" for Ankara.
    /// </summary>
    private async Task SeedCitiesAsync()
    {
        // The empty-table check runs before the country lookup. If the lookup then fails, the
        // table stays empty, so a later run tries again.
        if (await _context.Cities.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding Turkish cities...");
        // Depends on SeedCountriesAsync having run first. Without a TR row, the method returns
        // after the log line and saves nothing.
        var turkey = await _context.Countries.FirstOrDefaultAsync(c => c.CountryCode == "TR");
        if (turkey == null) return;

        // City codes are strings, not numbers, and SeedDistrictsAsync looks cities up by exactly
        // these strings ("34", "06", "35", "16"). Changing the format to "6" instead of "06" would
        // break those lookups.
        var cities = new[]
        {
            ("01", "Adana"), ("02", "Adiyaman"), ("03", "Afyonkarahisar"), ("04", "Agri"),
            ("05", "Amasya"), ("06", "Ankara"), ("07", "Antalya"), ("08", "Artvin"),
            ("09", "Aydin"), ("10", "Balikesir"), ("11", "Bilecik"), ("12", "Bingol"),
            ("13", "Bitlis"), ("14", "Bolu"), ("15", "Burdur"), ("16", "Bursa"),
            ("17", "Canakkale"), ("18", "Cankiri"), ("19", "Corum"), ("20", "Denizli"),
            ("21", "Diyarbakir"), ("22", "Edirne"), ("23", "Elazig"), ("24", "Erzincan"),
            ("25", "Erzurum"), ("26", "Eskisehir"), ("27", "Gaziantep"), ("28", "Giresun"),
            ("29", "Gumushane"), ("30", "Hakkari"), ("31", "Hatay"), ("32", "Isparta"),
            ("33", "Mersin"), ("34", "Istanbul"), ("35", "Izmir"), ("36", "Kars"),
            ("37", "Kastamonu"), ("38", "Kayseri"), ("39", "Kirklareli"), ("40", "Kirsehir"),
            ("41", "Kocaeli"), ("42", "Konya"), ("43", "Kutahya"), ("44", "Malatya"),
            ("45", "Manisa"), ("46", "Kahramanmaras"), ("47", "Mardin"), ("48", "Mugla"),
            ("49", "Mus"), ("50", "Nevsehir"), ("51", "Nigde"), ("52", "Ordu"),
            ("53", "Rize"), ("54", "Sakarya"), ("55", "Samsun"), ("56", "Siirt"),
            ("57", "Sinop"), ("58", "Sivas"), ("59", "Tekirdag"), ("60", "Tokat"),
            ("61", "Trabzon"), ("62", "Tunceli"), ("63", "Sanliurfa"), ("64", "Usak"),
            ("65", "Van"), ("66", "Yozgat"), ("67", "Zonguldak"), ("68", "Aksaray"),
            ("69", "Bayburt"), ("70", "Karaman"), ("71", "Kirikkale"), ("72", "Batman"),
            ("73", "Sirnak"), ("74", "Bartin"), ("75", "Ardahan"), ("76", "Igdir"),
            ("77", "Yalova"), ("78", "Karabuk"), ("79", "Kilis"), ("80", "Osmaniye"),
            ("81", "Duzce")
        };

        // All 81 rows are only queued in this loop and then written in one SaveChangesAsync call.
        foreach (var (cityCode, cityName) in cities)
        {
            _context.Cities.Add(new CYRIVIA.Domain.Entities.MDM.City
            {
                CountryId = turkey.Id,
                CityCode = cityCode,
                CityName = cityName,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
        }
        await _context.SaveChangesAsync();
        Console.WriteLine("[SEEDER] 81 Turkish cities seeded");
    }

    /// <summary>
    /// Adds a few districts for four cities, which are found by their codes. A city that is missing
    /// is skipped without error. If none is found, the save writes nothing and the table stays
    /// empty, so the next run tries again.
    /// </summary>
    private async Task SeedDistrictsAsync()
    {
        // Like the other reference seeders, this skips the whole method once any district exists.
        // A city whose districts were skipped on a run that added others will not get them later.
        if (await _context.Districts.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding districts...");
        // The city must be saved already, with code "34", because CityId comes from its database
        // Id.
        var istanbul = await _context.Cities.FirstOrDefaultAsync(c => c.CityCode == "34");
        if (istanbul != null)
        {
            var istanbulDistricts = new[] { "Kadikoy", "Besiktas", "Sisli", "Fatih", "Beyoglu", "Uskudar", "Bakirkoy", "Atasehir", "Maltepe", "Kartal", "Pendik", "Tuzla", "Umraniye", "Sariyer", "Beylikduzu", "Esenyurt", "Basaksehir", "Kucukcekmece", "Bagcilar", "Bahcelievler" };
            foreach (var d in istanbulDistricts)
            {
                _context.Districts.Add(new CYRIVIA.Domain.Entities.MDM.District { CityId = istanbul.Id, DistrictName = d, IsActive = true, CreatedDate = DateTime.UtcNow });
            }
        }

        var ankara = await _context.Cities.FirstOrDefaultAsync(c => c.CityCode == "06");
        if (ankara != null)
        {
            var ankaraDistricts = new[] { "Cankaya", "Kecioren", "Yenimahalle", "Mamak", "Etimesgut", "Sincan", "Altindag", "Pursaklar", "Golbasi", "Polatli" };
            foreach (var d in ankaraDistricts)
            {
                _context.Districts.Add(new CYRIVIA.Domain.Entities.MDM.District { CityId = ankara.Id, DistrictName = d, IsActive = true, CreatedDate = DateTime.UtcNow });
            }
        }

        var izmir = await _context.Cities.FirstOrDefaultAsync(c => c.CityCode == "35");
        if (izmir != null)
        {
            var izmirDistricts = new[] { "Konak", "Karsiyaka", "Bornova", "Buca", "Karabaglar", "Bayrakli", "Cigli", "Gaziemir", "Menemen", "Torbali" };
            foreach (var d in izmirDistricts)
            {
                _context.Districts.Add(new CYRIVIA.Domain.Entities.MDM.District { CityId = izmir.Id, DistrictName = d, IsActive = true, CreatedDate = DateTime.UtcNow });
            }
        }

        var bursa = await _context.Cities.FirstOrDefaultAsync(c => c.CityCode == "16");
        if (bursa != null)
        {
            var bursaDistricts = new[] { "Osmangazi", "Nilufer", "Yildirim", "Mudanya", "Gemlik", "Inegol" };
            foreach (var d in bursaDistricts)
            {
                _context.Districts.Add(new CYRIVIA.Domain.Entities.MDM.District { CityId = bursa.Id, DistrictName = d, IsActive = true, CreatedDate = DateTime.UtcNow });
            }
        }

        // One save for all four cities. The log line is printed even when no city was found and
        // nothing was added.
        await _context.SaveChangesAsync();
        Console.WriteLine("[SEEDER] Districts seeded");
    }

    /// <summary>
    /// Seeds KDV, OTV, withholding and exemption tax records. Rate is stored as a whole percentage,
    /// for example Rate = 20 for "KDV %20", not 0.20.
    /// </summary>
    private async Task SeedTaxesAsync()
    {
        if (await _context.Taxes.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding taxes...");
        // Only the three KDV entries carry sales, purchase and carry-forward account codes, and
        // KDV-20 is the only default. The remaining four entries leave those account fields unset.
        var taxes = new[]
        {
            new CYRIVIA.Domain.Entities.MDM.Tax { TaxCode = "KDV-01", TaxName = "KDV %1", TaxType = "KDV", Rate = 1, Description = "Temel gida maddeleri (un, pirinc, makarna, ekmek, sut, et, balik, sebze, meyve)", IsDefault = false, IsActive = true, SalesTaxAccountCode = "391.01", PurchaseTaxAccountCode = "191.01", CarryForwardAccountCode = "190.01", CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Tax { TaxCode = "KDV-10", TaxName = "KDV %10", TaxType = "KDV", Rate = 10, Description = "Islenmis gida urunleri, sut urunleri, et urunleri, ilac, tibbi cihazlar, kitap", IsDefault = false, IsActive = true, SalesTaxAccountCode = "391.10", PurchaseTaxAccountCode = "191.10", CarryForwardAccountCode = "190.10", CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Tax { TaxCode = "KDV-20", TaxName = "KDV %20", TaxType = "KDV", Rate = 20, Description = "Genel oran - Diger tum urun ve hizmetler", IsDefault = true, IsActive = true, SalesTaxAccountCode = "391.20", PurchaseTaxAccountCode = "191.20", CarryForwardAccountCode = "190.20", CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Tax { TaxCode = "OTV-001", TaxName = "OTV Akaryakit", TaxType = "OTV", Rate = 0, Description = "Akaryakit urunleri icin OTV (sabit tutar)", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Tax { TaxCode = "STOP-15", TaxName = "Stopaj %15", TaxType = "Stopaj", Rate = 15, Description = "Serbest meslek kazanclari stopaji", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Tax { TaxCode = "STOP-20", TaxName = "Stopaj %20", TaxType = "Stopaj", Rate = 20, Description = "Kira gelirleri stopaji", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Tax { TaxCode = "MUAF", TaxName = "Vergiden Muaf", TaxType = "Diger", Rate = 0, Description = "KDV'den muaf urun ve hizmetler (ihracat, transit tasimaci)", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow }
        };
        _context.Taxes.AddRange(taxes);
        await _context.SaveChangesAsync();
        Console.WriteLine("[SEEDER] 7 taxes seeded");
    }

    /// <summary>
    /// Seeds the payment terms. DueDays is the number of days until payment is due. Some terms also
    /// set an early-payment window in days and a discount, which appears as a whole percentage in
    /// the descriptions.
    /// </summary>
    private async Task SeedPaymentTermsAsync()
    {
        if (await _context.PaymentTerms.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding payment terms...");
        // Example from the data: NET-30 is due in 30 days with 2 off when paid within 10 days.
        // TAKSIT-3 has DueDays 90, which equals InstallmentCount 3 times InstallmentIntervalDays
        // 30. PESIN is the default term, with 0 days.
        var terms = new[]
        {
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "PESIN", TermName = "Pesin", DueDays = 0, Description = "Teslimatta nakit odeme", IsDefault = true, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "NET-7", TermName = "Net 7 Gun", DueDays = 7, Description = "7 gun vadeli odeme", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "NET-15", TermName = "Net 15 Gun", DueDays = 15, Description = "15 gun vadeli odeme", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "NET-30", TermName = "Net 30 Gun", DueDays = 30, EarlyPaymentDays = 10, EarlyPaymentDiscount = 2, Description = "30 gun vadeli odeme (10 gun icinde %2 iskonto)", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "NET-45", TermName = "Net 45 Gun", DueDays = 45, Description = "45 gun vadeli odeme", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "NET-60", TermName = "Net 60 Gun", DueDays = 60, EarlyPaymentDays = 15, EarlyPaymentDiscount = 2, Description = "60 gun vadeli odeme", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "NET-90", TermName = "Net 90 Gun", DueDays = 90, EarlyPaymentDays = 30, EarlyPaymentDiscount = 3, Description = "90 gun vadeli odeme", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "NET-120", TermName = "Net 120 Gun", DueDays = 120, Description = "120 gun vadeli odeme", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "NET-180", TermName = "Net 180 Gun", DueDays = 180, Description = "180 gun vadeli odeme", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.PaymentTerm { TermCode = "TAKSIT-3", TermName = "3 Taksit", DueDays = 90, InstallmentCount = 3, InstallmentIntervalDays = 30, Description = "3 esit taksitte odeme", IsDefault = false, IsActive = true, CreatedDate = DateTime.UtcNow }
        };
        _context.PaymentTerms.AddRange(terms);
        await _context.SaveChangesAsync();
        Console.WriteLine("[SEEDER] 10 payment terms seeded");
    }

    /// <summary>
    /// Seeds units grouped by UnitType. Inside each type, ConversionFactor expresses the unit in
    /// terms of that type's unit whose factor is 1.
    /// </summary>
    private async Task SeedUnitsAsync()
    {
        if (await _context.Units.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding units...");
        // Worked example: 2,500 GR × 0.001 = 2.5 KG, and 3 TON × 1000 = 3,000 KG. Every Miktar
        // unit has factor 1, so the data defines no conversion between them, for example from
        // pieces to boxes.
        var units = new[]
        {
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "AD", UnitName = "Adet", UnitType = "Miktar", ConversionFactor = 1, Symbol = "ad", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "PKT", UnitName = "Paket", UnitType = "Miktar", ConversionFactor = 1, Symbol = "pkt", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "KOL", UnitName = "Koli", UnitType = "Miktar", ConversionFactor = 1, Symbol = "kol", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "KAS", UnitName = "Kasa", UnitType = "Miktar", ConversionFactor = 1, Symbol = "kas", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "PLT", UnitName = "Palet", UnitType = "Miktar", ConversionFactor = 1, Symbol = "plt", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "CUV", UnitName = "Çuval", UnitType = "Miktar", ConversionFactor = 1, Symbol = "çuval", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "KG", UnitName = "Kilogram", UnitType = "Agirlik", ConversionFactor = 1, Symbol = "kg", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "GR", UnitName = "Gram", UnitType = "Agirlik", ConversionFactor = 0.001m, Symbol = "gr", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "TON", UnitName = "Ton", UnitType = "Agirlik", ConversionFactor = 1000, Symbol = "t", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "LT", UnitName = "Litre", UnitType = "Hacim", ConversionFactor = 1, Symbol = "lt", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "ML", UnitName = "Mililitre", UnitType = "Hacim", ConversionFactor = 0.001m, Symbol = "ml", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "MT", UnitName = "Metre", UnitType = "Uzunluk", ConversionFactor = 1, Symbol = "m", IsActive = true, CreatedDate = DateTime.UtcNow },
            new CYRIVIA.Domain.Entities.MDM.Unit { UnitCode = "CM", UnitName = "Santimetre", UnitType = "Uzunluk", ConversionFactor = 0.01m, Symbol = "cm", IsActive = true, CreatedDate = DateTime.UtcNow }
        };
        _context.Units.AddRange(units);
        await _context.SaveChangesAsync();
        Console.WriteLine("[SEEDER] 13 units seeded");
    }
}
