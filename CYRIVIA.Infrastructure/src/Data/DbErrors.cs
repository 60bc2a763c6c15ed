/*
 * Sorts exceptions from SQL Server or PostgreSQL into categories that do not depend on the
 * provider: unique violation, foreign key violation, connectivity failure and missing schema
 * object. Each check walks the InnerException chain, so a wrapping exception does not hide the
 * driver error. The unique and foreign key checks first unwrap a DbUpdateException to its inner
 * exception. The connectivity and schema checks start from the exception they are given. The
 * methods share no state and can be called in any order.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Veritabanı sağlayıcısı (hedef: PostgreSQL; geliştirme: SQL Server) üzerinden
/// gelen hataları provider'dan bağımsız, kod içinde otomatik hata yönetimi
/// uygulayabilmek için sınıflandırır.
/// </summary>
public static class DbErrors
{
    /// <summary>
    /// Aynı değere sahip unique constraint ihlali mi? (SQL Server 2601/2627, PG 23505)
    /// constraintName verilirse yalnızca o constraint ihlali sayılır.
    /// </summary>
    public static bool IsUniqueViolation(Exception ex, string? constraintName = null)
    {
        // If a DbUpdateException has no inner exception, the walk starts from the
        // DbUpdateException itself, matches neither provider type, and the method returns false.
        var inner = ex is DbUpdateException due ? due.InnerException ?? due : ex;

        for (var e = inner; e != null; e = e.InnerException)
        {
            // The first SQL Server or PostgreSQL unique error in the chain decides the result;
            // deeper exceptions are not examined.
            if (e is Microsoft.Data.SqlClient.SqlException sql && (sql.Number == 2601 || sql.Number == 2627))
            {
                if (constraintName == null) return true;
                // No constraint-name property is read here, so the name is matched as a
                // case-insensitive substring of the error message text.
                return sql.Message.Contains(constraintName, StringComparison.OrdinalIgnoreCase);
            }
            else if (e is PostgresException pg && pg.SqlState == PostgresErrorCodes.UniqueViolation)
            {
                if (constraintName == null) return true;
                // PostgreSQL reports the constraint name directly, so this is an exact match that
                // ignores case; a null ConstraintName gives false.
                return string.Equals(pg.ConstraintName, constraintName, StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    /// <summary>Bağlantı / sunucu erişim sorunu mu? (zaman aşımı, kapalı erişim)</summary>
    public static bool IsConnectivity(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is Microsoft.Data.SqlClient.SqlException sql)
            {
                var n = sql.Number;
                // Any SqlException stops the walk. A number in this list returns true; any other
                // number returns true only when the severity Class is 20 or higher.
                if (n is -2 or 0 or 2 or 20 or 53 or 64 or 121
                         or 233 or 258
                         or 10053 or 10054 or 10060 or 10061 or 11001)
                    return true;
                return sql.Class >= 20;
            }
            else if (e is Npgsql.NpgsqlException npg && npg.IsTransient)
            {
                // PostgresException derives from NpgsqlException, so a transient server error is
                // caught here first. A plain NpgsqlException that is not transient falls through
                // every branch and the walk continues into its inner exception.
                return true;
            }
            else if (e is PostgresException)
            {
                // A PostgresException that is not transient means the server replied with an
                // error, so the walk ends as not a connectivity problem.
                return false;
            }
            else if (e is System.Net.Sockets.SocketException || e is TimeoutException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>FK ihlali — yazılan satırın referans aldığı bir tablonun karşılığı yok.</summary>
    public static bool IsForeignKeyViolation(Exception ex)
    {
        var inner = ex is DbUpdateException due ? due.InnerException ?? due : ex;

        for (var e = inner; e != null; e = e.InnerException)
        {
            if (e is Microsoft.Data.SqlClient.SqlException sql && sql.Number == 547) // FK violation
                return true;
            if (e is PostgresException pg && pg.SqlState == PostgresErrorCodes.ForeignKeyViolation) // 23503
                return true;
        }

        return false;
    }

    /// <summary>Tablo / kolon bulunamadı (migration eksik/uyumsuz şema).</summary>
    public static bool IsMissingSchemaObject(Exception ex)
    {
        // SqlException and PostgresException codes outside the lists do not end the walk here. The
        // loop moves on to the inner exception and returns false only when the chain is exhausted.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is Microsoft.Data.SqlClient.SqlException sql)
            {
                var n = sql.Number;
                if (n is 208 or 207 or 2812 or 4104 or 1088)
                    return true;
            }
            else if (e is PostgresException pg)
            {
                var code = pg.SqlState;
                if (code is PostgresErrorCodes.UndefinedTable
                         or PostgresErrorCodes.UndefinedColumn
                         or PostgresErrorCodes.UndefinedFunction
                         or PostgresErrorCodes.InvalidSchemaName)
                    return true;
            }
        }

        return false;
    }
}
