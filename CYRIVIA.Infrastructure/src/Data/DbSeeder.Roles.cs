/*
 * Seeds the ERP role list and each role's default permission grants in two phases. Phase one
 * inserts every listed role whose code is not yet in the Roles table, then commits once. Existing
 * rows are left as they are, so running it again adds only new codes. Phase two loads all
 * permissions and all existing role-permission pairs, then calls AssignRolePermissionsAsync once
 * per role code with a rule that maps a permission code to six boolean flags. The permission list
 * and the pair set are read once and shared by all of those calls, so the calls must come after
 * the phase one commit.
 */
using CYRIVIA.Domain.Entities.System;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Comprehensive role seeder for the full ERP system.
/// Creates 18 roles covering all departments: Sales, Purchase, Production, QC,
/// Warehouse, Finance, HR, Logistics, Maintenance, CRM, IT.
/// Each role gets appropriate permission sets based on departmental responsibilities.
/// </summary>
public partial class DbSeeder
{
    /// <summary>
    /// Runs both phases in order against the shared _context and reports progress on the console.
    /// </summary>
    public async Task SeedRolesAsync()
{
    Console.WriteLine("[SEEDER] Seeding comprehensive ERP roles...");

    // ===== PHASE 1: Ensure all roles exist =====
    var allRoles = new List<(string code, string name, string desc, int level, bool isSystem)>
    {
        // GM - General Manager
        ("GM", "Genel Mudur", "Tum modullere tam erisim, silme haric — ust yonetim", 95, true),
        // Sales
        ("SATIS_MUDUR", "Satis Muduru", "Satis departmani yoneticisi — siparis, musteri, CRM, fiyat yonetimi", 70, false),
        ("SATIS_TEMSILCI", "Satis Temsilcisi", "Saha satis personeli — siparis olusturma, musteri takibi", 40, false),
        // Purchase
        ("SATALMA_MUDUR", "Satin Alma Muduru", "Satin alma yoneticisi — siparis, tedarikci, onay yetkisi", 70, false),
        ("SATALMA_UZMAN", "Satin Alma Uzmani", "Satin alma personeli — talep ve siparis olusturma", 40, false),
        // Production
        ("URETIM_MUDUR", "Uretim Muduru", "Uretim yoneticisi — planlama, emir, recete, OEE yonetimi", 70, false),
        ("URETIM_OPERATOR", "Uretim Operatoru", "Uretim hatti operatoru — uretim emri goruntuleme, teslim alma", 30, false),
        // Quality
        ("KALITE_MUDUR", "Kalite Muduru", "Kalite yoneticisi — muayene, uygunsuzluk, CAPA, sertifika yonetimi", 70, false),
        ("KALITE_TEKNISYEN", "Kalite Teknisyeni", "Kalite kontrol saha personeli — muayene yapma, sonuc girisi", 30, false),
        // Warehouse
        ("DEPO_MUDUR", "Depo Muduru", "Depo yoneticisi — stok, transfer, sayim, lokasyon, sevkiyat yonetimi", 70, false),
        ("DEPO_PERSONEL", "Depo Personeli", "Depo operasyon personeli — transfer, sayim, barkod islemleri", 30, false),
        // Finance
        ("MUHASEBE_MUDUR", "Muhasebe Muduru", "Muhasebe yoneticisi — finans, hesap plani, yevmiye, cek yonetimi", 70, false),
        ("MUHASEBE_UZMAN", "Muhasebe Uzmani", "Muhasebe personeli — fis girisi, hesap goruntuleme", 40, false),
        // HR
        ("IK_MUDUR", "IK Muduru", "Insan kaynaklari yoneticisi — personel, izin, bordro, vardiya yonetimi", 70, false),
        // Logistics
        ("LOJISTIK", "Lojistik Sorumlusu", "Sevkiyat ve lojistik — arac, sofor, irsaliye takibi", 50, false),
        // Maintenance
        ("BAKIM_TEKNISYEN", "Bakim Teknisyeni", "Bakim-onarim personeli — ekipman, is emri, bakim plani", 40, false),
        // CRM
        ("CRM_UZMAN", "CRM Uzmani", "Musteri iliskileri personeli — aday, firsat, kampanya, aktivite yonetimi", 40, false),
        // IT
        ("IT_YONETICI", "IT Yoneticisi", "Bilgi teknolojileri yoneticisi — sistem, entegrasyon, dokuman, rapor", 80, false),
    };

    // Each tuple is (code, name, description, level, isSystem). Levels run from 30 for line
    // operators, through 40 and 50 for specialists, 70 for department managers and 80 for IT, up
    // to 95 for GM. GM is the only entry flagged as a system role.
    foreach (var (code, name, desc, level, isSystem) in allRoles)
    {
        // One AnyAsync query per role keeps the seeder idempotent, because a code that is already
        // present is skipped. The stored name, description and level of an existing role are not
        // updated from this list. Lookup is by RoleCode only, so changing the name or level here
        // has no effect on a database that already holds the code.
        if (!await _context.Roles.AnyAsync(r => r.RoleCode == code))
        {
            // New roles start active and are only tracked until the single SaveChangesAsync below.
            // CreatedDate is taken in UTC.
            _context.Roles.Add(new Role
            {
                RoleCode = code,
                RoleName = name,
                RoleDescription = desc,
                RoleLevel = level,
                IsSystemRole = isSystem,
                IsActive = true,
                CreatedBy = null, // System-created
                CreatedDate = DateTime.UtcNow
            });
        }
    }

    // One commit covers all new roles. It has to run before phase 2, because phase 2 refers to
    // roles only by their code string and reads existing grants from the database rather than from
    // tracked entities.
    await _context.SaveChangesAsync();

    // Fetch all permissions and roles
    var permissions = await _context.Permissions.ToListAsync();
    // Only the two key columns are projected, which keeps this load small. The snapshot is taken
    // once, before any of the per-role calls below.
    var allAssignments = await _context.RolePermissions
        .Select(rp => new { rp.RoleId, rp.PermissionId }).ToListAsync();
    // The ids are joined with an underscore so that pairs stay distinct. Role 1 with permission 23
    // gives "1_23" and role 12 with permission 3 gives "12_3", which would both be "123" without
    // the separator. The same set instance is passed to every AssignRolePermissionsAsync call
    // below.
    var assignmentSet = new HashSet<string>(allAssignments.Select(x => $"{x.RoleId}_{x.PermissionId}"));

    // ===== PHASE 2: Assign permissions per role =====

    // --- GM: All permissions EXCEPT DELETE ---
    await AssignRolePermissionsAsync("GM", permissions, assignmentSet, code =>
    {
        // Full access to everything except delete — GM is top management
        return (true, true, true, false, true, true);
    });

    // --- SATIS_MUDUR: Sales full, Customer full, CRM full, MDM prices ---
    await AssignRolePermissionsAsync("SATIS_MUDUR", permissions, assignmentSet, code =>
    {
        // Rules are checked from top to bottom and the first match wins. Prefixes include the
        // trailing dot, so "SALES." matches "SALES.ORDERS.VIEW" but not a code such as
        // "SALESX.VIEW". Of the three prefix grants in this rule, only SALES. sets the fifth flag.
        if (code.StartsWith("SALES.")) return (true, true, true, false, true, true);
        if (code.StartsWith("CUST.")) return (true, true, true, false, false, true);
        if (code.StartsWith("CRM.")) return (true, true, true, false, false, true);
        // MDM read-only (products, price lists, categories, brands, currencies)
        if (code == "MDM.PRODUCTS.VIEW") return (false, true, false, false, false, true);
        // These are exact codes, not prefixes, so any other MDM code, for example an edit code for
        // price lists, falls through to the all-false fallback.
        if (code == "MDM.PRICELISTS.VIEW") return (false, true, false, false, false, true);
        if (code == "MDM.CATEGORIES.VIEW") return (false, true, false, false, false, true);
        if (code == "MDM.BRANDS.VIEW") return (false, true, false, false, false, true);
        if (code == "MDM.CURRENCIES.VIEW") return (false, true, false, false, false, true);
        // Sales reports
        if (code == "RPT.SALES.VIEW") return (false, true, false, false, false, true);
        // Any code that no check names gets all six flags false. Each role below uses the same
        // fallback, and the fourth flag is false in every tuple this method returns.
        return (false, false, false, false, false, false);
    });

    // --- SATIS_TEMSILCI: Orders and quotations, Customer (view), CRM leads and activities ---
    await AssignRolePermissionsAsync("SATIS_TEMSILCI", permissions, assignmentSet, code =>
    {
        // The two prefixes cover every action code under orders and quotations with the first
        // three flags. The rest of SALES. is limited to the two exact view codes in the next
        // check.
        if (code.StartsWith("SALES.ORDERS.") || code.StartsWith("SALES.QUOTATIONS."))
            return (true, true, true, false, false, false);
        if (code == "SALES.DELIVERIES.VIEW" || code == "SALES.INVOICES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "CUST.CUSTOMERS.VIEW" || code == "CUST.CONTACTS.VIEW" || code == "CUST.ADDRESSES.VIEW")
            return (false, true, false, false, false, false);
        // Leads and activities get the same first-three-flag grant as orders, while opportunities
        // stay view-only.
        if (code.StartsWith("CRM.LEADS.") || code.StartsWith("CRM.ACTIVITIES."))
            return (true, true, true, false, false, false);
        if (code == "CRM.OPPORTUNITIES.VIEW")
            return (false, true, false, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- SATALMA_MUDUR: Purchasing full, Supplier full, MDM, WH view ---
    await AssignRolePermissionsAsync("SATALMA_MUDUR", permissions, assignmentSet, code =>
    {
        // PURCH. sets the fifth flag but SUPP. does not, matching the split between SALES. and
        // CUST. in the sales manager rule.
        if (code.StartsWith("PURCH.")) return (true, true, true, false, true, true);
        if (code.StartsWith("SUPP.")) return (true, true, true, false, false, true);
        if (code == "MDM.PRODUCTS.VIEW") return (false, true, false, false, false, true);
        if (code == "MDM.PARTNERS.VIEW") return (false, true, false, false, false, true);
        if (code == "MDM.CATEGORIES.VIEW") return (false, true, false, false, false, true);
        if (code == "MDM.UNITS.VIEW") return (false, true, false, false, false, true);
        if (code == "MDM.CURRENCIES.VIEW") return (false, true, false, false, false, true);
        // The warehouse views leave the sixth flag false, whereas the MDM views above and the
        // report view below set it.
        if (code == "WH.INVENTORY.VIEW" || code == "WH.LOTS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "RPT.INVENTORY.VIEW") return (false, true, false, false, false, true);
        return (false, false, false, false, false, false);
    });

    // --- SATALMA_UZMAN: Purchase orders (create+), Supplier view ---
    await AssignRolePermissionsAsync("SATALMA_UZMAN", permissions, assignmentSet, code =>
    {
        // The purchase specialist gets no prefix-wide grant beyond orders and requisitions.
        // Receipts, invoices and supplier data are exact view codes only.
        if (code.StartsWith("PURCH.ORDERS.") || code.StartsWith("PURCH.REQUISITIONS."))
            return (true, true, true, false, false, false);
        if (code == "PURCH.RECEIPTS.VIEW" || code == "PURCH.INVOICES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "SUPP.SUPPLIERS.VIEW" || code == "SUPP.CONTACTS.VIEW")
            return (false, true, false, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- URETIM_MUDUR: Production full, QC view, WH view, MDM view ---
    await AssignRolePermissionsAsync("URETIM_MUDUR", permissions, assignmentSet, code =>
    {
        // Every PROD. code gets the same full tuple that the GM rule returns. The QC and WH views
        // get only the second flag, and the MDM and report views also set the sixth.
        if (code.StartsWith("PROD.")) return (true, true, true, false, true, true);
        if (code == "QC.INSPECTIONS.VIEW" || code == "QC.NONCONFORMANCE.VIEW" || code == "QC.CERTIFICATES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.INVENTORY.VIEW" || code == "WH.LOTS.VIEW" || code == "WH.PRODRECEIVE.VIEW")
            return (false, true, false, false, false, false);
        if (code == "MDM.PRODUCTS.VIEW" || code == "MDM.CATEGORIES.VIEW" || code == "MDM.UNITS.VIEW")
            return (false, true, false, false, false, true);
        if (code == "RPT.PRODUCTION.VIEW") return (false, true, false, false, false, true);
        return (false, false, false, false, false, false);
    });

    // --- URETIM_OPERATOR: Production orders (view), steps (execute), batches (view) ---
    await AssignRolePermissionsAsync("URETIM_OPERATOR", permissions, assignmentSet, code =>
    {
        // Only exact codes are used here, so any PROD code outside these checks gets all flags
        // false for the operator.
        if (code == "PROD.ORDERS.VIEW" || code == "PROD.BATCHES.VIEW" || code == "PROD.PACKAGING.VIEW"
            || code == "PROD.LINES.VIEW" || code == "PROD.GROUPS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "PROD.MATREQ.MANAGE" || code == "PROD.ORDERS.COMPLETE" || code == "PROD.PACKAGING.EXECUTE")
            return (true, true, false, false, false, false); // create+execute no delete
        // PROD.STEPS.EXECUTE is the only operator code with the third flag set.
        if (code == "PROD.STEPS.EXECUTE")
            return (true, true, true, false, false, false);
        if (code == "PROD.ORDERS.CREATE")
            return (true, true, false, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- KALITE_MUDUR: QC full, Production view, WH view ---
    await AssignRolePermissionsAsync("KALITE_MUDUR", permissions, assignmentSet, code =>
    {
        // QC. is tested first, so every quality code gets the full manager tuple, and the later
        // checks only ever see PROD, WH and RPT codes.
        if (code.StartsWith("QC.")) return (true, true, true, false, true, true);
        if (code == "PROD.ORDERS.VIEW" || code == "PROD.BATCHES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.LOTS.VIEW" || code == "WH.INVENTORY.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.RECEIPTS.CONDITION") return (true, true, true, false, false, false);
        // WH.DISPOSAL.APPROVE is the one tuple in this rule that sets the fifth flag without the
        // first or third.
        if (code == "WH.DISPOSAL.APPROVE") return (false, true, false, false, true, false);
        if (code == "RPT.PRODUCTION.VIEW") return (false, true, false, false, false, true);
        return (false, false, false, false, false, false);
    });

    // --- KALITE_TEKNISYEN: QC inspections (create+), view other QC ---
    await AssignRolePermissionsAsync("KALITE_TEKNISYEN", permissions, assignmentSet, code =>
    {
        // Both prefixes grant only the first two flags, so inspections and QC orders never get the
        // third flag, which this role has only on WH.RECEIPTS.CONDITION.
        if (code.StartsWith("QC.INSPECTIONS.") || code.StartsWith("QC.ORDERS."))
            return (true, true, false, false, false, false);
        if (code == "QC.NONCONFORMANCE.VIEW" || code == "QC.CAPA.VIEW" || code == "QC.CERTIFICATES.VIEW" || code == "QC.PLANS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.RECEIPTS.CONDITION") return (true, true, true, false, false, false);
        // This tuple sets the third flag while leaving the first false, the same shape the
        // QUALITY_CONTROL rule uses for this code.
        if (code == "QC.CALLS.VIEW") return (false, true, true, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- QUALITY_CONTROL: QC plans, QC calls, receipt condition ---
    await AssignRolePermissionsAsync("QUALITY_CONTROL", permissions, assignmentSet, code =>
    {
        // QC.PLANS.VIEW and QC.PLANS.MANAGE return identical tuples, so the view code carries the
        // same flags as the manage code.
        if (code == "QC.PLANS.VIEW" || code == "QC.PLANS.MANAGE") return (true, true, true, false, false, true);
        if (code == "QC.CALLS.VIEW") return (false, true, true, false, false, false);
        if (code == "WH.RECEIPTS.CONDITION") return (true, true, true, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- DEPO_MUDUR: Warehouse full, WH transfers, inventory, MDM view ---
    await AssignRolePermissionsAsync("DEPO_MUDUR", permissions, assignmentSet, code =>
    {
        // The WH. and LOG. prefixes differ only in the fifth flag, which warehouse codes set and
        // logistics codes do not.
        if (code.StartsWith("WH.")) return (true, true, true, false, true, true);
        if (code.StartsWith("LOG.")) return (true, true, true, false, false, true);
        if (code == "PURCH.RECEIPTS.VIEW") return (false, true, false, false, false, false);
        if (code == "SALES.DELIVERIES.VIEW") return (false, true, false, false, false, false);
        if (code == "RPT.INVENTORY.VIEW") return (false, true, false, false, false, true);
        // Although SALES.DISPATCH.PREPARE is checked last, no earlier check can match it, because
        // no prefix above covers SALES.
        if (code == "SALES.DISPATCH.PREPARE") return (true, true, true, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- DEPO_PERSONEL: WH transfer+count+transaction (create+), view others ---
    await AssignRolePermissionsAsync("DEPO_PERSONEL", permissions, assignmentSet, code =>
    {
        // These are exact view codes. WH.COUNTS.VIEW is left out here and handled by the next
        // group, so it also gets the first flag.
        if (code == "WH.INVENTORY.VIEW" || code == "WH.LOTS.VIEW" || code == "WH.TRANSFERS.VIEW" ||
            code == "WH.TRANSACTIONS.VIEW" || code == "WH.SHELFLIFE.VIEW" || code == "WH.PRODRECEIVE.VIEW" ||
            code == "WH.WAREHOUSES.VIEW" || code == "WH.LOCATIONS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.TRANSFERS.CREATE" || code == "WH.TRANSFERS.RECEIVE" ||
            code == "WH.COUNTS.CREATE" || code == "WH.COUNTS.VIEW" || code == "WH.TRANSACTIONS.CREATE")
            return (true, true, false, false, false, false);
        // WH.BARCODE.VIEW and WH.BARCODE.MANAGE are separate checks that return the same tuple.
        if (code == "WH.BARCODE.VIEW") return (true, true, false, false, false, false);
        if (code == "WH.BARCODE.MANAGE") return (true, true, false, false, false, false);
        if (code == "WH.PRODRECEIVE.MANAGE") return (true, true, false, false, false, false);
        // Apart from WH.RECEIPTS.CONDITION, locations and lots are the only warehouse codes where
        // this role gets the third flag.
        if (code == "WH.LOCATIONS.MANAGE" || code == "WH.LOTS.MANAGE")
            return (true, true, true, false, false, false);
        if (code == "WH.RECEIPTS.CONDITION") return (true, true, true, false, false, false);
        if (code == "LOG.VEHICLES.VIEW" || code == "LOG.DRIVERS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "SALES.DISPATCH.PREPARE") return (true, true, true, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- MUHASEBE_MUDUR: Finance full, accounting full, reports ---
    await AssignRolePermissionsAsync("MUHASEBE_MUDUR", permissions, assignmentSet, code =>
    {
        // FIN. sets the fifth flag and ACC. does not. RPT.FINANCE.VIEW is the only report grant.
        if (code.StartsWith("FIN.")) return (true, true, true, false, true, true);
        if (code.StartsWith("ACC.")) return (true, true, true, false, false, true);
        if (code == "RPT.FINANCE.VIEW") return (false, true, false, false, false, true);
        return (false, false, false, false, false, false);
    });

    // --- MUHASEBE_UZMAN: Finance view+create, accounting view ---
    await AssignRolePermissionsAsync("MUHASEBE_UZMAN", permissions, assignmentSet, code =>
    {
        // All eleven finance view codes listed here get only the second flag.
        if (code == "FIN.BANK.VIEW" || code == "FIN.CHECKS.VIEW" || code == "FIN.CASH.VIEW" ||
            code == "FIN.CUSTTRANS.VIEW" || code == "FIN.SUPPTRANS.VIEW" || code == "FIN.CHARTACC.VIEW" ||
            code == "FIN.COSTCENTER.VIEW" || code == "FIN.CASHREGISTER.VIEW" || code == "FIN.RECEIPTS.VIEW" ||
            code == "FIN.TRANSFERS.VIEW" || code == "FIN.EXPENSE.VIEW")
            return (false, true, false, false, false, false);
        // Journal view and create share one tuple with the first two flags and no third.
        if (code == "FIN.JOURNAL.VIEW" || code == "FIN.JOURNAL.CREATE")
            return (true, true, false, false, false, false); // can create journal entries
        // The accounting views set the sixth flag, unlike the finance views above.
        if (code == "ACC.LEDGER.VIEW" || code == "ACC.TRANSACTIONS.VIEW" || code == "ACC.TRIALBALANCE.VIEW" ||
            code == "ACC.INCOMESTATEMENT.VIEW" || code == "ACC.BALANCESHEET.VIEW" || code == "ACC.AGING.VIEW" || code == "ACC.VAT.VIEW")
            return (false, true, false, false, false, true);
        return (false, false, false, false, false, false);
    });

    // --- IK_MUDUR: HR full ---
    await AssignRolePermissionsAsync("IK_MUDUR", permissions, assignmentSet, code =>
    {
        // Every HR. code gets the same full tuple as the other manager prefixes, and everything
        // outside HR. falls to the fallback.
        if (code.StartsWith("HR.")) return (true, true, true, false, true, true);
        return (false, false, false, false, false, false);
    });

    // --- LOJISTIK: Logistics full + WH transfers view ---
    await AssignRolePermissionsAsync("LOJISTIK", permissions, assignmentSet, code =>
    {
        // LOG. is matched first, so the WH and SALES checks after it only ever see codes outside
        // logistics.
        if (code.StartsWith("LOG.")) return (true, true, true, false, false, true);
        if (code == "WH.TRANSFERS.VIEW" || code == "WH.INVENTORY.VIEW" || code == "WH.LOTS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "SALES.DELIVERIES.VIEW") return (false, true, false, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- BAKIM_TEKNISYEN: MNT full ---
    await AssignRolePermissionsAsync("BAKIM_TEKNISYEN", permissions, assignmentSet, code =>
    {
        // Every MNT. code gets the first three flags, with neither the fifth nor the sixth.
        if (code.StartsWith("MNT.")) return (true, true, true, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- CRM_UZMAN: CRM full, view customers ---
    await AssignRolePermissionsAsync("CRM_UZMAN", permissions, assignmentSet, code =>
    {
        if (code.StartsWith("CRM.")) return (true, true, true, false, false, true);
        // Customer data is visible only through three exact view codes, including CUST.NOTES.VIEW,
        // which the sales representative rule does not grant.
        if (code == "CUST.CUSTOMERS.VIEW" || code == "CUST.CONTACTS.VIEW" || code == "CUST.NOTES.VIEW")
            return (false, true, false, false, false, false);
        return (false, false, false, false, false, false);
    });

    // --- IT_YONETICI: System, Integration, Document, Report, User management ---
    await AssignRolePermissionsAsync("IT_YONETICI", permissions, assignmentSet, code =>
    {
        // Order matters here. SYS.USERS.DELETE has to be tested before the SYS. prefix, otherwise
        // the prefix check would return the first three flags for it. With this order it gets only
        // the second flag.
        if (code == "SYS.USERS.DELETE") return (false, true, false, false, false, false);
        if (code.StartsWith("SYS.")) return (true, true, true, false, false, true);
        if (code.StartsWith("INT.")) return (true, true, true, false, false, true);
        if (code.StartsWith("DOC.")) return (true, true, true, false, false, true);
        // RPT. covers every report code, including the sales, inventory, production and finance
        // views granted one by one to other roles, but only with the second and sixth flags.
        if (code.StartsWith("RPT.")) return (false, true, false, false, false, true);
        return (false, false, false, false, false, false);
    });

    // This line is reached only when every awaited call above has finished without throwing.
    Console.WriteLine("[SEEDER] Comprehensive ERP roles seeded successfully");
}
} // end class DbSeeder
