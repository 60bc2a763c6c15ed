/*
 * Wraps one ClientMachine record as a read-only row for a device list, passing most values through
 * and deriving display text, local times and online state. Online and outdated flags are fixed
 * when the row is built, while the last-seen text uses the current clock on each read.
 */
using CYRIVIA.Domain.Entities.System;
using System;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>Kayıtlı istemci — Sistem Yöneticisi &gt; Bağlı Cihazlar ekranı.</summary>
public class ClientRow
{
    private readonly ClientMachine _m;
    public ClientRow(ClientMachine m, bool isOutdated, DateTime utcNow)
    {
        _m = m;
        IsOutdated = isOutdated;
        // Only desktop clients can count as online, and only if seen within three minutes of the
        // given time; mobile rows always show last-seen text instead.
        IsOnline = m.Source == "DESKTOP"
            && m.LastSeenAt >= utcNow.AddMinutes(-3);
    }

    public int Id => _m.Id;
    public string ClientKey => _m.ClientKey;

    public string Source => _m.Source;
    public string SourceDisplay => _m.Source == "MOBILE" ? "Mobil" : "Masaüstü";
    public bool IsMobile => _m.Source == "MOBILE";

    public string DisplayName => string.IsNullOrWhiteSpace(_m.MachineName) ? _m.ClientKey : _m.MachineName;
    public string? MachineName => _m.MachineName;
    public string? DeviceModel => _m.DeviceModel;
    public string? OsVersion => _m.OsVersion;
    public string? AppVersion => _m.AppVersion;
    public string? IpAddress => _m.IpAddress;
    public string? WindowsUser => _m.WindowsUser;
    public string? LastUsername => _m.LastUsername;
    /// <summary>
    /// Falls back from the app login name to the Windows user, then to a dash when both are blank.
    /// </summary>
    public string LastUserDisplay => string.IsNullOrWhiteSpace(_m.LastUsername) ? (string.IsNullOrWhiteSpace(_m.WindowsUser) ? "—" : _m.WindowsUser!) : _m.LastUsername!;
    public int LoginCount => _m.LoginCount;
    public string? Notes => _m.Notes;

    public DateTime FirstSeenLocal => DateTime.SpecifyKind(_m.FirstSeenAt, DateTimeKind.Utc).ToLocalTime();
    public DateTime LastSeenAt => _m.LastSeenAt;
    public DateTime LastSeenLocal => DateTime.SpecifyKind(_m.LastSeenAt, DateTimeKind.Utc).ToLocalTime();

    public bool IsOnline { get; }
    public bool IsOutdated { get; }

    public string StatusDisplay => IsOnline ? "ÇEVRİMİÇİ" : SonGorulmeMetni;

    private string SonGorulmeMetni
    {
        get
        {
            var gecen = DateTime.UtcNow - _m.LastSeenAt;
            // Gaps under a minute still show one minute, so 30 seconds gives "1 dk önce"; 90
            // minutes reaches the next branch as "1 sa önce".
            if (gecen.TotalMinutes < 60) return $"{(int)Math.Max(1, gecen.TotalMinutes)} dk önce";
            if (gecen.TotalHours < 24) return $"{(int)gecen.TotalHours} sa önce";
            if (gecen.TotalDays < 30) return $"{(int)gecen.TotalDays} gün önce";
            return LastSeenLocal.ToString("dd.MM.yyyy");
        }
    }
}
