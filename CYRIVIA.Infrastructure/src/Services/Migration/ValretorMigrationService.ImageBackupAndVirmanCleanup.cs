/*
 * Backs up product image addresses to a JSON file and removes transfer (VIR-) current-account rows
 * that duplicate a collection or payment row. The backup reads non-deleted products with an image
 * address, maps product code to address, and overwrites the file at ImageUrlBackupPath. The
 * cleanup loads all VIR- rows, checks each one against the database for a matching TAH-/TED- row,
 * and deletes the matches in one save. Both methods open their own short-lived context from the
 * shared factory.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        /// <summary>
        /// Silinmemiş ve görsel adresi dolu ürünlerin ImageUrl değerlerini JSON yedek dosyasına yazar.
        /// Yedeklenecek kayıt yoksa mevcut yedek dosyasına dokunulmaz.
        /// </summary>
        public async Task<int> BackupImageUrlsAsync(CancellationToken ct = default)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Only the code and address columns are loaded, not whole product entities.
            var products = await context.Set<Product>()
                .Where(p => !p.IsDeleted && p.ImageUrl != null && p.ImageUrl != "")
                .Select(p => new { p.ProductCode, p.ImageUrl })
                .ToListAsync(ct);

            if (products.Count == 0)
                return 0;

            var backup = new
            {
                CreatedAt = DateTime.Now,
                Mappings = products.ToDictionary(m => m.ProductCode, m => m.ImageUrl!)
            };

            // A bare file name has no directory part, so no folder is created and the path is
            // resolved against the working directory.
            var directory = Path.GetDirectoryName(ImageUrlBackupPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            var json = JsonSerializer.Serialize(backup, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            await File.WriteAllTextAsync(ImageUrlBackupPath, json, ct);

            return products.Count;
        }

        /// <summary>
        /// Yanlış eşleştirilmiş virman çift kayıtlarını temizler.
        /// Aynı müşteri, tedarikçi, tarih ve tutarlara sahip bir tahsilat/tediye (TAH-/TED-)
        /// hareketi bulunan virman (VIR-) kayıtları çift kayıt sayılarak silinir.
        /// </summary>
        public async Task<MigrationResult> CleanupDuplicateVirmanTransactionsAsync(CancellationToken ct = default)
        {
            // StartTime is set before the try so that failed runs also report their duration.
            var result = new MigrationResult { StartTime = DateTime.Now };

            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync(ct);

                // VIR- ile başlayan tüm transaction'ları al
                var virTransactions = await context.CurrentAccountTransactions
                    .Where(t => t.TransactionNumber.StartsWith("VIR-"))
                    .ToListAsync(ct);

                int deleted = 0;
                // Each VIR row runs its own AnyAsync query, so the number of database round trips
                // grows with the number of VIR rows.
                foreach (var vir in virTransactions)
                {
                    // Eşleşme kriteri:
                    //  - Aynı müşteri ve aynı tedarikçi
                    //  - Aynı tarih
                    //  - Aynı alacak ve borç tutarı
                    //  - Karşı kayıt tahsilat veya tediye (TAH-/TED-)
                    var duplicate = await context.CurrentAccountTransactions.AnyAsync(t =>
                        t.Id != vir.Id &&
                        t.CustomerId == vir.CustomerId &&
                        t.SupplierId == vir.SupplierId &&
                        t.TransactionDate == vir.TransactionDate &&
                        Math.Abs(t.CreditAmount - vir.CreditAmount) < 0.01m &&
                        Math.Abs(t.DebitAmount - vir.DebitAmount) < 0.01m &&
                        (t.TransactionNumber.StartsWith("TAH-") || t.TransactionNumber.StartsWith("TED-")),
                        ct);

                    if (duplicate)
                    {
                        // Remove only marks the row as deleted, and the delete is sent at the
                        // single save below.
                        context.CurrentAccountTransactions.Remove(vir);
                        deleted++;
                    }
                }

                if (deleted > 0)
                {
                    await context.SaveChangesAsync(ct);
                }

                result.SuccessCount = deleted;
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                // Cancellation also lands here as an error, and an exception before the save
                // leaves every row in place.
                result.IsSuccess = false;
                result.Errors.Add($"Virman çift kayıt temizliği hatası: {ex.Message}");
            }

            // EndTime is set on both the success and the failure path.
            result.EndTime = DateTime.Now;
            return result;
        }
    }
}
