/*
 * Shared constants grouped into nested static classes: application identity strings, date format
 * patterns, paging and expiry defaults, and module name keys. All are compile-time constants, so
 * referencing code gets copies of the values baked in at build time.
 */
namespace CYRIVIA.Shared.Constants;

public static class AppConstants
{
    // Application
    public const string ApplicationName = "CYRIVIA ERP";
    public const string CompanyName = "Örnek Ticaret Ltd. Şti.";
    public const string Version = "1.0.0";

    // Date Formats
    public static class DateFormats
    {
        /// <summary>
        /// The dotted, day-first patterns follow Turkish conventions, which matches DefaultLanguage
        /// tr-TR below.
        /// </summary>
        public const string ShortDate = "dd.MM.yyyy";
        public const string LongDate = "dd MMMM yyyy";
        public const string DateTime = "dd.MM.yyyy HH:mm";
        public const string DateTimeWithSeconds = "dd.MM.yyyy HH:mm:ss";
        /// <summary>
        /// Year-month-day order makes these strings sort in date order.
        /// </summary>
        public const string ISODate = "yyyy-MM-dd";
        /// <summary>
        /// Eight digits with no separators.
        /// </summary>
        public const string LotDateFormat = "yyyyMMdd";
    }

    // Defaults
    public static class Defaults
    {
        public const int PageSize = 20;
        public const int MaxPageSize = 100;
        public const int ExpiryAlertDays = 30;
        public const int WarningExpiryDays = 60;
        public const string DefaultCurrency = "TRY";
        public const string DefaultLanguage = "tr-TR";
    }

    // Module Names
    public static class Modules
    {
        /// <summary>
        /// Plain string keys with no behavior of their own.
        /// </summary>
        public const string System = "System";
        public const string MDM = "MDM";
        public const string HR = "HR";
        public const string Production = "Production";
        public const string Sales = "Sales";
        public const string Purchasing = "Purchasing";
        public const string Warehouse = "Warehouse";
        public const string Quality = "Quality";
        public const string Finance = "Finance";
        public const string Traceability = "Traceability";
    }
}
