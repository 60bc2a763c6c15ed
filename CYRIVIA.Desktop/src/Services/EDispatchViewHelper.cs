/*
 * Turns a delivery note's e-dispatch document into a file for viewing or saving.
 * BuildHtmlFileAsync is the shared core: it asks the service for stored HTML only when a UUID is
 * given, otherwise renders the UBL as a draft, and writes the result to the temp folder. The view
 * and save methods first try stored PDF bytes under the same UUID condition, then fall back to
 * that HTML file and convert it through HtmlToPdfService. Temp names come from customer name and
 * note number, so repeated calls for one note overwrite the same file.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CYRIVIA.Application.Interfaces.Sales;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// e-İrsaliye görüntüleme yardımcıları.
/// Saklı HTML/PDF'i varsayılan uygulama ile açar.
/// Saklı HTML yoksa, UBL XML'inden taslak (DRAFT) olarak render edilir.
/// Hiçbir yöntem olmazsa null döner.
/// </summary>
public static class EDispatchViewHelper
{
    /// <summary>
    /// Returns the temp path of the written HTML, or null when neither the stored view nor the UBL
    /// render gave any text.
    /// </summary>
    public static async Task<string?> BuildHtmlFileAsync(IDeliveryNoteService svc, int noteId,
        string eDispatchUUID, string customerName, string noteNumber)
    {
        string? html = null;
        // Stays true unless stored HTML is found; it only decides the file name suffix.
        var draft = true;

        if (!string.IsNullOrEmpty(eDispatchUUID))
        {
            var r = await svc.GetEDispatchViewAsync(noteId);
            if (r.IsSuccess && !string.IsNullOrEmpty(r.Data)) { html = r.Data; draft = false; }
        }

        if (string.IsNullOrEmpty(html))
        {
            // Also reached when a UUID exists but the stored view failed or was empty.
            var ubl = await svc.BuildEDispatchUblAsync(noteId);
            if (ubl.IsSuccess && !string.IsNullOrEmpty(ubl.Data))
                html = new EBelgeRenderService().RenderHtml(ubl.Data!, EBelgeRenderService.DocType.EIrsaliye, draft: true);
        }
        if (string.IsNullOrEmpty(html)) return null;

        // Example: customer "A/B" and note "N1" with no stored view give "A_B-N1_TASLAK.html" in
        // the temp folder.
        var path = TempFile($"{customerName}-{noteNumber}{(draft ? "_TASLAK" : "")}.html");
        await File.WriteAllTextAsync(path, html, Encoding.UTF8);
        return path;
    }

    /// <summary>HTML'i varsayılan uygulama ile aç.</summary>
    public static async Task<bool> ViewHtmlAsync(IDeliveryNoteService svc, int noteId,
        string eDispatchUUID, string customerName, string noteNumber)
    {
        var path = await BuildHtmlFileAsync(svc, noteId, eDispatchUUID, customerName, noteNumber);
        if (path is null) return false;
        OpenFile(path);
        return true;
    }

    /// <summary>
    /// e-İrsaliye PDF gösterimi. Saklıysa kayıtlı PDF'i, yoksa HTML → PDF render.
    /// </summary>
    public static async Task<bool> ViewPdfAsync(IDeliveryNoteService svc, int noteId,
        string eDispatchUUID, string customerName, string noteNumber)
    {
        if (!string.IsNullOrEmpty(eDispatchUUID))
        {
            var r = await svc.GetEDispatchPdfAsync(noteId);
            // Any failure here, including a null result, falls through to the HTML-to-PDF path
            // rather than returning false.
            if (r is not null && r.IsSuccess && r.Data is not null)
            {
                var pdfPath = TempFile(customerName + "-" + noteNumber + ".pdf");
                await File.WriteAllBytesAsync(pdfPath, r.Data);
                OpenFile(pdfPath);
                return true;
            }
        }

        var htmlPath = await BuildHtmlFileAsync(svc, noteId, eDispatchUUID, customerName, noteNumber);
        if (htmlPath is null) return false;
        var pdf = Path.ChangeExtension(htmlPath, ".pdf");
        var ok = await HtmlToPdfService.RenderHtmlFileToPdfAsync(htmlPath, pdf);
        // If conversion fails, the HTML file is opened instead and the method still returns true.
        OpenFile(ok ? pdf : htmlPath);
        return true;
    }

    /// <summary>PDF'i hedef path'a kaydet (Kaydet diyalog sonrası).</summary>
    public static async Task<bool> SavePdfAsync(IDeliveryNoteService svc, int noteId,
        string eDispatchUUID, string customerName, string noteNumber, string targetPath)
    {
        if (!string.IsNullOrEmpty(eDispatchUUID))
        {
            var r = await svc.GetEDispatchPdfAsync(noteId);
            if (r is not null && r.IsSuccess && r.Data is not null)
            {
                await File.WriteAllBytesAsync(targetPath, r.Data);
                return true;
            }
        }

        var htmlPath = await BuildHtmlFileAsync(svc, noteId, eDispatchUUID, customerName, noteNumber);
        if (htmlPath is null) return false;
        // Unlike ViewPdfAsync, the conversion result is returned directly.
        return await HtmlToPdfService.RenderHtmlFileToPdfAsync(htmlPath, targetPath);
    }

    private static void OpenFile(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    private static string TempFile(string fileName)
    {
        // Each character the OS forbids in file names becomes an underscore before joining with
        // the temp path.
        foreach (var c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');
        return Path.Combine(Path.GetTempPath(), fileName);
    }
}
