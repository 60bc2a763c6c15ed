/*
 * Holds the connection to a PDKS SQL Server database (address, port defaulting to 1433, database,
 * login, certificate trust), together with the sync interval, which defaults to 30 minutes, and
 * the time, status and counts of the last sync.
 */
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Infrastructure.Pdks.Entities;

/// <summary>
/// PDKS (SQL Server) veritabanı bağlantı ayarı — CYRIVIA veritabanında tutulur; tek aktif kayıt kullanılır.
/// </summary>
public class PdksConnectionSetting : BaseEntity
{
    public string ServerAddress { get; set; } = "";
    public int ServerPort { get; set; } = 1433;
    public string DatabaseName { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool TrustServerCertificate { get; set; } = true;
    public int SyncIntervalMinutes { get; set; } = 30;
    public DateTime? LastSyncAt { get; set; }
    public string? LastSyncStatus { get; set; }
    public int LastSyncLogCount { get; set; }
    public int LastSyncNewCount { get; set; }
    public int? LastSyncErrorCount { get; set; }
}
