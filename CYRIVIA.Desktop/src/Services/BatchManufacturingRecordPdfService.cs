/*
 * Renders a batch manufacturing record as an A4 PDF with QuestPDF and writes it to a file.
 * GeneratePdf defines one page layout and fills its header, content and footer with compose
 * methods that all read the same BmrData. QuestPDF flows the content over as many pages as it
 * needs and puts the header and footer on each one. The content starts with a product and quantity
 * summary. Consumption, CCP and produced-batch sections follow, and each shows a table or a grey
 * italic placeholder. Optional retention samples and notes come next, then three signature boxes.
 * All four tables share HeaderCell and the same alternating row shading.
 */
using CYRIVIA.Reporting.Components;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Parti Üretim Kaydı (BMR) PDF şablonu — QuestPDF ile tipli bölümler:
/// Üretim Emri + Reçete bilgisi, Hammadde Sarfiyat, CCP Ölçümleri, Üretilen Partiler, Şahit Numune ve İmza Alanı.
/// </summary>
public class BatchManufacturingRecordPdfService
{
    static BatchManufacturingRecordPdfService()
    {
        // The QuestPDF license and the shared font settings must be set before any document is
        // generated. The static constructor does this once per process, before the first GeneratePdf call.
        CYRIVIA.Reporting.PdfEngine.EnsureInitialized();
    }

