/*
 * Writes the visible rows of a WPF DataGrid to a new Excel workbook, saves it and opens it. Export
 * picks the visible columns that have a header, in display order, and asks for a path. It then
 * lays out an optional kunye title row, a header row, one row per item and an optional totals row.
 * ResolveValue finds each column's property path and walks it by reflection, and SetCell maps the
 * CLR type to an Excel value and format. Errors while building or saving go to a message box and
 * are not rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ClosedXML.Excel;

namespace CYRIVIA.Desktop.Helpers;

public static class DataGridExcelExporter
{
    public static void Export(DataGrid grid, string fileNamePrefix, string sheetName = "Liste", string kunye = null, IReadOnlyDictionary<string, object> toplamlar = null)
    {
        if (grid == null) return;

        // Hidden columns are dropped, and so are columns whose header is null or blank. Ordering
        // by DisplayIndex follows the order the user sees, including after the columns are
        // reordered.
        var cols = grid.Columns
            .Where(c => c.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(c.Header?.ToString()))
            .OrderBy(c => c.DisplayIndex)
            .ToList();
        if (cols.Count == 0) return;

        // The placeholder row shown when users can add rows is not data, so it is excluded along
        // with null items. The items come in the grid's current sorted and filtered view order.
        var items = grid.Items.Cast<object>()
            .Where(i => i != null && !ReferenceEquals(i, CollectionView.NewItemPlaceholder))
            .ToList();
        if (items.Count == 0)
        {
            MessageBox.Show("Dışa aktarılacak veri yok.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // An empty path means the dialog was cancelled, and the method quietly does nothing. The
        // dialog sits outside the try, so only the workbook work below is caught.
        var path = ExportHelper.ShowExcelSaveDialog(fileNamePrefix);
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(sheetName);

            // Worked layout: with kunye set and 3 items, row 1 holds the title merged across all
            // columns and row 2 the headers. Rows 3 to 5 hold the data, row 6 the totals, and rows
            // 1 to 2 stay frozen.
            int startRow = 1;
            if (!string.IsNullOrWhiteSpace(kunye))
            {
                ws.Cell(1, 1).Value = kunye;
                if (cols.Count > 1) ws.Range(1, 1, 1, cols.Count).Merge();
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 11;
                startRow = 2;
            }

            for (int c = 0; c < cols.Count; c++)
                ws.Cell(startRow, c + 1).Value = cols[c].Header?.ToString() ?? "";

            int r = startRow + 1;
            foreach (var item in items)
            {
                for (int c = 0; c < cols.Count; c++)
                    SetCell(ws.Cell(r, c + 1), ResolveValue(cols[c], item));
                r++;
            }

            // Totals are matched to columns by header text. A key that equals no exported header
            // is ignored, and columns without a key stay blank. The label in column 1 is replaced
            // if the first column has a non-null total.
            if (toplamlar != null && toplamlar.Count > 0)
            {
                ws.Cell(r, 1).Value = "TOPLAM";
                for (int c = 0; c < cols.Count; c++)
                {
                    var h = cols[c].Header?.ToString();
                    if (h != null && toplamlar.TryGetValue(h, out var v))
                        SetCell(ws.Cell(r, c + 1), v);
                }
                ws.Row(r).Style.Font.Bold = true;
                ws.Row(r).Style.Border.TopBorder = XLBorderStyleValues.Thin;
            }

            var head = ws.Row(startRow);
            head.Style.Font.Bold = true;
            head.Style.Fill.BackgroundColor = XLColor.FromHtml("#E6F0FA");
            ws.Columns().AdjustToContents();
            ws.SheetView.FreezeRows(startRow);
            wb.SaveAs(path);
            ExportHelper.OpenFile(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Excel'e aktarılırken hata: " + ex.Message, "Excel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Picks the property path in priority order: the path ExcelExport.GetPath returns, then
    /// SortMemberPath, then the binding path of a bound column. A non-bound column with neither of
    /// the first two exports blank cells.
    /// </summary>
    private static object ResolveValue(DataGridColumn col, object item)
    {
        string path = ExcelExport.GetPath(col);
        if (string.IsNullOrWhiteSpace(path)) path = col.SortMemberPath;
        if (string.IsNullOrWhiteSpace(path) && col is DataGridBoundColumn bound && bound.Binding is Binding b)
            path = b.Path?.Path;
        if (string.IsNullOrWhiteSpace(path)) return null;
        return ResolvePath(item, path);
    }

    /// <summary>
    /// Walks a dotted path one public instance property at a time, using the runtime type of each
    /// value, so "A.B" reads item.A and then its B. A null along the way, or a segment naming no
    /// property, yields null and so an empty cell. Indexer syntax counts as a segment naming no
    /// property.
    /// </summary>
    private static object ResolvePath(object obj, string path)
    {
        foreach (var seg in path.Split('.'))
        {
            if (obj == null) return null;
            var type = obj.GetType();
            var prop = type.GetProperty(seg, BindingFlags.Public | BindingFlags.Instance);
            if (prop == null) return null;
            obj = prop.GetValue(obj);
        }
        return obj;
    }

    /// <summary>
    /// Nullable values arrive boxed as their underlying type or as null, so they hit the same
    /// cases. Enums do not match the numeric cases. Types with no case, such as short or Guid, are
    /// written as text through ToString. A DateTime shows only its date part.
    /// </summary>
    private static void SetCell(IXLCell cell, object val)
    {
        if (val == null) return;
        switch (val)
        {
            case string s: cell.Value = s; break;
            case DateTime d: cell.Value = d; cell.Style.DateFormat.Format = "dd.MM.yyyy"; break;
            case bool b: cell.Value = b; break;
            case decimal m: cell.Value = m; cell.Style.NumberFormat.Format = "#,##0.00"; break;
            case double dd: cell.Value = dd; break;
            case float f: cell.Value = f; break;
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case Enum e: cell.Value = EnumDescription(e); break;
            default: cell.Value = val.ToString(); break;
        }
    }

    /// <summary>
    /// Uses the Description attribute on the enum member when it has one, and the member name
    /// otherwise. A combined flags value has no single matching field, so it falls back to
    /// ToString.
    /// </summary>
    private static string EnumDescription(Enum value)
    {
        var attr = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
        return attr?.Description ?? value.ToString();
    }
}
