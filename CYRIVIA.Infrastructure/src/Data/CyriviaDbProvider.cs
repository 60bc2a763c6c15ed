/*
 * Lists two database providers, each with a fixed integer value.
 */
namespace CYRIVIA.Infrastructure.Data;

public enum CyriviaDbProvider
{
    /// <summary>
    /// Explicit values keep each number fixed even if members are reordered.
    /// </summary>
    SqlServer = 0,
    PostgreSql = 1
}