    /// <summary>
    /// Builds the document description and writes the result to filePath. Nothing is returned, so
    /// layout or file-writing errors from QuestPDF reach the caller as exceptions.
    /// </summary>
    public void GeneratePdf(BmrData data, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // A 28-point margin on each side leaves about 539 points of usable width on A4
                // (about 595 points wide). The fixed column and item widths below are sized
                // against that.
                page.Margin(28);
                // Any text that does not set its own size uses 9 points.
                page.DefaultTextStyle(x => x.FontSize(9));
                page.Header().Element(c => ComposeHeader(c, data));
                page.Content().Element(c => ComposeContent(c, data));
                page.Footer().Element(c => ComposeFooter(c, data));
            });
        }).GeneratePdf(filePath);
    }

    // ===== HEADER =====
    private void ComposeHeader(IContainer container, BmrData d)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("PARTİ ÜRETİM KAYDI")
                        .FontSize(20).Bold().FontColor(Colors.Green.Darken2);
                    c.Item().Text("Batch Manufacturing Record (BMR) — HAMUR ERP")
                        .FontSize(9).FontColor(Colors.Grey.Medium);
                });
                // The order block is fixed at 200 points, so the title column takes the remaining
                // 339 points or so of the 539 available.
                row.ConstantItem(200).AlignRight().Column(c =>
                {
                    c.Item().Text($"Üretim Emri: {d.OrderNumber}").FontSize(12).Bold();
                    // The day, month and year are zero-padded and separated by dots, with a
                    // four-digit year.
                    c.Item().Text($"Tarih: {d.OrderDate:dd.MM.yyyy}").FontSize(9);
                    c.Item().Text($"Durum: {d.StatusText}").FontSize(9);
                });
            });
            col.Item().PaddingTop(8).LineHorizontal(2).LineColor(Colors.Green.Darken2);
        });
    }

    // ===== CONTENT =====
    private void ComposeContent(IContainer container, BmrData d)
    {
        container.PaddingTop(12).Column(col =>
        {
            // ===== ÜRÜN / REÇETE & MİKTAR / ZAMAN =====
            col.Item().Row(row =>
            {
                // Two RelativeItem boxes around a 15-point spacer split the width evenly, about
                // (539 - 15) / 2 = 262 points each. Values are nullable, and InfoBoxComponent
                // decides how a null entry is shown.
                row.RelativeItem().Component(new InfoBoxComponent("ÜRÜN / REÇETE",
                    new Dictionary<string, string?>
                    {
                        ["Ürün Kodu"] = d.ProductCode,
                        ["Ürün Adı"] = d.ProductName,
                        ["Reçete (BOM)"] = d.BomCode,
                        ["Üretim Grubu"] = d.ProductionGroupName,
                        ["Üretim Hattı"] = d.ProductionLineName,
                        ["Sorumlu"] = d.AssignedEmployeeName
                    }));

                row.ConstantItem(15);

                // N2 formats with the current culture: two decimals plus group separators. For
                // example, 1234.5 becomes "1,234.50" under an English culture and "1.234,50" under
                // Turkish. The percent sign comes before the number. Dates that are not set
                // produce null entries rather than text.
                row.RelativeItem().Component(new InfoBoxComponent("MİKTAR / ZAMAN",
                    new Dictionary<string, string?>
                    {
                        ["Planlanan"] = $"{d.PlannedQuantity:N2} {d.UnitName}",
                        ["Fiili Üretim"] = $"{d.ActualQuantity:N2} {d.UnitName}",
                        ["Verim"] = $"%{d.YieldPercentage:N2}",
                        ["Fire"] = $"%{d.WastePercentage:N2}",
                        ["Plan. Başlangıç"] = d.PlannedStartDate?.ToString("dd.MM.yyyy HH:mm"),
                        ["Plan. Bitiş"] = d.PlannedEndDate?.ToString("dd.MM.yyyy HH:mm"),
                        ["Fiili Başlangıç"] = d.ActualStartDate?.ToString("dd.MM.yyyy HH:mm"),
                        ["Fiili Bitiş"] = d.ActualEndDate?.ToString("dd.MM.yyyy HH:mm")
                    }));
            });

            // ===== HAMMADDE SARFİYATI =====
            col.Item().PaddingTop(14).Element(c => SectionTitle(c, "HAMMADDE / AMBALAJ SARFİYATI (LOT BAZLI)"));

            // An empty list gets a one-line placeholder instead of a table that would contain only
            // header cells. The section title is still printed, so the section stays visible on
            // the record.
            if (d.Consumptions.Count == 0)
            {
                col.Item().PaddingTop(4).Text("Lot bazlı sarfiyat kaydı bulunamadı.").Italic().FontColor(Colors.Grey.Medium);
            }
            else
            {
                col.Item().PaddingTop(4).Element(c => ComposeConsumptionTable(c, d));
            }

            // ===== CCP ÖLÇÜMLERİ =====
            col.Item().PaddingTop(14).Element(c => SectionTitle(c, "KRİTİK KONTROL NOKTASI (CCP) ÖLÇÜMLERİ"));

            // Same pattern as consumptions: the title is always shown, and the table appears only
            // when there is at least one measurement.
            if (d.CcpMeasurements.Count == 0)
            {
                col.Item().PaddingTop(4).Text("CCP ölçüm kaydı bulunamadı.").Italic().FontColor(Colors.Grey.Medium);
            }
            else
            {
                col.Item().PaddingTop(4).Element(c => ComposeCcpTable(c, d));
            }

            // ===== ÜRETİLEN PARTİLER =====
            col.Item().PaddingTop(14).Element(c => SectionTitle(c, "ÜRETİLEN PARTİLER (MAMUL LOT)"));

            // Produced batches follow the same rule, with a placeholder when none exist.
            if (d.Batches.Count == 0)
            {
                col.Item().PaddingTop(4).Text("Parti kaydı bulunamadı.").Italic().FontColor(Colors.Grey.Medium);
            }
            else
            {
                col.Item().PaddingTop(4).Element(c => ComposeBatchTable(c, d));
            }

            // ===== ŞAHİT NUMUNE =====
            if (d.RetentionSamples.Count > 0)
            {
                col.Item().PaddingTop(14).Element(c => SectionTitle(c, "ŞAHİT NUMUNE"));
                col.Item().PaddingTop(4).Element(c => ComposeSampleTable(c, d));
            }

            // ===== NOTLAR =====
            if (!string.IsNullOrWhiteSpace(d.Notes))
            {
                col.Item().PaddingTop(14).Column(n =>
                {
                    n.Item().Text("NOTLAR").FontSize(9).Bold().FontColor(Colors.Grey.Medium);
                    n.Item().PaddingTop(4).Border(1).BorderColor(Colors.Grey.Lighten2)
                        .Padding(8).Text(d.Notes).FontSize(9);
                });
            }

            // ===== İMZA ALANI =====
            col.Item().PaddingTop(25).Row(row =>
            {
                row.RelativeItem().Element(c => SignatureBox(c, "ÜRETİMİ YAPAN"));
                row.ConstantItem(15);
                row.RelativeItem().Element(c => SignatureBox(c, "KALİTE KONTROL"));
                row.ConstantItem(15);
                row.RelativeItem().Element(c => SignatureBox(c, "ONAYLAYAN"));
            });
        });
    }

    private void SectionTitle(IContainer container, string title)
    {
        container.Background(Colors.Green.Lighten4).Padding(5)
            .Text(title).FontSize(10).Bold().FontColor(Colors.Green.Darken2);
    }

    /// <summary>
    /// The 38-point empty area, with its bottom border, serves as the line to sign on. The role
    /// label and a fixed hint line sit underneath it.
    /// </summary>
    private void SignatureBox(IContainer container, string role)
    {
        container.Column(c =>
        {
            c.Item().Height(38).BorderBottom(1).BorderColor(Colors.Grey.Medium);
            c.Item().PaddingTop(3).Text(role).FontSize(8).Bold().FontColor(Colors.Grey.Darken1);
            c.Item().Text("Ad Soyad / İmza / Tarih").FontSize(7).FontColor(Colors.Grey.Medium);
        });
    }

    // ===== TABLOLAR =====
    private void ComposeConsumptionTable(IContainer container, BmrData d)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The fixed columns total 70 + 90 + 70 + 40 + 75 = 345 points. The product-name
                // column is the only relative one, so it gets the remaining 194 points or so, and
                // its weight of 3 has no effect on its own.
                columns.ConstantColumn(70);
                columns.RelativeColumn(3);
                columns.ConstantColumn(90);
                columns.ConstantColumn(70);
                columns.ConstantColumn(40);
                columns.ConstantColumn(75);
            });

            // QuestPDF repeats table header rows on each page the table spans. Cells fill the grid
            // left to right, so the loop below must add exactly six cells per item or every
            // following row shifts.
            table.Header(header =>
            {
                HeaderCell(header.Cell(), "ÜRÜN KODU");
                HeaderCell(header.Cell(), "ÜRÜN ADI");
                HeaderCell(header.Cell(), "LOT NO");
                HeaderCell(header.Cell(), "MİKTAR", true);
                HeaderCell(header.Cell(), "BİRİM");
                HeaderCell(header.Cell(), "TARİH");
            });

            int i = 0;
            foreach (var c in d.Consumptions)
            {
                // Post-increment makes the first row white (i = 0), the second light grey, and so
                // on, alternating by position.
                var bg = i++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                table.Cell().Background(bg).Padding(4).Text(c.ProductCode).FontSize(8);
                table.Cell().Background(bg).Padding(4).Text(c.ProductName).FontSize(8);
                // A null lot number is shown as an em dash, so the cell is never blank.
                table.Cell().Background(bg).Padding(4).Text(c.LotNumber ?? "—").FontSize(8);
                table.Cell().Background(bg).Padding(4).Text($"{c.Quantity:N2}").FontSize(8).AlignRight();
                table.Cell().Background(bg).Padding(4).Text(c.UnitName).FontSize(8);
                // A two-digit year keeps the date inside the 75-point column. A missing date falls
                // back to an em dash.
                table.Cell().Background(bg).Padding(4).Text(c.Date?.ToString("dd.MM.yy") ?? "—").FontSize(8);
            }
        });
    }

    private void ComposeCcpTable(IContainer container, BmrData d)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The fixed columns total 70 + 60 + 85 + 60 + 85 = 360 points, leaving about 179
                // for the step name.
                columns.RelativeColumn(3);
                columns.ConstantColumn(70);
                columns.ConstantColumn(60);
                columns.ConstantColumn(85);
                columns.ConstantColumn(60);
                columns.ConstantColumn(85);
            });

            table.Header(header =>
            {
                HeaderCell(header.Cell(), "ADIM");
                HeaderCell(header.Cell(), "TİP");
                HeaderCell(header.Cell(), "DEĞER", true);
                HeaderCell(header.Cell(), "LİMİT");
                HeaderCell(header.Cell(), "DURUM");
                HeaderCell(header.Cell(), "ZAMAN");
            });

            int i = 0;
            foreach (var c in d.CcpMeasurements)
            {
                var bg = i++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                // Each bound is formatted with at most one decimal, and a missing bound becomes
                // "?". For example, Min 72 and Max 75.5 give "72-75.5", and a missing Min gives
                // "?-75.5".
                var limit = (c.Min.HasValue ? c.Min.Value.ToString("0.#") : "?") + "-" + (c.Max.HasValue ? c.Max.Value.ToString("0.#") : "?");

                table.Cell().Background(bg).Padding(4).Text(c.StepName).FontSize(8);
                table.Cell().Background(bg).Padding(4).Text(c.Type).FontSize(8);
                // The measured value uses the same one-decimal format as the limits, with the unit
                // appended after a space.
                table.Cell().Background(bg).Padding(4).Text($"{c.Value:0.#} {c.Unit}").FontSize(8).AlignRight();
                table.Cell().Background(bg).Padding(4).Text(limit).FontSize(8);
                // The conforming or deviation label and its green or red colour come only from the
                // Within flag. They are not recalculated here from Value, Min or Max.
                table.Cell().Background(bg).Padding(4).Text(c.Within ? "UYGUN" : "SAPMA")
                    .FontSize(8).Bold().FontColor(c.Within ? Colors.Green.Darken1 : Colors.Red.Medium);
                // The measurement time shows day, month, hour and minute, with no year.
                table.Cell().Background(bg).Padding(4).Text(c.At.ToString("dd.MM HH:mm")).FontSize(8);
            }
        });
    }

    private void ComposeBatchTable(IContainer container, BmrData d)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The fixed columns total 110 + 80 + 80 + 75 = 345 points, so the status column
                // gets about 194.
                columns.ConstantColumn(110);
                columns.ConstantColumn(80);
                columns.ConstantColumn(80);
                columns.ConstantColumn(75);
                columns.RelativeColumn(2);
            });

            table.Header(header =>
            {
                HeaderCell(header.Cell(), "LOT NO");
                HeaderCell(header.Cell(), "ÜRETİM");
                HeaderCell(header.Cell(), "SKT");
                HeaderCell(header.Cell(), "MİKTAR", true);
                HeaderCell(header.Cell(), "KALİTE / DURUM");
            });

            int i = 0;
            foreach (var b in d.Batches)
            {
                var bg = i++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                table.Cell().Background(bg).Padding(4).Text(b.BatchNumber).FontSize(8).Bold();
                table.Cell().Background(bg).Padding(4).Text(b.ManufacturingDate.ToString("dd.MM.yyyy")).FontSize(8);
                // A batch without an expiry date shows an em dash. The manufacturing date above is
                // always formatted.
                table.Cell().Background(bg).Padding(4).Text(b.ExpiryDate?.ToString("dd.MM.yyyy") ?? "—").FontSize(8);
                table.Cell().Background(bg).Padding(4).Text(b.Quantity.ToString("N2")).FontSize(8).AlignRight();
                // A null quality status becomes an em dash, and Status is always appended after "
                // / ", so the cell reads like "— / X" when quality is unknown.
                table.Cell().Background(bg).Padding(4).Text((b.QualityStatus ?? "—") + " / " + b.Status).FontSize(8);
            }
        });
    }

    private void ComposeSampleTable(IContainer container, BmrData d)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The fixed columns total 95 + 95 + 75 + 60 + 80 = 405 points, so the status
                // column gets about 134.
                columns.ConstantColumn(95);
                columns.ConstantColumn(95);
                columns.ConstantColumn(75);
                columns.ConstantColumn(60);
                columns.ConstantColumn(80);
                columns.RelativeColumn(1);
            });

            table.Header(header =>
            {
                HeaderCell(header.Cell(), "NUMUNE NO");
                HeaderCell(header.Cell(), "LOT NO");
                HeaderCell(header.Cell(), "ALIM");
                HeaderCell(header.Cell(), "MİKTAR", true);
                HeaderCell(header.Cell(), "İMHA");
                HeaderCell(header.Cell(), "DURUM");
            });

            int i = 0;
            foreach (var s in d.RetentionSamples)
            {
                var bg = i++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                table.Cell().Background(bg).Padding(4).Text(s.SampleNumber).FontSize(8);
                table.Cell().Background(bg).Padding(4).Text(s.LotNumber).FontSize(8);
                table.Cell().Background(bg).Padding(4).Text(s.SampleDate.ToString("dd.MM.yy")).FontSize(8);
                // The quantity uses at most one decimal, followed by the unit code, and is
                // right-aligned to match its header.
                table.Cell().Background(bg).Padding(4).Text($"{s.Quantity:0.#} {s.UnitCode}").FontSize(8).AlignRight();
                table.Cell().Background(bg).Padding(4).Text(s.ExpiryDate.ToString("dd.MM.yy")).FontSize(8);
                table.Cell().Background(bg).Padding(4).Text(s.Status).FontSize(8);
            }
        });
    }

    /// <summary>
    /// Applies the shared green header style. When alignRight is set, the text is right-aligned
    /// after styling, so numeric column headers line up with their right-aligned values.
    /// </summary>
    private static void HeaderCell(IContainer cell, string text, bool alignRight = false)
    {
        var cellText = cell.Background(Colors.Green.Darken2).Padding(5)
            .Text(text).FontSize(8).Bold().FontColor(Colors.White);

        if (alignRight)
            cellText.AlignRight();
    }

    // ===== FOOTER =====
    private void ComposeFooter(IContainer container, BmrData d)
    {
        // Two equal halves of about 270 points each: the print stamp on the left and the page
        // counter on the right.
        container.Row(row =>
        {
            // PrintedAt is inserted with its default string conversion, not an explicit format
            // pattern like the other dates.
            row.RelativeItem()
                .Text($"Yazdırma: {d.PrintedAt}")
                .FontSize(7).FontColor(Colors.Grey.Medium);

            // QuestPDF fills in the page number and page count during layout. On the second of
            // three pages this reads "Sayfa 2 / 3".
            row.RelativeItem().AlignRight().Text(text =>
            {
                text.Span("Sayfa ").FontSize(8).FontColor(Colors.Grey.Medium);
                text.CurrentPageNumber().FontSize(8).FontColor(Colors.Grey.Medium);
                text.Span(" / ").FontSize(8).FontColor(Colors.Grey.Medium);
                text.TotalPages().FontSize(8).FontColor(Colors.Grey.Medium);
            });
        });
    }
}
