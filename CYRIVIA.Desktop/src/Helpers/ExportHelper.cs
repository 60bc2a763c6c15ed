/*
 * Shows Windows save dialogs for Excel and PDF files and opens a saved file in the application the
 * shell associates with it. ShowExcelSaveDialog and ShowPdfSaveDialog differ only in the filter
 * and default name they pass to ShowSaveFileDialog, which returns the chosen path or null.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Desktop.Helpers
{
    /// <summary>
    /// Excel ve PDF export işlemleri için helper sınıfı
    /// </summary>
    public static class ExportHelper
    {
        /// <summary>
        /// DataGrid'deki verileri Excel'e export eder
        /// </summary>
        public static Task<bool> ExportToExcelAsync<TEntity>(
            IEnumerable<TEntity> items, 
            string filePath,
            string sheetName = "Sheet1") where TEntity : BaseEntity
        {
            throw new System.NotImplementedException("Excel export özelliği için ClosedXML veya EPPlus NuGet paketi eklenmeli. Install-Package ClosedXML veya Install-Package EPPlus komutu ile yükleyebilirsiniz.");
        }

        /// <summary>
        /// DataGrid'deki verileri PDF'e export eder
        /// </summary>
        public static Task<bool> ExportToPdfAsync<TEntity>(
            IEnumerable<TEntity> items,
            string filePath,
            string title = "Rapor") where TEntity : BaseEntity
        {
            throw new System.NotImplementedException("PDF export özelliği için QuestPDF veya iTextSharp NuGet paketi eklenmeli. Install-Package QuestPDF veya Install-Package itext7 komutu ile yükleyebilirsiniz.");
        }

        /// <summary>
        /// Dosya kaydetme dialog'unu gösterir
        /// </summary>
        public static string? ShowSaveFileDialog(string defaultFileName, string filter)
        {
            // The default extension is the filter's last '|' segment with '*' trimmed from both
            // ends; a filter with no '|' uses the whole string.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultFileName,
                Filter = filter,
                DefaultExt = filter.Split('|').LastOrDefault()?.Trim('*') ?? ""
            };

            // ShowDialog returns bool?, so both false and null (cancel or closed) count as no
            // choice and give null.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Excel dosyası kaydetme dialog'unu gösterir
        /// </summary>
        public static string? ShowExcelSaveDialog(string defaultFileName = "export")
        {
            // The filter alternates display text and pattern, so this offers ".xlsx" files first
            // and all files second.
            return ShowSaveFileDialog(defaultFileName, "Excel Dosyaları|*.xlsx|Tüm Dosyalar|*.*");
        }

        /// <summary>
        /// PDF dosyası kaydetme dialog'unu gösterir
        /// </summary>
        public static string? ShowPdfSaveDialog(string defaultFileName = "rapor")
        {
            return ShowSaveFileDialog(defaultFileName, "PDF Dosyaları|*.pdf|Tüm Dosyalar|*.*");
        }

        /// <summary>
        /// Dosyayı açar (doğru uygulama ile)
        /// </summary>
        public static void OpenFile(string filePath)
        {
            // A path that does not exist is ignored silently: no process starts and no exception
            // is thrown.
            if (File.Exists(filePath))
            {
                // UseShellExecute = true makes the shell open the document with its associated
                // program; without it the path would be run as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
        }
    }
}
