/*
 * Static yes/no checks for form input: text length, numeric ranges, formats for e-mail, phone, tax
 * number, Turkish identity number, codes, URLs and IBANs, plus dates and collections. Most checks
 * treat null or whitespace text as invalid, but HasMaxLength treats it as valid. ValidateAll turns
 * a list of already-evaluated conditions into the first failing message, and ValidateAny reports
 * whether any condition held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CYRIVIA.Desktop.Helpers
{
    public static class ValidationHelper
    {
        public static bool IsNullOrEmpty(string? value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool HasMinLength(string? value, int minLength)
        {
            // Whitespace-only text fails even when minLength is 0.
            return !string.IsNullOrWhiteSpace(value) && value.Length >= minLength;
        }

        public static bool HasMaxLength(string? value, int maxLength)
        {
            // Blank text passes, so an optional field is only held to the upper bound once it is
            // filled in.
            return string.IsNullOrWhiteSpace(value) || value.Length <= maxLength;
        }

        public static bool IsLengthBetween(string? value, int minLength, int maxLength)
        {
            // Because HasMinLength rejects blank text, blank input always fails here, even with a
            // minimum of zero.
            return HasMinLength(value, minLength) && HasMaxLength(value, maxLength);
        }

        public static bool IsPositive(decimal value)
        {
            return value > 0;
        }

        public static bool IsNonNegative(decimal value)
        {
            return value >= 0;
        }

        public static bool IsInRange(decimal value, decimal min, decimal max)
        {
            // Both bounds are inclusive, so IsValidPercentage accepts exactly 0 and 100.
            return value >= min && value <= max;
        }

        public static bool IsValidPercentage(decimal value)
        {
            return IsInRange(value, 0, 100);
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                var emailRegex = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
                return Regex.IsMatch(email, emailRegex, RegexOptions.IgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsValidPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
                return false;

            // Spaces, dashes, plus signs and parentheses are stripped, and only the digit count of
            // 10 to 12 is checked.
            var digitsOnly = Regex.Replace(phone, @"[^\d]", "");
            return digitsOnly.Length >= 10 && digitsOnly.Length <= 12;
        }

        public static bool IsValidTaxNumber(string taxNumber)
        {
            if (string.IsNullOrWhiteSpace(taxNumber))
                return false;

            // Only the count of exactly 10 digits is checked after non-digits are removed; no
            // check digit is computed.
            var digitsOnly = Regex.Replace(taxNumber, @"[^\d]", "");
            return digitsOnly.Length == 10;
        }

        public static bool IsValidTcNo(string tcNo)
        {
            if (string.IsNullOrWhiteSpace(tcNo))
                return false;

            // Non-digits are removed first, so spaced or dashed input is accepted.
            var digitsOnly = Regex.Replace(tcNo, @"[^\d]", "");
            if (digitsOnly.Length != 11)
                return false;

            if (digitsOnly[0] == '0')
                return false;

            if (!long.TryParse(digitsOnly, out _))
                return false;

            var digits = digitsOnly.Select(c => int.Parse(c.ToString())).ToArray();

            // The first sum uses the 1st, 3rd, 5th, 7th and 9th digits and the second uses the
            // 2nd, 4th, 6th and 8th. For 10000000146, odd = 2, even = 0, and (14 − 0) % 10 = 4
            // matches the tenth digit.
            var odd = digits[0] + digits[2] + digits[4] + digits[6] + digits[8];
            var even = digits[1] + digits[3] + digits[5] + digits[7];
            var check1 = (odd * 7 - even) % 10;
            if (check1 != digits[9])
                return false;

            // The last digit must equal the sum of the first ten digits mod 10. For 10000000146
            // the sum is 6, which matches the eleventh digit.
            var sum = digits.Take(10).Sum();
            var check2 = sum % 10;
            if (check2 != digits[10])
                return false;

            return true;
        }

        public static bool IsValidCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;

            // Only ASCII letters, digits, underscore and hyphen are allowed, so Turkish letters
            // such as "ç" fail.
            var codeRegex = @"^[a-zA-Z0-9_-]+$";
            return Regex.IsMatch(code, codeRegex);
        }

        public static bool IsAlphanumeric(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var alphanumericRegex = @"^[a-zA-Z0-9]+$";
            return Regex.IsMatch(value, alphanumericRegex);
        }

        public static bool IsValidDate(DateTime? date)
        {
            // Rejects null and the exact DateTime.MinValue and MaxValue.
            return date.HasValue && date.Value > DateTime.MinValue && date.Value < DateTime.MaxValue;
        }

        public static bool IsEndDateAfterStartDate(DateTime? startDate, DateTime? endDate)
        {
            // A missing bound counts as valid, and equal dates pass.
            if (!startDate.HasValue || !endDate.HasValue)
                return true;

            return endDate.Value >= startDate.Value;
        }

        public static bool IsFutureDate(DateTime? date)
        {
            if (!date.HasValue)
                return false;

            // Compares against local DateTime.Now including time of day, so a date taken at
            // midnight of today is not in the future.
            return date.Value > DateTime.Now;
        }

        public static bool IsPastDate(DateTime? date)
        {
            if (!date.HasValue)
                return false;

            return date.Value < DateTime.Now;
        }

        public static bool IsEmptyCollection<T>(IEnumerable<T> collection)
        {
            // A null collection counts as empty instead of throwing.
            return collection == null || !collection.Any();
        }

        public static bool HasItems<T>(IEnumerable<T> collection)
        {
            return collection != null && collection.Any();
        }

        public static (bool IsValid, string? ErrorMessage) ValidateAll(params (bool Condition, string ErrorMessage)[] rules)
        {
            // Rules are checked in order and the first false condition's message is returned.
            foreach (var (condition, errorMessage) in rules)
            {
                if (!condition)
                    return (false, errorMessage);
            }

            return (true, null);
        }

        public static bool ValidateAny(params bool[] conditions)
        {
            // With no arguments this returns false.
            return conditions.Any(c => c);
        }

        public static bool IsValidUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            // Only absolute http or https addresses pass; relative paths and other schemes such as
            // ftp fail.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static bool IsValidIban(string iban)
        {
            if (string.IsNullOrWhiteSpace(iban))
                return false;

            // Only spaces are removed; the checks are the TR prefix, a total length of 26, and
            // letters or digits only, with no mod-97 checksum.
            var normalized = iban.Replace(" ", "").ToUpper();

            if (!normalized.StartsWith("TR"))
                return false;

            if (normalized.Length != 26)
                return false;

            if (!Regex.IsMatch(normalized, @"^[A-Z0-9]+$"))
                return false;

            return true;
        }
    }
}
