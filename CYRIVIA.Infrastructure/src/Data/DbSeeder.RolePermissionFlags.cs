/*
 * Assigns a six-flag permission tuple to any permission code string, with one static mapper per
 * role. Each mapper tests the code against exact codes or dotted prefixes in a fixed order. It
 * returns the flags of the first rule that matches, or the shared NoAccess value when none does.
 * The mappers share no mutable state, so the same code always yields the same flags whatever the
 * call order. Matching is case-sensitive, so a lower-case code matches no rule. The fourth flag is
 * false in every tuple returned here.
 */
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.FIN;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MNT;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.QC;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Persistence;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PermissionFlags = (bool, bool, bool, bool, bool, bool);

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// All-false tuple that every role mapper except the administrator one returns when a code
    /// matches none of its rules. Because it is static readonly, one value is shared by all of
    /// them.
    /// </summary>
    private static readonly PermissionFlags NoAccess = (false, false, false, false, false, false);

    /// <summary>
    /// Ignores the code entirely, so every code, including an unknown or null one, gets the same
    /// flags, with only the fourth flag cleared.
    /// </summary>
    private static PermissionFlags AdministratorPermissions(string code)
    {
        return (true, true, true, false, true, true);
    }

    /// <summary>
    /// Module prefixes are tested first and grant broad flags. A fixed list of master-data and
    /// report view codes then grants only the second and sixth flags. For example,
    /// "SALES.ORDERS.APPROVE" matches the first rule and gets five of six flags, and
    /// "CUST.CUSTOMERS.EDIT" gets the first three plus the sixth. "MDM.UNITS.VIEW" is not listed
    /// and gets NoAccess. A null code throws on the first StartsWith call.
    /// </summary>
    private static PermissionFlags SalesManagerPermissions(string code)
    {
        // The trailing dot limits the prefix to whole segments, so a code such as "SALESX.VIEW"
        // does not match.
        if (code.StartsWith("SALES."))
            return (true, true, true, false, true, true);
        if (code.StartsWith("CUST."))
            return (true, true, true, false, false, true);
        if (code.StartsWith("CRM."))
            return (true, true, true, false, false, true);
        if (code == "MDM.PRODUCTS.VIEW" || code == "MDM.PRICELISTS.VIEW" || code == "MDM.CATEGORIES.VIEW"
            || code == "MDM.BRANDS.VIEW" || code == "MDM.CURRENCIES.VIEW")
            return (false, true, false, false, false, true);
        if (code == "RPT.SALES.VIEW")
            return (false, true, false, false, false, true);
        return NoAccess;
    }

    /// <summary>
    /// Sets the first three flags only under the orders, quotations, leads and activities
    /// sub-prefixes, and only the second flag for a few listed view codes. "SALES.INVOICES.VIEW"
    /// gets only the second flag, while "SALES.INVOICES.CREATE" falls through to NoAccess. No rule
    /// here sets the fifth or sixth flag.
    /// </summary>
    private static PermissionFlags SalesRepresentativePermissions(string code)
    {
        if (code.StartsWith("SALES.ORDERS.") || code.StartsWith("SALES.QUOTATIONS."))
            return (true, true, true, false, false, false);
        if (code == "SALES.DELIVERIES.VIEW" || code == "SALES.INVOICES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "CUST.CUSTOMERS.VIEW" || code == "CUST.CONTACTS.VIEW" || code == "CUST.ADDRESSES.VIEW")
            return (false, true, false, false, false, false);
        if (code.StartsWith("CRM.LEADS.") || code.StartsWith("CRM.ACTIVITIES."))
            return (true, true, true, false, false, false);
        if (code == "CRM.OPPORTUNITIES.VIEW")
            return (false, true, false, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// Follows the sales manager layout for the purchasing and supplier prefixes. Warehouse
    /// inventory and lot views grant only the second flag, whereas the listed master-data views and
    /// the inventory report also set the sixth.
    /// </summary>
    private static PermissionFlags PurchasingManagerPermissions(string code)
    {
        if (code.StartsWith("PURCH."))
            return (true, true, true, false, true, true);
        if (code.StartsWith("SUPP."))
            return (true, true, true, false, false, true);
        if (code == "MDM.PRODUCTS.VIEW" || code == "MDM.PARTNERS.VIEW" || code == "MDM.CATEGORIES.VIEW"
            || code == "MDM.UNITS.VIEW" || code == "MDM.CURRENCIES.VIEW")
            return (false, true, false, false, false, true);
        if (code == "WH.INVENTORY.VIEW" || code == "WH.LOTS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "RPT.INVENTORY.VIEW")
            return (false, true, false, false, false, true);
        return NoAccess;
    }

    /// <summary>
    /// Only the orders and requisitions sub-prefixes get the first three flags. Receipts and
    /// invoices are view-only, so "PURCH.RECEIPTS.CREATE" returns NoAccess.
    /// </summary>
    private static PermissionFlags PurchasingStaffPermissions(string code)
    {
        if (code.StartsWith("PURCH.ORDERS.") || code.StartsWith("PURCH.REQUISITIONS."))
            return (true, true, true, false, false, false);
        if (code == "PURCH.RECEIPTS.VIEW" || code == "PURCH.INVOICES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "SUPP.SUPPLIERS.VIEW" || code == "SUPP.CONTACTS.VIEW")
            return (false, true, false, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// Every "PROD." code gets five flags before any other rule is tried. Quality and warehouse
    /// views give only the second flag, while master-data views and the production report add the
    /// sixth.
    /// </summary>
    private static PermissionFlags ProductionManagerPermissions(string code)
    {
        if (code.StartsWith("PROD."))
            return (true, true, true, false, true, true);
        if (code == "QC.INSPECTIONS.VIEW" || code == "QC.NONCONFORMANCE.VIEW" || code == "QC.CERTIFICATES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.INVENTORY.VIEW" || code == "WH.LOTS.VIEW" || code == "WH.PRODRECEIVE.VIEW")
            return (false, true, false, false, false, false);
        if (code == "MDM.PRODUCTS.VIEW" || code == "MDM.CATEGORIES.VIEW" || code == "MDM.UNITS.VIEW")
            return (false, true, false, false, false, true);
        if (code == "RPT.PRODUCTION.VIEW")
            return (false, true, false, false, false, true);
        return NoAccess;
    }

    /// <summary>
    /// Uses only exact comparisons, so a null code reaches the end and returns NoAccess instead of
    /// throwing, unlike the prefix-based mappers. View codes give the second flag alone, and the
    /// manage, complete, execute and create codes add the first. Only "PROD.STEPS.EXECUTE" also
    /// sets the third. For example, "PROD.ORDERS.COMPLETE" returns (true, true, false, false,
    /// false, false) and "PROD.ORDERS.DELETE" returns NoAccess.
    /// </summary>
    private static PermissionFlags ProductionOperatorPermissions(string code)
    {
        if (code == "PROD.ORDERS.VIEW" || code == "PROD.BATCHES.VIEW" || code == "PROD.PACKAGING.VIEW"
            || code == "PROD.LINES.VIEW" || code == "PROD.GROUPS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "PROD.MATREQ.MANAGE" || code == "PROD.ORDERS.COMPLETE")
            return (true, true, false, false, false, false);
        if (code == "PROD.PACKAGING.EXECUTE")
            return (true, true, false, false, false, false);
        if (code == "PROD.STEPS.EXECUTE")
            return (true, true, true, false, false, false);
        if (code == "PROD.ORDERS.CREATE")
            return (true, true, false, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// The "QC." prefix is checked first, so any quality code gets five flags.
    /// "WH.DISPOSAL.APPROVE" is the only rule here that sets the fifth flag without the first,
    /// giving (false, true, false, false, true, false).
    /// </summary>
    private static PermissionFlags QualityManagerPermissions(string code)
    {
        if (code.StartsWith("QC."))
            return (true, true, true, false, true, true);
        if (code == "PROD.ORDERS.VIEW" || code == "PROD.BATCHES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.LOTS.VIEW" || code == "WH.INVENTORY.VIEW")
            return (false, true, false, false, false, false);
        // Receipt condition gets the first three flags, although the other warehouse rules here
        // are view-only. The inspector, planner and warehouse-staff mappers return the same tuple
        // for this code.
        if (code == "WH.RECEIPTS.CONDITION")
            return (true, true, true, false, false, false);
        if (code == "WH.DISPOSAL.APPROVE")
            return (false, true, false, false, true, false);
        if (code == "RPT.PRODUCTION.VIEW")
            return (false, true, false, false, false, true);
        return NoAccess;
    }

    /// <summary>
    /// Inspection and order codes under "QC." get the first two flags but not the third. So
    /// "QC.INSPECTIONS.VIEW" returns (true, true, false, false, false, false), not the view-only
    /// tuple used for the other quality views.
    /// </summary>
    private static PermissionFlags QualityInspectorPermissions(string code)
    {
        if (code.StartsWith("QC.INSPECTIONS.") || code.StartsWith("QC.ORDERS."))
            return (true, true, false, false, false, false);
        if (code == "QC.NONCONFORMANCE.VIEW" || code == "QC.CAPA.VIEW" || code == "QC.CERTIFICATES.VIEW"
            || code == "QC.PLANS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.RECEIPTS.CONDITION")
            return (true, true, true, false, false, false);
        // Sets the second and third flags without the first, the same combination the planner
        // mapper returns for this code.
        if (code == "QC.CALLS.VIEW")
            return (false, true, true, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// Only three codes get any access. "QC.PLANS.VIEW" and "QC.PLANS.MANAGE" share one tuple,
    /// which includes the sixth flag.
    /// </summary>
    private static PermissionFlags QualityPlannerPermissions(string code)
    {
        if (code == "QC.PLANS.VIEW" || code == "QC.PLANS.MANAGE")
            return (true, true, true, false, false, true);
        if (code == "QC.CALLS.VIEW")
            return (false, true, true, false, false, false);
        if (code == "WH.RECEIPTS.CONDITION")
            return (true, true, true, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// "WH." and "LOG." are checked before the single codes, so the later exact checks only ever
    /// see codes from other modules. One of these, "SALES.DISPATCH.PREPARE", gets the first three
    /// flags.
    /// </summary>
    private static PermissionFlags WarehouseManagerPermissions(string code)
    {
        if (code.StartsWith("WH."))
            return (true, true, true, false, true, true);
        if (code.StartsWith("LOG."))
            return (true, true, true, false, false, true);
        if (code == "PURCH.RECEIPTS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "SALES.DELIVERIES.VIEW")
            return (false, true, false, false, false, false);
        if (code == "RPT.INVENTORY.VIEW")
            return (false, true, false, false, false, true);
        if (code == "SALES.DISPATCH.PREPARE")
            return (true, true, true, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// Grants warehouse access code by code instead of by prefix, so a "WH." code missing from
    /// these lists gets NoAccess. The groups rise from view-only (second flag), through create and
    /// receive codes (first two flags), to location, lot and receipt-condition management (first
    /// three flags).
    /// </summary>
    private static PermissionFlags WarehouseStaffPermissions(string code)
    {
        if (code == "WH.INVENTORY.VIEW" || code == "WH.LOTS.VIEW" || code == "WH.TRANSFERS.VIEW"
            || code == "WH.TRANSACTIONS.VIEW" || code == "WH.SHELFLIFE.VIEW" || code == "WH.PRODRECEIVE.VIEW"
            || code == "WH.WAREHOUSES.VIEW" || code == "WH.LOCATIONS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "WH.TRANSFERS.CREATE" || code == "WH.TRANSFERS.RECEIVE" || code == "WH.COUNTS.CREATE"
            || code == "WH.COUNTS.VIEW" || code == "WH.TRANSACTIONS.CREATE")
            return (true, true, false, false, false, false);
        if (code == "WH.BARCODE.VIEW" || code == "WH.BARCODE.MANAGE")
            return (true, true, false, false, false, false);
        if (code == "WH.PRODRECEIVE.MANAGE")
            return (true, true, false, false, false, false);
        if (code == "WH.LOCATIONS.MANAGE" || code == "WH.LOTS.MANAGE")
            return (true, true, true, false, false, false);
        if (code == "WH.RECEIPTS.CONDITION")
            return (true, true, true, false, false, false);
        if (code == "LOG.VEHICLES.VIEW" || code == "LOG.DRIVERS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "SALES.DISPATCH.PREPARE")
            return (true, true, true, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// Finance prefixes are split: "FIN." codes get five flags including the fifth, and "ACC."
    /// codes get the first three plus the sixth.
    /// </summary>
    private static PermissionFlags FinanceManagerPermissions(string code)
    {
        if (code.StartsWith("FIN."))
            return (true, true, true, false, true, true);
        if (code.StartsWith("ACC."))
            return (true, true, true, false, false, true);
        if (code == "RPT.FINANCE.VIEW")
            return (false, true, false, false, false, true);
        return NoAccess;
    }

    /// <summary>
    /// Finance views are read-only, except journal view and create, which get the first two flags.
    /// The listed accounting report views add the sixth flag. For example, "FIN.JOURNAL.CREATE"
    /// returns (true, true, false, false, false, false) and "FIN.BANK.CREATE" returns NoAccess.
    /// </summary>
    private static PermissionFlags AccountantPermissions(string code)
    {
        if (code == "FIN.BANK.VIEW" || code == "FIN.CHECKS.VIEW" || code == "FIN.CASH.VIEW"
            || code == "FIN.CUSTTRANS.VIEW" || code == "FIN.SUPPTRANS.VIEW" || code == "FIN.CHARTACC.VIEW"
            || code == "FIN.COSTCENTER.VIEW" || code == "FIN.CASHREGISTER.VIEW" || code == "FIN.RECEIPTS.VIEW"
            || code == "FIN.TRANSFERS.VIEW" || code == "FIN.EXPENSE.VIEW")
            return (false, true, false, false, false, false);
        if (code == "FIN.JOURNAL.VIEW" || code == "FIN.JOURNAL.CREATE")
            return (true, true, false, false, false, false);
        if (code == "ACC.LEDGER.VIEW" || code == "ACC.TRANSACTIONS.VIEW" || code == "ACC.TRIALBALANCE.VIEW"
            || code == "ACC.INCOMESTATEMENT.VIEW" || code == "ACC.BALANCESHEET.VIEW" || code == "ACC.AGING.VIEW"
            || code == "ACC.VAT.VIEW")
            return (false, true, false, false, false, true);
        return NoAccess;
    }

    /// <summary>
    /// Any "HR." code gets five flags, and every code from any other module gets NoAccess.
    /// </summary>
    private static PermissionFlags HumanResourcesManagerPermissions(string code)
    {
        if (code.StartsWith("HR."))
            return (true, true, true, false, true, true);
        return NoAccess;
    }

    /// <summary>
    /// "LOG." codes get the first three flags and the sixth. The listed warehouse and delivery
    /// views give only the second.
    /// </summary>
    private static PermissionFlags LogisticsPermissions(string code)
    {
        if (code.StartsWith("LOG."))
            return (true, true, true, false, false, true);
        if (code == "WH.TRANSFERS.VIEW" || code == "WH.INVENTORY.VIEW" || code == "WH.LOTS.VIEW")
            return (false, true, false, false, false, false);
        if (code == "SALES.DELIVERIES.VIEW")
            return (false, true, false, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// "MNT." codes get the first three flags, and no code here sets the fifth or sixth.
    /// </summary>
    private static PermissionFlags MaintenancePermissions(string code)
    {
        if (code.StartsWith("MNT."))
            return (true, true, true, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// CRM codes get the first three flags plus the sixth, and the three listed customer views are
    /// view-only.
    /// </summary>
    private static PermissionFlags CustomerRelationsPermissions(string code)
    {
        if (code.StartsWith("CRM."))
            return (true, true, true, false, false, true);
        if (code == "CUST.CUSTOMERS.VIEW" || code == "CUST.CONTACTS.VIEW" || code == "CUST.NOTES.VIEW")
            return (false, true, false, false, false, false);
        return NoAccess;
    }

    /// <summary>
    /// System, integration and document prefixes get the first three flags plus the sixth. Report
    /// codes under "RPT." get only the second and sixth flags.
    /// </summary>
    private static PermissionFlags InformationTechnologyPermissions(string code)
    {
        if (code.StartsWith("SYS."))
        {
            // This check must stay inside the "SYS." block and before its general return.
            // Otherwise "SYS.USERS.DELETE" would receive (true, true, true, false, false, true)
            // instead of only the second flag.
            if (code == "SYS.USERS.DELETE")
                return (false, true, false, false, false, false);
            return (true, true, true, false, false, true);
        }
        if (code.StartsWith("INT."))
            return (true, true, true, false, false, true);
        if (code.StartsWith("DOC."))
            return (true, true, true, false, false, true);
        if (code.StartsWith("RPT."))
            return (false, true, false, false, false, true);
        return NoAccess;
    }
}
