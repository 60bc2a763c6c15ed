/*
 * Renders an account statement as a landscape A4 PDF with QuestPDF and writes it to a file.
 * GeneratePdf defines one page template, and three composer methods fill it: ComposeHeader for the
 * partner and period summary, ComposeContent for the eleven-column transaction table with its
 * totals row, and ComposeFooter for the generation stamp, aging amounts and page numbers. All
 * three read the same AccountStatementPdfData and never change it. QuestPDF spreads the content
 * over as many pages as it needs and repeats the header and footer on each page.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Cari Hesap Ekstresi PDF — QuestPDF ile profesyonel ekstre belgesi.
/// Devir kaydı satırları gri tonda görüntülenir.
/// </summary>
public class AccountStatementPdfService
{
    /// <summary>
    /// QuestPDF requires a license setting (and here the shared font settings) before any document
    /// is generated, so the static constructor applies them once, before the first instance is used.
    /// </summary>
    static AccountStatementPdfService()
    {
        CYRIVIA.Reporting.PdfEngine.EnsureInitialized();
    }

    /// <summary>
    /// Builds the whole document declaratively and renders it to filePath in one call. The Header,
    /// Content and Footer slots are each filled by a composer method, and all three receive the
    /// same data object.
    /// </summary>
    public void GeneratePdf(AccountStatementPdfData data, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(20);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Segoe UI"));

                // The header and footer slots repeat on every page, so the period summary and the
                // page counter appear throughout a multi-page statement.
                page.Header().Element(c => ComposeHeader(c, data));
                page.Content().Element(c => ComposeContent(c, data));
                page.Footer().Element(c => ComposeFooter(c, data));
            });
        }).GeneratePdf(filePath);
    }

    // ═══════════════════════════════════════════════════
    // HEADER
    // ═══════════════════════════════════════════════════

    void ComposeHeader(IContainer container, AccountStatementPdfData data)
    {
        // The header is a column: a two-part row with partner details on the left and a fixed
        // 200-point summary block on the right, then a rule line under both.
        container.Column(col =>
        {
            // Üst satır: Firma adı + tarih aralığı
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("CARİ HESAP EKSTRESİ")
                        .FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    c.Item().PaddingTop(2).Text(data.PartnerName)
                        .FontSize(11).Bold().FontColor(Colors.Grey.Darken3);
                    // The code line appears only when PartnerCode is non-empty. TaxInfo is
                    // interpolated after the separator even if it is empty, and it is not shown at
                    // all without a code.
                    if (!string.IsNullOrEmpty(data.PartnerCode))
                        c.Item().Text($"Kod: {data.PartnerCode}  |  {data.TaxInfo}")
                            .FontSize(8).FontColor(Colors.Grey.Medium);
                    if (!string.IsNullOrEmpty(data.ContactInfo))
                        c.Item().Text(data.ContactInfo)
                            .FontSize(8).FontColor(Colors.Grey.Medium);
                });

                // Rapor dönemi + özet
                row.ConstantItem(200).AlignRight().Column(c =>
                {
                    // Each summary line below is a row whose label takes the remaining width and
                    // whose amount sits in a 90-point right-aligned cell, so the N2 figures line
                    // up vertically.
                    c.Item().Text($"Tarih: {data.DateFrom:dd.MM.yyyy} – {data.DateTo:dd.MM.yyyy}")
                        .FontSize(9).Bold();

                    c.Item().PaddingTop(4).Row(r =>
                    {
                        r.RelativeItem().Text("Açılış:").FontSize(8).FontColor(Colors.Grey.Medium);
                        r.ConstantItem(90).AlignRight().Text($"{data.OpeningBalance:N2}").FontSize(8).Bold();
                    });
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text("Dönem Borç:").FontSize(8).FontColor(Colors.Grey.Medium);
                        r.ConstantItem(90).AlignRight().Text($"{data.TotalDebit:N2}").FontSize(8).Bold().FontColor(Colors.Green.Darken2);
                    });
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text("Dönem Alacak:").FontSize(8).FontColor(Colors.Grey.Medium);
                        r.ConstantItem(90).AlignRight().Text($"{data.TotalCredit:N2}").FontSize(8).Bold().FontColor(Colors.Blue.Darken2);
                    });
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text("Kapanış:").FontSize(8);
                        // The closing balance is red when it is zero or positive and green when
                        // negative. For example, 1,250.00 prints red and -300.00 prints green.
                        r.ConstantItem(90).AlignRight()
                            .Text($"{data.ClosingBalance:N2}")
                            .FontSize(9).Bold()
                            .FontColor(data.ClosingBalance >= 0 ? Colors.Red.Darken2 : Colors.Green.Darken2);
                    });
                    // The overdue line is added only for a strictly positive TotalOverdue, so zero
                    // or negative values leave the summary block one line shorter.
                    if (data.TotalOverdue > 0)
                    {
                        c.Item().PaddingTop(2).Row(r =>
                        {
                            r.RelativeItem().Text("Vadesi Geçmiş:").FontSize(8).FontColor(Colors.Red.Medium);
                            r.ConstantItem(90).AlignRight()
                                .Text($"{data.TotalOverdue:N2}")
                                .FontSize(8).Bold().FontColor(Colors.Red.Darken2);
                        });
                    }
                });
            });

            col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Blue.Darken3);
        });
    }

    // ═══════════════════════════════════════════════════
    // CONTENT — TABLO
    // ═══════════════════════════════════════════════════

    void ComposeContent(IContainer container, AccountStatementPdfData data)
    {
        container.PaddingTop(4).Table(table =>
        {
            // Defines eleven columns, and every row below must supply exactly eleven cells in this
            // order. Fixed widths hold dates and amounts, while Evrak No, Tip, Açıklama and Alt
            // Hesap share the remaining width in the ratio 2:2:3:2.
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(20);   // #
                cols.ConstantColumn(52);   // Tarih
                cols.RelativeColumn(2);    // Evrak No
                cols.RelativeColumn(2);    // Tip
                cols.ConstantColumn(52);   // Vade
                cols.RelativeColumn(3);    // Açıklama
                cols.RelativeColumn(2);    // Alt Hesap
                cols.ConstantColumn(65);   // Borç
                cols.ConstantColumn(65);   // Alacak
                cols.ConstantColumn(70);   // Bakiye
                cols.ConstantColumn(62);   // Açık Tutar
            });

            // ── Header ──
            table.Header(header =>
            {
                // The labels are emitted left to right into the header cells, so their order and
                // count must match the column definitions. Because they are in the table header,
                // QuestPDF repeats them at the top of each page the table spans.
                string[] headers = [
                    "#", "TARİH", "EVRAK NO", "TİP", "VADE",
                    "AÇIKLAMA", "ALT HESAP", "BORÇ", "ALACAK", "BAKİYE", "AÇIK TUTAR"
                ];

                foreach (var h in headers)
                {
                    header.Cell()
                        .Background(Colors.Blue.Darken3)
                        .Padding(3)
                        .Text(h)
                        .FontSize(7.5f).Bold().FontColor(Colors.White)
                        .AlignCenter();
                }
            });

            // ── Veriler ──
            var isAlt = false;

            // Cells are placed row by row, so each iteration adds exactly eleven cells. If one
            // were skipped, every later value would shift into the wrong column.
            foreach (var line in data.Lines)
            {
                // The background is chosen by priority: IsDevir first, then IsPayment, then
                // IsOverdue, then the alternating stripe. isAlt flips on every line, special rows
                // included. Trace: a normal line gets white, a payment line gets green, and the
                // next normal line gets white again.
                var bg = line.IsDevir ? Colors.Grey.Darken3
                       : line.IsPayment ? Colors.Green.Lighten4
                       : line.IsOverdue ? Colors.Red.Lighten4
                       : (isAlt ? Colors.Grey.Lighten4 : Colors.White);
                isAlt = !isAlt;
                // Devir rows use white text on the dark grey background; all other rows use black.
                var textColor = line.IsDevir ? Colors.White : Colors.Black;

                // Stil nesneleri — her satırda bir kez oluştur
                var baseStyle = TextStyle.Default.FontSize(7.5f).FontColor(textColor);
                // Bold is applied only when RowStyle is asked for it, and callers pass
                // line.IsDevir, so only the devir row's key cells come out bold.
                var boldStyle = baseStyle.Bold();

                // Called with no argument (as for Vade and Alt Hesap), this returns the regular
                // style even on devir rows.
                TextStyle RowStyle(bool bold = false) => bold ? boldStyle : baseStyle;

                // #
                table.Cell().Background(bg).PaddingHorizontal(2).PaddingVertical(2)
                    .Text($"{line.RowNumber}").Style(RowStyle(line.IsDevir)).AlignCenter();

                // TARİH
                table.Cell().Background(bg).PaddingHorizontal(2).PaddingVertical(2)
                    .Text($"{line.TransactionDate:dd.MM.yyyy}").Style(RowStyle(line.IsDevir)).AlignCenter();

                // EVRAK NO
                table.Cell().Background(bg).PaddingHorizontal(2).PaddingVertical(2)
                    .Text(line.TransactionNumber).Style(RowStyle(line.IsDevir));

                // TİP
                table.Cell().Background(bg).PaddingHorizontal(2).PaddingVertical(2)
                    .Text(line.TransactionTypeText).Style(RowStyle(line.IsDevir));

                // VADE
                table.Cell().Background(bg).PaddingHorizontal(2).PaddingVertical(2)
                    .Text(line.DueDate?.ToString("dd.MM.yyyy") ?? "").Style(RowStyle()).AlignCenter();

                // AÇIKLAMA
                table.Cell().Background(bg).PaddingHorizontal(2).PaddingVertical(2)
                    .Text(line.Description).Style(RowStyle(line.IsDevir));

                // ALT HESAP
                table.Cell().Background(bg).PaddingHorizontal(2).PaddingVertical(2)
                    .Text(line.BranchName ?? "").Style(RowStyle());

                // BORÇ
                var debitFg = line.IsDevir ? Colors.White : Colors.Green.Darken3;
                // The debit cell stays empty when DebitAmount is zero or negative; the style is
                // bold only when an amount is printed. For example, 0 prints nothing and 150.5
                // prints 150.50 in bold.
                table.Cell().Background(bg).PaddingHorizontal(3).PaddingVertical(2)
                    .Text(line.DebitAmount > 0 ? $"{line.DebitAmount:N2}" : "")
                    .Style(line.DebitAmount > 0
                        ? TextStyle.Default.FontSize(7.5f).FontColor(debitFg).Bold()
                        : TextStyle.Default.FontSize(7.5f).FontColor(debitFg))
                    .AlignRight();

                // ALACAK
                var creditFg = line.IsDevir ? Colors.White : Colors.Blue.Darken2;
                // The credit cell follows the same rule as debit: empty unless CreditAmount is
                // positive, and bold when shown.
                table.Cell().Background(bg).PaddingHorizontal(3).PaddingVertical(2)
                    .Text(line.CreditAmount > 0 ? $"{line.CreditAmount:N2}" : "")
                    .Style(line.CreditAmount > 0
                        ? TextStyle.Default.FontSize(7.5f).FontColor(creditFg).Bold()
                        : TextStyle.Default.FontSize(7.5f).FontColor(creditFg))
                    .AlignRight();

                // BAKİYE — devir satırında veya finansal hareket varsa göster
                table.Cell().Background(bg).PaddingHorizontal(3).PaddingVertical(2)
                    .Text(line.IsFinancialTransaction || line.IsDevir ? $"{line.RunningBalance:N2}" : "")
                    .Style(RowStyle(line.IsDevir)).AlignRight();

                // AÇIK TUTAR
                var openFg = line.IsOverdue ? Colors.Red.Darken2
                           : line.IsDevir ? Colors.White
                           : Colors.Grey.Darken2;
                // The open-amount colour checks IsOverdue before IsDevir, so an overdue devir row
                // shows red text rather than white. A zero or negative OpenAmount leaves the cell
                // empty.
                table.Cell().Background(bg).PaddingHorizontal(3).PaddingVertical(2)
                    .Text(line.OpenAmount > 0 ? $"{line.OpenAmount:N2}" : "")
                    .FontSize(7.5f).FontColor(openFg)
                    .AlignRight();
            }

            // ── TOPLAM SATIRI ──
            table.Cell().ColumnSpan(7)
                .Background(Colors.Blue.Darken3).PaddingHorizontal(4).PaddingVertical(3)
                .Text("TOPLAM")
                .FontSize(8).Bold().FontColor(Colors.White).AlignRight();

            // The totals row spans the first seven columns with the label, then fills Borç, Alacak
            // and Bakiye with the summary totals. These are taken from the data object, not summed
            // from the lines, so they can differ from the rows above only if the caller supplies
            // inconsistent values.
            table.Cell()
                .Background(Colors.Blue.Darken3).PaddingHorizontal(3).PaddingVertical(3)
                .Text($"{data.TotalDebit:N2}")
                .FontSize(8).Bold().FontColor(Colors.White).AlignRight();

            table.Cell()
                .Background(Colors.Blue.Darken3).PaddingHorizontal(3).PaddingVertical(3)
                .Text($"{data.TotalCredit:N2}")
                .FontSize(8).Bold().FontColor(Colors.White).AlignRight();

            table.Cell()
                .Background(Colors.Blue.Darken3).PaddingHorizontal(3).PaddingVertical(3)
                .Text($"{data.ClosingBalance:N2}")
                .FontSize(8).Bold().FontColor(Colors.White).AlignRight();

            // An empty eleventh cell completes the totals row (7 spanned plus 4 single cells
            // equals 11), so the blue band reaches the table edge.
            table.Cell()
                .Background(Colors.Blue.Darken3).PaddingHorizontal(3).PaddingVertical(3)
                .Text("")
                .FontSize(8);
        });
    }

    // ═══════════════════════════════════════════════════
    // FOOTER
    // ═══════════════════════════════════════════════════

    void ComposeFooter(IContainer container, AccountStatementPdfData data)
    {
        // The footer row has a flexible left part for the stamp, an optional 280-point aging block
        // and a fixed 60-point page counter. When the aging block is left out, the left part takes
        // its width.
        container.PaddingTop(4).Row(row =>
        {
            row.RelativeItem().Text(text =>
            {
                text.Span("HAMUR ERP  |  ").FontSize(7).FontColor(Colors.Grey.Medium);
                text.Span(data.PartnerName).FontSize(7).FontColor(Colors.Grey.Medium);
                // DateTime.Now is formatted in the machine's local time at generation, so the
                // stamp records when the file was produced, not the statement period.
                text.Span($"  —  Oluşturulma: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(7).FontColor(Colors.Grey.Medium);
            });

            // The aging strip is shown only if something is overdue or some amount is not yet due.
            // If both values are zero or less, the buckets are omitted even when some of them hold
            // values.
            if (data.TotalOverdue > 0 || data.AgingNotYetDue > 0)
            {
                row.ConstantItem(280).AlignRight().Text(text =>
                {
                    // The five buckets are printed in age order, from amounts not yet due through
                    // 90+ days. The labels are shaded green, grey and then red to mark increasing
                    // age.
                    text.Span("Vadesi Gelm: ").FontSize(7).FontColor(Colors.Green.Darken2);
                    text.Span($"{data.AgingNotYetDue:N2}  ").FontSize(7).Bold().FontColor(Colors.Green.Darken2);
                    text.Span("0-30g: ").FontSize(7).FontColor(Colors.Grey.Darken2);
                    text.Span($"{data.Aging0to30:N2}  ").FontSize(7).Bold();
                    text.Span("31-60g: ").FontSize(7).FontColor(Colors.Grey.Darken2);
                    text.Span($"{data.Aging31to60:N2}  ").FontSize(7).Bold();
                    text.Span("61-90g: ").FontSize(7).FontColor(Colors.Grey.Darken2);
                    text.Span($"{data.Aging61to90:N2}  ").FontSize(7).Bold();
                    text.Span("90+g: ").FontSize(7).FontColor(Colors.Red.Medium);
                    text.Span($"{data.Aging91Plus:N2}").FontSize(7).Bold().FontColor(Colors.Red.Darken2);
                });
            }

            row.ConstantItem(60).AlignRight().Text(text =>
            {
                text.Span("Sayfa ").FontSize(7);
                // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in during
                // layout, so the footer reads correctly on every page without the code counting
                // pages.
                text.CurrentPageNumber().FontSize(7).Bold();
                text.Span("/").FontSize(7);
                text.TotalPages().FontSize(7).Bold();
            });
        });
    }
}
