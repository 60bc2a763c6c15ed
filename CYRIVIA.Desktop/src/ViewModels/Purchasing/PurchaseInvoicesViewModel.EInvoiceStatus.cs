/*
 * Refreshes the e-invoice type and status of purchase invoices against the Gartevia service and
 * writes the results to the database. In multi-select mode it pulls the outbox and inbox lists for
 * a date window around the selected invoices, links missing UUIDs by invoice number, then
 * classifies each invoice as e-Fatura or e-Arşiv. In single mode it looks up a missing UUID,
 * queries the outbox status and falls back to the inbox. Progress and outcome are reported through
 * EInvoiceStatusMessage and EInvoiceStatusColor, and EInvoiceIsProcessing stays true until the
 * finally block.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services;
using CYRIVIA.Infrastructure.Services.Gartevia;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Purchasing
{
    public partial class PurchaseInvoicesViewModel : PageViewModel
    {
        /// <summary>
        /// Mevcut e-Fatura/e-Arşiv durumunu sorgular ve veritabanında günceller.
        /// "Durum Sorgula" butonuna basıldığında çağrılır.
        /// </summary>
        public async Task CheckEInvoiceStatusAsync()
        {
            // The busy flag is raised before the try, so the finally block clears it on every
            // exit, including the early returns below.
            EInvoiceIsProcessing = true;
            EInvoiceStatusMessage = "Durum sorgulanıyor...";
            EInvoiceStatusColor = "#1E88E5";

            try
            {
                // Without a service nothing is queried, and this return still passes through
                // finally.
                if (_eInvoiceService == null)
                {
                    EInvoiceStatusMessage = "e-Fatura servisi yapılandırılmamış!";
                    EInvoiceStatusColor = "#E53935";
                    return;
                }

                // ---- Alış Faturaları Sekmesi (Multi-Select) ----
                if (IsMultiEInvoiceModal)
                {
                    // The selection comes from the IsSelectedForEInvoice flag on each loaded
                    // invoice; a null Invoices list gives an empty selection.
                    var selectedInvoices = Invoices?.Where(i => i.IsSelectedForEInvoice).ToList() ?? new List<PurchaseInvoice>();

                    // 1) Gartevia'tan gidenler ve gelenler listesini çek
                    EInvoiceStatusMessage = "Gartevia listesi çekiliyor...";
                    // The query window runs from seven days before the earliest to seven days
                    // after the latest selected invoice date, e.g. dates of 10 March and 20 March
                    // give 3 March to 27 March. With an empty selection Min throws, and the catch
                    // block shows the message.
                    var minDate = selectedInvoices.Min(i => i.InvoiceDate).AddDays(-7);
                    var maxDate = selectedInvoices.Max(i => i.InvoiceDate).AddDays(7);

                    var outboxResult = await _eInvoiceService.GetOutboxInvoicesAsync(minDate, maxDate, 0, 500);
                    var inboxResult = await _eInvoiceService.GetInboxInvoicesAsync(minDate, maxDate, 0, 500);

                    // Outbox and inbox documents are merged into one candidate list; a failed call
                    // or one with no data adds nothing.
                    var foundInvoices = new List<EInvoiceSummary>();
                    if (outboxResult.IsSuccess && outboxResult.Data != null)
                        foundInvoices.AddRange(outboxResult.Data);
                    if (inboxResult.IsSuccess && inboxResult.Data != null)
                        foundInvoices.AddRange(inboxResult.Data);

                    // 2) UUID'si eksik olanları bul, Gartevia listesinden eşleştir
                    var missingUuidInvoices = selectedInvoices.Where(i => string.IsNullOrEmpty(i.EInvoiceUUID)).ToList();
                    if (missingUuidInvoices.Count > 0)
                    {
                        EInvoiceStatusMessage = $"UUID eşleştiriliyor... ({missingUuidInvoices.Count} fatura)";
                        // This context holds only the UUID links and is saved once after the loop,
                        // before the classification pass opens its own context and reads the rows
                        // again.
                        using var ctx = await _contextFactory.CreateDbContextAsync();

                        foreach (var inv in missingUuidInvoices)
                        {
                            // Gartevia'taki eşleşen faturayı bul: önce tedarikçi fatura no, sonra fatura no (tolerans ile: direkt eşleşme veya içerme)
                            EInvoiceSummary match = null;
                            // The supplier's invoice number is tried first, then the internal
                            // number, and empty numbers are skipped. The loop stops at the first
                            // candidate that has a Uuid.
                            foreach (var searchNum in new[] { inv.SupplierInvoiceNumber ?? "", inv.InvoiceNumber ?? "" }.Where(n => !string.IsNullOrEmpty(n)))
                            {
                                // An equal number ignoring case is preferred. Otherwise either
                                // number containing the other is accepted only when exactly one
                                // document matches that way; the containment checks are
                                // case-sensitive.
                                var containsCandidates = foundInvoices.Where(i =>
                                    !string.IsNullOrEmpty(i.InvoiceNumber) &&
                                    (i.InvoiceNumber.Contains(searchNum) ||
                                     searchNum.Contains(i.InvoiceNumber))).ToList();
                                // For search number ABC001, a document numbered abc001 wins
                                // outright. If no document equals it, a single document numbered
                                // 001 or XABC001 is taken, but two such documents give no match.
                                match = foundInvoices.FirstOrDefault(i =>
                                    !string.IsNullOrEmpty(i.InvoiceNumber) &&
                                    i.InvoiceNumber.Equals(searchNum, StringComparison.OrdinalIgnoreCase))
                                    ?? (containsCandidates.Count == 1 ? containsCandidates[0] : null);
                                if (match?.Uuid != null)
                                    break;
                            }

                            if (match?.Uuid != null)
                            {
                                // Both the tracked row and the in-memory invoice get the UUID, so
                                // the pass below sees it without reloading.
                                var dbInv = await ctx.Set<PurchaseInvoice>().FindAsync(inv.Id);
                                if (dbInv != null)
                                {
                                    dbInv.EInvoiceUUID = match.Uuid;
                                    // The type set here from IsEArchive can be replaced in the
                                    // next pass, which decides by Scenario instead.
                                    dbInv.EInvoiceStatus = match.IsEArchive ? "e-Arşiv" : "e-Fatura";
                                    inv.EInvoiceUUID = match.Uuid;
                                    inv.EInvoiceStatus = dbInv.EInvoiceStatus;
                                }
                            }
                        }
                        
                        await ctx.SaveChangesAsync();
                    }

                    // 3) Tüm faturaların e-Fatura/e-Arşiv durumlarını kategorize et
                    using var context = await _contextFactory.CreateDbContextAsync();
                    int eFaturaCount = 0;
                    int eArsivCount = 0;

                    foreach (var inv in selectedInvoices)
                    {
                        // Each iteration raises exactly one of the two counters, so their sum plus
                        // one is the 1-based position of the current invoice.
                        EInvoiceStatusMessage = $"Belirleniyor: {inv.SupplierInvoiceNumber ?? inv.InvoiceNumber} ({eFaturaCount + eArsivCount + 1}/{selectedInvoices.Count})...";
                        
                        // UUID boşsa listede bulamadıysak e-Arşiv kabul et
                        if (string.IsNullOrEmpty(inv.EInvoiceUUID))
                        {
                            // Invoices still without a UUID are written as e-Arşiv, and the
                            // counter rises even when the row is not found.
                            var dbInv = await context.Set<PurchaseInvoice>().FindAsync(inv.Id);
                            if (dbInv != null)
                            {
                                dbInv.EInvoiceStatus = "e-Arşiv";
                                inv.EInvoiceStatus = "e-Arşiv";
                            }
                            eArsivCount++;
                            continue;
                        }

                        // Gartevia'ta bulunduysa ScenarioId'ye (1 = e-Arşiv, diğer = e-Fatura) göre kategorize et
                        var match = foundInvoices.FirstOrDefault(i => i.Uuid == inv.EInvoiceUUID);
                        // Only Scenario 1 means e-Arşiv. A UUID that is not in the fetched list
                        // leaves match null, so that invoice is treated as e-Fatura.
                        string targetStatus = match?.Scenario == 1 ? "e-Arşiv" : "e-Fatura";

                        var dbInvMulti = await context.Set<PurchaseInvoice>().FindAsync(inv.Id);
                        // The row and the in-memory invoice change only when the stored status
                        // differs, so unchanged rows stay out of the save.
                        if (dbInvMulti != null && dbInvMulti.EInvoiceStatus != targetStatus)
                        {
                            dbInvMulti.EInvoiceStatus = targetStatus;
                            inv.EInvoiceStatus = targetStatus;
                        }
                        
                        if (targetStatus == "e-Fatura") eFaturaCount++;
                        else eArsivCount++;
                    }

                    await context.SaveChangesAsync();

                    EInvoiceStatusMessage = $"Tamamlandı: {eFaturaCount} e-Fatura, {eArsivCount} e-Arşiv";
                    EInvoiceStatusColor = "#43A047";
                    await LoadDataAsync();
                    return;
                }

                // ---- Alış Faturaları Sekmesi (Tekli) ----
                if (SelectedInvoice == null)
                {
                    EInvoiceStatusMessage = "Lütfen bir fatura seçiniz!";
                    EInvoiceStatusColor = "#E53935";
                    return;
                }

                // UUID yoksa Gartevia'tan otomatik ara
                if (string.IsNullOrEmpty(SelectedInvoice.EInvoiceUUID))
                {
                    EInvoiceStatusMessage = "UUID aranıyor...";
                    // Success is judged only by whether SelectedInvoice.EInvoiceUUID is filled
                    // after this call.
                    await FindAndLinkUUIDAsync(SelectedInvoice);

                    if (string.IsNullOrEmpty(SelectedInvoice.EInvoiceUUID))
                    {
                        EInvoiceStatusMessage = "Gartevia'ta fatura bulunamadı!";
                        EInvoiceStatusColor = "#E53935";
                        return;
                    }

                    // Copies the found UUID into the properties the dialog binds to.
                    EInvoiceUUID = SelectedInvoice.EInvoiceUUID;
                    EInvoiceIsSent = true;
                }

                var statusResult = await _eInvoiceService.QueryOutboxStatusAsync(SelectedInvoice.EInvoiceUUID);
                var result = statusResult;
                
                // The inbox is queried when the outbox call fails or returns no Status. Its result
                // replaces the outbox one only if it succeeded with data, so Status may still be
                // missing afterwards.
                if (!result.IsSuccess || result.Data == null || result.Data.Status == null)
                {
                    var inboxResult = await _eInvoiceService.QueryInboxStatusAsync(SelectedInvoice.EInvoiceUUID);
                    if (inboxResult.IsSuccess && inboxResult.Data != null)
                        result = inboxResult;
                }

                // Sonucu göster
                if (result.IsSuccess && result.Data != null && result.Data.Status != null)
                {
                    EInvoiceStatusMessage = $"Durum: {result.Data.Status}\nGİB: {result.Data.GibResponseCode ?? "-"}";
                    EInvoiceStatusColor = "#43A047";
                    await LoadEInvoiceLogsAsync(SelectedInvoice.Id);
                }
                else
                {
                    // Durum Gartevia API'den çekilemedi:
                    // Kayıtlı bir tür (e-Fatura/e-Arşiv) yoksa e-Arşiv olarak işaretle
                    if (SelectedInvoice.EInvoiceStatus != "e-Fatura" && SelectedInvoice.EInvoiceStatus != "e-Arşiv")
                    {
                        // Only an invoice with no stored type is written as e-Arşiv; an existing
                        // e-Fatura or e-Arşiv value is kept, and the warning below is shown either
                        // way.
                        using var context = await _contextFactory.CreateDbContextAsync();
                        var dbInv = await context.Set<PurchaseInvoice>().FindAsync(SelectedInvoice.Id);
                        if (dbInv != null)
                        {
                            dbInv.EInvoiceStatus = "e-Arşiv";
                            await context.SaveChangesAsync();
                        }
                        SelectedInvoice.EInvoiceStatus = "e-Arşiv";
                    }
                    EInvoiceStatusMessage = "e-Arşiv faturası — durum sorgulama yanıt döndürmedi.";
                    EInvoiceStatusColor = "#FB8C00";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the service calls or the database ends here, and its message
                // is shown.
                EInvoiceStatusMessage = $"Hata: {ex.Message}";
                EInvoiceStatusColor = "#E53935";
            }
            finally
            {
                EInvoiceIsProcessing = false;
            }
        }
    }
}
