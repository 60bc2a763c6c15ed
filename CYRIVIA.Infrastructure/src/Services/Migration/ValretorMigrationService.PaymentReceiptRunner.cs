/*
 * Copies payment receipts from a VALRETOR SQL Server database into the application's own database.
 * MigrateAsync first checks the source connection. It then loads partner and optional mapping
 * tables from the target and runs each enabled table step, reporting phases through IProgress. A
 * single MigrationProgress instance is handed to the table steps, which add to its row counters,
 * and its totals end up in the result message. Source rows are read with raw SQL. Target contexts
 * come from GetContextAsync, which builds a new context on every call.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.ValueObjects;

namespace CYRIVIA.Infrastructure.Services.Migration;

public class ValretorMigrationService :
    IValretorMigrationService
{
    #region PUBLIC METHODS

    /// <summary>
    /// Returns a MigrationResult instead of throwing. Cancellation and every other exception are
    /// turned into Success = false with a message. With null options, no table step runs, yet the
    /// result still reports success with counts of 0/0.
    /// </summary>
    public async Task<MigrationResult> MigrateAsync(
        ValretorConnectionSettings settings,
        IProgress<MigrationProgress>? progress,
        MigrationOptions? options,
        CancellationToken ct = default)
    {
        MigrationResult result = new() { TabloAdi = "Tum Tablolar" };
        MigrationProgress migrationProgress = new();

        try
        {
            #region CONECTION CONTROL
            // MigrationProgress is a record, so each report sends a copy made with "with". Later
            // changes to migrationProgress are not seen by earlier reports.
            progress?.Report(migrationProgress with
            { Phase = MigrationPhase.Connecting, CurrentTable = "Baglanti kontrol ediliyor..." });

            string connectionString = GetConnectionString(settings);
            // Either returns true or throws InvalidOperationException. A failed or cancelled test
            // therefore lands in the general catch below, not the cancellation branch.
            await TestConnectionAsync(connectionString, ct);
            #endregion

            progress?.Report(migrationProgress with
            { Phase = MigrationPhase.LoadingMappings, CurrentTable = "Eslestirmeler yukleniyor..." });

            CyriviaDbContext cyriviaContext = await GetContextAsync(settings);

            #region Load partners

            // Keys are upper-cased with the invariant culture, so lookups must upper-case too. A
            // later partner with the same key overwrites an earlier one.
            Dictionary<string, (int Id, BusinessPartnerType Type)> partnersByCode = [];

            Dictionary<string, (int Id, BusinessPartnerType Type)> partnersByLegacyCode = [];

            var partnerRows = await cyriviaContext.BusinessPartners
                .AsNoTracking()
                .Select(p => new
                {
                    p.Id,
                    p.PartnerCode,
                    p.PartnerType,
                    p.LegacyValretorCode
                })
                .ToListAsync(ct);

            List<(int Id, string Code, BusinessPartnerType Type, string? LegacyCode)> allPartners =
                partnerRows.Select(p => (p.Id, p.PartnerCode, p.PartnerType, p.LegacyValretorCode)).ToList();

            foreach ((int Id, string Code, BusinessPartnerType Type, string? LegacyCode) p in allPartners)
            {
                partnersByCode[p.Code.ToUpperInvariant()] = (p.Id, p.Type);

                if (!string.IsNullOrEmpty(p.LegacyCode))
                {
                    partnersByLegacyCode[p.LegacyCode.ToUpperInvariant()] = (p.Id, p.Type);
                }
            }

            #endregion

            #region Load mappings

            Dictionary<string, int> kurumMappings = [];

            Dictionary<string, int> projeMappings = [];

            if (options?.KurumMapping == true)
            {
                // ToDictionary throws on two codes that are equal after upper-casing, and that
                // ends the whole run as a failure.
                var kurumRows = await cyriviaContext.KurumMappings.AsNoTracking()
                    .Select(m => new
                    { m.VALRETORKurumKodu, m.MevcutKurumId })
                    .ToListAsync(ct);

                kurumMappings = kurumRows.ToDictionary(m => m.VALRETORKurumKodu.ToUpperInvariant(),
                        m => m.MevcutKurumId);
            }

            if (options?.ProjeMapping == true)
            {
                var projeRows = await cyriviaContext.ProjeMappings
                .AsNoTracking()
                .Select(m => new
                {
                    m.VALRETORProjeKodu,
                    m.MevcutProjeId
                })
                .ToListAsync(ct);

                projeMappings = projeRows.ToDictionary(m => m.VALRETORProjeKodu.ToUpperInvariant(), m => m.MevcutProjeId);
            }

            #endregion

            #region Migrate each table

            // IncludeCurrentBalances gates the receipt step. Each step gets the shared
            // migrationProgress, so their counters add up.
            if (options?.IncludeCurrentBalances == true)
            {
                progress?.Report(migrationProgress with
                { Phase = MigrationPhase.MigratingReceipts, CurrentTable = "Odeme makbuzlari..." });

                // The cancellation token is not passed on, so cancelling has no effect once this
                // step has started.
                await MigratePaymentReceiptsAsync(settings, migrationProgress, options.BatchSize);
            }

            if (options?.IncludePaymentDetails == true)
            {
                progress?.Report(migrationProgress with
                { Phase = MigrationPhase.MigratingDetails, CurrentTable = "Odeme detaylari..." });

                await MigratePaymentDetailsAsync(settings, migrationProgress, options.BatchSize);
            }

            #endregion

            // A new instance is created here rather than a copy, so this final report carries no
            // row counts.
            progress?.Report(new MigrationProgress
            { Phase = MigrationPhase.Completed, CurrentTable = "Tamamlandi", PercentComplete = 100 });

            result.Success = true;
            result.Message =
                $"Migrasyon tamamlandi. {migrationProgress.MigratedRows}/{migrationProgress.TotalRows} kayit aktarildi. Atlanan: {migrationProgress.SkippedRows}";
        }
        catch(OperationCanceledException)
        {
            // This catch is placed before the general Exception catch; otherwise cancellation
            // would be reported as a failure.
            result.Success = false;
            result.Message = "Migrasyon iptal edildi";

            progress?.Report(new MigrationProgress
            {
                Phase = MigrationPhase.Cancelled,
                CurrentTable = "Iptal edildi"
            });
        }
        catch(Exception ex)
        {
            result.Success = false;
            result.Message = $"Migrasyon hatasi: {ex.Message}";
            result.Exception = ex;

            progress?.Report(new MigrationProgress
            {
                Phase = MigrationPhase.Failed,
                CurrentTable = "Hata",
                ErrorMessage = ex.Message
            });
        }

        return result;
    }

    /// <summary>
    /// Resolves the connection string from settings and delegates. Never returns false: any
    /// connection failure is thrown as InvalidOperationException.
    /// </summary>
    public async Task<bool> TestConnectionAsync(ValretorConnectionSettings settings, CancellationToken ct = default)
    {
        string connectionString = GetConnectionString(settings);
        return await TestConnectionAsync(connectionString, ct);
    }

    #endregion

    #region PRIVATE METHODS

    #region Migrate Payment Receipts

    /// <summary>
    /// For each source row, this issues two target queries, one for the contractor and one for an
    /// existing receipt. Rows are saved every batchSize rows. A batchSize of zero throws
    /// DivideByZeroException at the modulo below.
    /// </summary>
    private async Task MigratePaymentReceiptsAsync(ValretorConnectionSettings settings, MigrationProgress progress, int batchSize)
    {
        List<ValretorPaymentReceiptDto> receipts = await GetPaymentReceiptsFromValretorAsync(settings);
        // Adds rather than assigns, so totals from several steps on the same progress object
        // accumulate.
        progress.TotalRows += receipts.Count;

        using CyriviaDbContext cyriviaContext = await GetContextAsync(settings);

        int processed = 0;
        foreach (ValretorPaymentReceiptDto receipt in receipts)
        {
            // Matches the contractor by LegacyValretorCode equal to the row's YukleniciKodu. A row
            // with no match is counted as skipped and is not counted in processed.
            Contractor? contractor = await cyriviaContext.Contractors
                .FirstOrDefaultAsync(c => c.LegacyValretorCode == receipt.YukleniciKodu);

            if(contractor is null)
            {
                progress.SkippedRows++;
                continue;
            }

            // An existing receipt is identified by Year plus ReceiptNumber equal to Sno.
            // Re-running therefore updates the amounts instead of inserting duplicates.
            PaymentReceipt? existing = await cyriviaContext.PaymentReceipts
                .FirstOrDefaultAsync(r => r.Year == receipt.Yil && r.ReceiptNumber == receipt.Sno);

            if(existing is not null)
            {
                // Only the two amount fields are refreshed. Date, contractor and description keep
                // their first-migrated values.
                existing.GrossAmount = receipt.Toplam;
                existing.HakedisNet = receipt.HakNet;
            }
            else
            {
                PaymentReceipt newReceipt = new()
                {
                    LegacyIhalekHesapId = receipt.IhalekHesapId,
                    Year = receipt.Yil,
                    ReceiptNumber = receipt.Sno,
                    ContractorId = contractor.BusinessPartnerId,
                    ReceiptDate = receipt.Tarih,
                    GrossAmount = receipt.Toplam,
                    HakedisNet = receipt.HakNet,
                    CurrentMonth = receipt.MonthNameTr ?? string.Empty,
                    ContractorCode = receipt.YukleniciKodu,
                    Aciklama = receipt.Aciklama
                };

                cyriviaContext.PaymentReceipts.Add(newReceipt);
            }

            processed++;
            // Example: with batchSize 500 and 2000 total rows, the fourth save brings MigratedRows
            // to 2000 and PercentComplete to 100. Updated rows count as migrated too.
            if(processed % batchSize == 0)
            {
                await cyriviaContext.SaveChangesAsync();
                progress.MigratedRows += batchSize;

                // The ratio is computed in double before scaling. Example: 500 of 2000 gives 0.25,
                // then 25.
                int percent = (int)((double)progress.MigratedRows / progress.TotalRows * 100);
                progress.PercentComplete = percent;
            }

            // Overwritten on every row, so only the last row's log text remains.
            progress.CurrentLog = $"IhalekHesaplari aktariliyor {processed}, {receipt.YukleniciKodu}";
        }

        // Saves the tail that did not fill a batch. Example: 1250 processed rows with batchSize
        // 500 leave 250 here.
        if(processed % batchSize != 0)
        {
            await cyriviaContext.SaveChangesAsync();
            progress.MigratedRows += processed % batchSize;
        }
    }

    private async Task MigratePaymentDetailsAsync(ValretorConnectionSettings settings, MigrationProgress progress, int batchSize)
    {
    }

    #endregion

    #region Get From VALRETOR

    #region Payment Receipts

    /// <summary>
    /// Opens its own source connection and buffers every matching row in memory before returning.
    /// </summary>
    private async Task<List<ValretorPaymentReceiptDto>> GetPaymentReceiptsFromValretorAsync(ValretorConnectionSettings settings)
    {
        List<ValretorPaymentReceiptDto> list = [];

        string connectionString = GetConnectionString(settings);
        using SqlConnection connection = new(connectionString);
        await connection.OpenAsync();

        // OUTER APPLY keeps every IhalekHesaplari row with Durum = 0. It takes the highest YTRevNo
        // offer for the same YNo and year, and leaves the name columns null when none exists.
        const string sql = """
            SELECT 
                ih.AHNo, ih.[SNo], ih.YNo, ih.Kod, ih.Tarih, ih.Saat, ih.YatanKanal, 
                ih.Toplam, ih.Aciklama, ih.HakltrhKst, ih.HakKesinti, ih.HakNet, 
                ih.Durum, ih.KstDurum, ih.OdemeBelgeNo, ih.Mahsup, ih.MahsupNo, 
                ih.Yil, ih.[Ay ADI], ih.MuhasebeIslendi, ih.MuhasebeFisNo, 
                ih.ExportDonusKodu, ih.ExportFaturaNo, ih.ExportBelgeNo, ih.AlisFaturaNo, 
                ih.TeklifOdemeTipi, ih.TeklifPlSet, ih.TeklifPlSetKod, ih.TeklifSNo,
                y.YetvKisaAdi, y.YetvUzunAdi, ih.[YUklenici KODU], ih.[YUKLENICILER]
            FROM dbo.IhalekHesaplari ih OUTER APPLY (SELECT top(1) yt.YetvKisaAdi, yt.YetvUzunAdi
            FROM dbo.YuklenicilerTeklifler yt
            WHERE ih.YNo = yt.YNo AND ih.Yil = yt.YTYil ORDER BY yt.YTRevNo DESC) y
            WHERE ih.Durum = 0  
            ORDER BY ih.Yil, ih.Kod
            """;

        using SqlCommand command = new(sql, connection);
        using SqlDataReader reader = await command.ExecuteReaderAsync();

        while(await reader.ReadAsync())
        {
            // Reader ordinals follow the SELECT column order. Only columns 17, 18, 29 and 30 are
            // checked for DBNull. A NULL in any other column makes its typed getter throw, which
            // aborts the step.
            ValretorPaymentReceiptDto item = new()
            {
                DATASOURCE = 1,

                IhalekHesapId = reader.GetInt32(0), Yil = reader[17] == DBNull.Value ? 0 : reader.GetInt32(17), Sno = reader.GetInt32(1),
                Kod = reader.GetInt32(3),
                Tarih = reader.GetDateTime(4), Saat = reader.GetDateTime(5),
                YatanKanal = reader.GetString(6),
                Toplam = reader.GetDecimal(7), Aciklama = reader.GetString(8),
                HakKlt = reader.GetDecimal(9), HakKesinti = reader.GetDecimal(10), HakNet = reader.GetDecimal(11),
                Durum = reader.GetBoolean(12), KstDurum = reader.GetInt32(13), OdemeBelgeNo = reader.GetInt32(14),
                Mahsup = reader.GetInt32(15), MahsupNo = reader.GetInt32(16),
                Yil2 = reader[17] == DBNull.Value ? 0 : reader.GetInt32(17),
                AyAdi = reader[18] == DBNull.Value ? string.Empty : reader.GetString(18),
                MuhasebeIslendi = reader.GetBoolean(19), MuhasebeFisNo = reader.GetInt32(20), ExportDonusKodu = reader.GetInt32(21),
                ExportFaturaNo = reader.GetInt32(22), ExportBelgeNo = reader.GetInt32(23), AlisFaturaNo = reader.GetInt32(24), TeklifOdemeTipi = reader.GetInt32(25),
                TeklifPlSet = reader.GetString(26), TeklifPlSetKod = reader.GetString(27), TeklifSNo = reader.GetInt32(28),
                YetvKisaAdi = reader[29] == DBNull.Value ? string.Empty : reader.GetString(29), YetvUzunAdi = reader[30] == DBNull.Value ? string.Empty : reader.GetString(30), YuklenicilerKodu = reader.GetString(31), ValretorFirmaAdi = reader.GetString(32)
            };

            list.Add(item);
        }

        return list;
    }

    #endregion

    #region Payment Details

    #endregion

    #endregion


    #region Common

    /// <summary>
    /// Chooses Windows authentication or SQL login based on useWindowsAuth. Both variants enable
    /// multiple active result sets and a 30-second connect timeout.
    /// </summary>
    private static string GetConnectionString(ValretorConnectionSettings s) =>
        s.useWindowsAuth
            ? $"Server={s.server};Database={s.database};Trusted_Connection=True;Integrated Security=SSPI;TrustServerCertificate=True;MultipleActiveResultSets=True;Connect Timeout=30;Max Pool Size=200;Min Pool Size=0;Connection Lifetime=0;Packet Size=4096;Encrypt=False"
            : $"Server={s.server};Database={s.database};Integrated Security=False;User ID={s.username};Password={s.password};TrustServerCertificate=True;MultipleActiveResultSets=True;Connect Timeout=30;Max Pool Size=200;Min Pool Size=0;Connection Lifetime=0;Packet Size=4096;Encrypt=False";

    // The target is the application's own database (appsettings.json's DefaultConnection), never
    // the VALRETOR source that GetConnectionString points to.
    private static string GetTargetConnectionString() =>
        new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: false).Build()
            .GetConnectionString("DefaultConnection")!;

    /// <summary>
    /// Wraps every failure, including cancellation, in InvalidOperationException and keeps the
    /// original exception as InnerException.
    /// </summary>
    private async Task<bool> TestConnectionAsync(string connectionString, CancellationToken ct)
    {
        try
        {
            using SqlConnection connection = new(connectionString);
            await connection.OpenAsync(ct);

            return true;
        }
        catch(Exception ex)
        {
            throw new InvalidOperationException($"Baglanti hatasi: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// settings.Provider picks only the EF Core provider. The connection string always comes from
    /// the application's configuration, not from settings. The caller owns and must dispose the
    /// returned context.
    /// </summary>
    private static async Task<CyriviaDbContext> GetContextAsync(ValretorConnectionSettings settings)
    {
        DbContextOptionsBuilder<CyriviaDbContext> optionsBuilder = new();

        switch(settings.Provider)
        {
            case DatabaseProvider.SqlServer:
                {
                    optionsBuilder.UseSqlServer(GetTargetConnectionString());

                    CyriviaDbContext context = new(optionsBuilder.Options);
                    // Creates the schema from the model when the target database does not exist,
                    // and does nothing if it already exists.
                    await context.Database.EnsureCreatedAsync();
                    return context;
                }
            case DatabaseProvider.PostgreSQL:
                {
                    optionsBuilder.UseNpgsql(GetTargetConnectionString());

                    CyriviaDbContext context = new(optionsBuilder.Options);
                    await context.Database.EnsureCreatedAsync();
                    return context;
                }
            default:
                // Providers other than SqlServer and PostgreSQL end the run through MigrateAsync's
                // general catch.
                throw new InvalidOperationException($"Provider bulunamadi");
        }
    }

    #endregion

    #endregion
}
