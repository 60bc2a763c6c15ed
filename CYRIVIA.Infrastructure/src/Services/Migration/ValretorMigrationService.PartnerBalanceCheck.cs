using System.Linq.Expressions;
using System.Text.Json;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Migration.Mappers;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Two-phase migration service for migrating data from VALRETOR MS SQL Server to CYRIVIA PostgreSQL.
/// Uses integer cari_kod as natural keys for migration, maps to CYRIVIA's auto-increment IDs.
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Tests connection to VALRETOR database.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        ValretorConnectionSettings settings,
        CancellationToken ct = default)
    {
        try
        {
            await using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            // Get SQL Server version
            var versionCommand = new SqlCommand("SELECT @@VERSION", connection);
            var version = await versionCommand.ExecuteScalarAsync(ct) as string;

            // Get table count
            var tableCommand = new SqlCommand(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'",
                connection);
            // COUNT(*) comes back as an int, so the cast is direct; null falls back to 0.
            var tableCount = (int)(await tableCommand.ExecuteScalarAsync(ct) ?? 0);

            // Get basic statistics
            var stats = await GetStatisticsInternalAsync(connection, ct);

            return new ConnectionTestResult
            {
                IsSuccess = true,
                Message = "Bağlantı başarılı!",
                DatabaseVersion = version?.Split('\n').FirstOrDefault()?.Trim(),
                TableCount = tableCount,
                Statistics = stats
            };
        }
        catch (Exception ex)
        {
            return new ConnectionTestResult
            {
                IsSuccess = false,
                Message = $"Bağlantı hatası: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Verifies that migrated partner balances match source VALRETOR data.
    /// Useful for identifying discrepancies after migration.
    /// </summary>
    public async Task<MigrationBalanceVerificationResult> VerifyPartnerBalancesAsync(
        ValretorConnectionSettings settings,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var startedAt = DateTime.UtcNow;
        var discrepancies = new List<PartnerBalanceVerification>();
        var errors = new List<string>();
        var verifiedCount = 0;
        var matchedCount = 0;

        try
        {
            progress?.Report(new MigrationProgress
            {
                CurrentStep = "Bakiye doğrulama hazırlığı...",
                Percentage = 0
            });

            // Load CYRIVIA partner balances
            var cyriviaBalances = new Dictionary<string, (decimal Debt, decimal Credit)>();

            // The context is disposed before the VALRETOR connection opens, so both are never held at
            // once.
            await using (var dbContext = CreateDbContext())
            {
                var partners = await dbContext.BusinessPartners
                    .Where(p => p.ValretorCariKod != null)
                    .Select(p => new { p.ValretorCariKod, p.CurrentBalance })
                    .ToListAsync(ct);

                foreach (var partner in partners)
                {
                    if (partner.ValretorCariKod != null)
                    {
                        // The single signed balance is split into a debt/credit pair so it can be
                        // compared with VALRETOR's separate BORC1/ALACAK1 columns: 250 becomes (250,
                        // 0), -80 becomes (0, 80). A zero balance becomes (0, 0).
                        cyriviaBalances[partner.ValretorCariKod] = (
                            partner.CurrentBalance >= 0 ? partner.CurrentBalance : 0,
                            partner.CurrentBalance < 0 ? -partner.CurrentBalance : 0
                        );
                    }
                }
            }

            progress?.Report(new MigrationProgress
            {
                CurrentStep = "VALRETOR bakiyeleri kontrol ediliyor...",
                Percentage = 10,
                ProcessedRecords = 0,
                TotalRecords = cyriviaBalances.Count
            });

            // Connect to VALRETOR and load balances
            await using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            // Partners with both columns zero or null are excluded, so an CYRIVIA partner with a
            // nonzero balance whose VALRETOR balance is zero is not flagged.
            var sql = @"
                SELECT QCARI_KOD, QCARI_BORC1, QCARI_ALACAK1, QCARI_ADI
                FROM QCARI
                WHERE (QCARI_BORC1 > 0 OR QCARI_ALACAK1 > 0)";

            await using var command = new SqlCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                ct.ThrowIfCancellationRequested();
                verifiedCount++;

                var valretorCode = reader.GetInt32(0);
                // CYRIVIA stores the code as a string, so the integer is converted to its plain
                // decimal form for the lookup; a stored value with leading zeros or spaces would
                // not match.
                var valretorKey = valretorCode.ToString();
                var valretorBorc = DecimalConverter.ToDecimalOrZero(reader.IsDBNull(1) ? (decimal?)null : reader.GetDecimal(1));
                var valretorAlacak = DecimalConverter.ToDecimalOrZero(reader.IsDBNull(2) ? (decimal?)null : reader.GetDecimal(2));
                var partnerName = reader.IsDBNull(3) ? "" : reader.GetString(3);

                // Only VALRETOR rows whose code exists in CYRIVIA are compared; a VALRETOR partner with no CYRIVIA
                // match is counted as verified but lands in neither the matched nor the
                // discrepancy count. CYRIVIA partners absent from the VALRETOR query are never reported.
                if (cyriviaBalances.TryGetValue(valretorKey, out var cyriviaBalance))
                {
                    var borcDiff = Math.Abs(valretorBorc - cyriviaBalance.Debt);
                    var alacakDiff = Math.Abs(valretorAlacak - cyriviaBalance.Credit);

                    // Allow small rounding differences (< 0.01)
                    if (borcDiff > 0.01m || alacakDiff > 0.01m)
                    {
                        discrepancies.Add(new PartnerBalanceVerification
                        {
                            ValretorCariKod = valretorCode,
                            PartnerName = partnerName,
                            ValretorBorcBakiyesi = valretorBorc,
                            ValretorAlacakBakiyesi = valretorAlacak,
                            CyriviaBorcBakiyesi = cyriviaBalance.Debt,
                            CyriviaAlacakBakiyesi = cyriviaBalance.Credit,
                            Description = $"{partnerName} (VALRETOR: {valretorCode})"
                        });
                    }
                    else
                    {
                        matchedCount++;
                    }
                }

                // Percentage is scaled against the CYRIVIA partner count, while verifiedCount counts
                // VALRETOR rows, so it can exceed 95 or divide by zero when CYRIVIA has no coded partners;
                // progress is only reported every 500 rows.
                if (verifiedCount % 500 == 0)
                {
                    progress?.Report(new MigrationProgress
                    {
                        CurrentStep = "Bakiye karşılaştırması yapılıyor...",
                        Percentage = 10 + (int)((double)verifiedCount / cyriviaBalances.Count * 85),
                        ProcessedRecords = verifiedCount,
                        TotalRecords = cyriviaBalances.Count
                    });
                }
            }

            progress?.Report(new MigrationProgress
            {
                CurrentStep = "Bakiye doğrulama tamamlandı!",
                Percentage = 100,
                ProcessedRecords = verifiedCount,
                TotalRecords = verifiedCount,
                ErrorCount = errors.Count,
                Errors = errors
            });
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure stops the scan, and the counts gathered so far are still returned,
            // with IsSuccess false because an error is recorded.
            errors.Add($"Doğrulama hatası: {ex.Message}");
        }

        // Success requires both no errors and no discrepancies; unmatched VALRETOR partners do not
        // affect it.
        return new MigrationBalanceVerificationResult
        {
            IsSuccess = errors.Count == 0 && discrepancies.Count == 0,
            TotalPartnersVerified = verifiedCount,
            PartnersWithMatchingBalance = matchedCount,
            PartnersWithDiscrepancy = discrepancies.Count,
            Discrepancies = discrepancies,
            Errors = errors,
            StartedAt = startedAt,
            CompletedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns null when no partner carries this code; if several do, only the first one found is
    /// used.
    /// </summary>
    private async Task<decimal?> GetCyriviaCariBalanceAsync(CyriviaDbContext dbContext, string cariKod, CancellationToken ct)
    {
        var partner = await dbContext.BusinessPartners
            .Where(x => x.ValretorCariKod == cariKod)
            .FirstOrDefaultAsync(ct);

        return partner?.CurrentBalance;
    }
}
