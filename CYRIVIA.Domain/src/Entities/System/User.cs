/*
 * Holds a login account with its names, password hash, login-state values and preferences, plus a
 * computed FullName.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.System;

/// <summary>Program kullanıcısı; bir personele bağlı olabilir.</summary>
public class User : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty string, and this class does no hashing of its own.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public int? EmployeeId { get; set; }
    public bool MustChangePassword { get; set; }
    public bool IsTwoFactorEnabled { get; set; }
    /// <summary>
    /// A plain counter that nothing in this class raises, resets or limits.
    /// </summary>
    public int FailedLoginAttempts { get; set; }
    public string? PreferredLanguage { get; set; }
    public string? TimeZone { get; set; }

    /// <summary>
    /// NotMapped keeps FullName out of the table, and an empty LastName leaves a trailing space
    /// that Trim removes.
    /// </summary>
    [NotMapped]
    public string FullName => $"{FirstName} {LastName}".Trim();
}
