/*
 * Adds extra columns and a user/date index to the PostgreSQL audit log table through a DDL
 * executor that the caller supplies, so the class never opens a connection itself. Every statement
 * uses IF NOT EXISTS, so running it again after it has applied changes nothing.
 */
using System;
using System.Threading.Tasks;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// PostgreSQL tarafında şema evrimi: denetim izi sütunları ve indeksleri için
/// idempotent (IF NOT EXISTS) DDL. Her çalıştırmada güvenle tekrar uygulanabilir.
/// </summary>
public static class SchemaEvolutionPg
{
    /// <summary>
    /// All seven statements go to runDdl as one string. UserId is the first key of the composite
    /// index and ActionDate the second, so it serves queries keyed on a user.
    /// </summary>
    public static async Task ApplyAsync(Func<string, Task> runDdl, Action<string>? log = null)
    {
        // 2026-08-10 İŞLEM-GÜNLÜĞÜ: AuditLogs zenginleştirme sütunları + görüntüleyici indeksi.
        await Adim(runDdl, log,
            "2026-08-10 İŞLEM-GÜNLÜĞÜ: AuditLogs Module/Summary/DocumentNo/Source/MachineName/Severity + IX_AuditLogs_User_Date",
            @"ALTER TABLE ""System"".""AuditLogs"" ADD COLUMN IF NOT EXISTS ""Module"" character varying(40);
ALTER TABLE ""System"".""AuditLogs"" ADD COLUMN IF NOT EXISTS ""Summary"" character varying(500);
ALTER TABLE ""System"".""AuditLogs"" ADD COLUMN IF NOT EXISTS ""DocumentNo"" character varying(50);
ALTER TABLE ""System"".""AuditLogs"" ADD COLUMN IF NOT EXISTS ""Source"" character varying(20);
ALTER TABLE ""System"".""AuditLogs"" ADD COLUMN IF NOT EXISTS ""MachineName"" character varying(100);
ALTER TABLE ""System"".""AuditLogs"" ADD COLUMN IF NOT EXISTS ""Severity"" character varying(10);
CREATE INDEX IF NOT EXISTS ""IX_AuditLogs_User_Date"" ON ""System"".""AuditLogs"" (""UserId"", ""ActionDate"");");
    }

    private static async Task Adim(Func<string, Task> runDdl, Action<string>? log, string ad, string sql)
    {
        // Both success and failure are logged under the step name. The exception is then rethrown,
        // so a failed step ends ApplyAsync and the caller sees the error.
        try { await runDdl(sql); log?.Invoke("[ŞEMA-PG] ✓ " + ad); }
        catch (Exception ex) { log?.Invoke($"[ŞEMA-PG] ✕ {ad}: {ex.Message}"); throw; }
    }
}
