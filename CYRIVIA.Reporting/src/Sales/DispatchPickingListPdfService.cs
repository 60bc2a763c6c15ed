/*
 * Builds a printable A4 PDF of a dispatch loading checklist and returns its bytes from a single
 * Generate call. Generate lays out a banner and header, then groups the list's items by customer
 * and branch into one product table each, followed by summary boxes, any blockers and a signature
 * row. Summary counts come from the same grouped list as the tables, and a static constructor
 * initialises the PDF engine before the first document is built.
 */
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Reporting.Components;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Reporting.Sales;

public class DispatchPickingListPdfService : IDispatchPickingListPdfService
{
    /// <summary>
    /// Runs once per type, before the first Generate call, so the engine setup is never repeated
    /// per document.
    /// </summary>
    static DispatchPickingListPdfService() => PdfEngine.EnsureInitialized();

    public const string VarsayilanBanner = "YÜKLEME KONTROL LİSTESİ — İRSALİYE DEĞİLDİR";

    public byte[] Generate(DispatchLoadCheckDto liste, string? banner = null)
    {
        // Only null falls back to the default; any string the caller passes, even a blank one, is
        // printed as given.
        var bant = banner ?? VarsayilanBanner;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9));

                // The header is repeated on every page, so the banner and list number appear on
                // each printed sheet.
                page.Header().Column(col =>
                {
                    // Hangi belgenin olduğu artık YAZDIRANDA görünür
                    col.Item().PaddingBottom(6).Background(Colors.Orange.Lighten4).Padding(5)
                        .Text(bant).Bold().FontSize(10).FontColor(Colors.Orange.Darken3)
                        .AlignCenter();

                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("DEPO ÇIKIŞ / YÜKLEME LİSTESİ")
                                .Bold().FontSize(18).FontColor(Colors.Blue.Medium);
                            c.Item().Text("Örnek Fırın Ürünleri")
                                .FontSize(11).FontColor(Colors.Grey.Medium);
                        });

                        row.ConstantItem(210).AlignRight().Column(c =>
                        {
                            c.Item().Text($"Liste No: {liste.DispatchNumber}").Bold().FontSize(11);
                            c.Item().Text($"Durum: {liste.Status}").FontSize(9);
                            // Plate and driver lines are omitted when null or whitespace, so the
                            // right-hand block shrinks rather than showing empty labels.
                            if (!string.IsNullOrWhiteSpace(liste.VehiclePlate))
                                c.Item().Text($"Araç: {liste.VehiclePlate}").FontSize(9);
                            if (!string.IsNullOrWhiteSpace(liste.DriverName))
                                c.Item().Text($"Şoför: {liste.DriverName}").FontSize(9);
                            // Uses the local clock at generation time, not a date stored on the
                            // list.
                            c.Item().Text($"Yazdırma: {DateTime.Now:dd.MM.yyyy HH:mm}")
                                .FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });

                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                });

                page.Content().PaddingVertical(8).Column(col =>
                {
                    // The key has value equality, so rows for the same customer but different
                    // branches form separate groups. OrderBy is stable, so groups with equal
                    // customer names keep their grouping order. ToList fixes the groups because
                    // the summary reuses their count.
                    var gruplar = liste.Items
                        .GroupBy(i => new { i.CustomerId, i.CustomerName, i.BranchName })
                        .OrderBy(g => g.Key.CustomerName)
                        .ToList();

                    foreach (var grup in gruplar)
                    {
                        var baslik = string.IsNullOrWhiteSpace(grup.Key.BranchName)
                            ? grup.Key.CustomerName
                            : $"{grup.Key.CustomerName} — {grup.Key.BranchName}";

                        // One flagged item marks the whole group header with the missing-address
                        // warning.
                        var adresYok = grup.Any(i => i.AddressMissing);

                        col.Item().PaddingTop(8).Background(Colors.Grey.Lighten3).Padding(5).Row(r =>
                        {
                            r.RelativeItem().Text(baslik).Bold().FontSize(10);
                            if (adresYok)
                                r.ConstantItem(150).AlignRight().Text("⚠ SEVK ADRESİ EKSİK")
                                    .Bold().FontSize(9).FontColor(Colors.Red.Darken1);
                        });

                        col.Item().Table(tablo =>
                        {
                            tablo.ColumnsDefinition(c =>
                            {
                                // Seven fixed widths total 356 points. A4 is about 595 points
                                // wide, minus 2×28 margin leaves about 539, so the product column
                                // gets roughly 183 points.
                                c.ConstantColumn(62);  // kod
                                c.RelativeColumn(3);   // ürün
                                c.ConstantColumn(70);  // lot
                                c.ConstantColumn(52);  // skt
                                c.ConstantColumn(52);  // hazır
                                c.ConstantColumn(52);  // yüklenen
                                c.ConstantColumn(30);  // birim
                                c.ConstantColumn(38);  // ✓
                            });

                            // Sayı sütunları sağa hizalı — tek haneli miktarların
                            // ondalıklarıyla alt alta gelmesi için
                            static void Bas(TableCellDescriptor h, string metin, bool saga = false)
                            {
                                var kutu = h.Cell().Background(Colors.Grey.Lighten2).Padding(3);
                                (saga ? kutu.AlignRight() : kutu).Text(metin).Bold().FontSize(8);
                            }

                            tablo.Header(h =>
                            {
                                Bas(h, "KOD");
                                Bas(h, "ÜRÜN");
                                Bas(h, "LOT");
                                Bas(h, "SKT");
                                Bas(h, "HAZIR", saga: true);
                                Bas(h, "YÜKLENEN", saga: true);
                                Bas(h, "BRM");
                                Bas(h, "✓");
                            });

                            // Rows are sorted by product name within each customer group.
                            foreach (var item in grup.OrderBy(i => i.ProductName))
                            {
                                // Each Kenar() call claims the next free cell, left to right, so
                                // the eight calls below must stay in the same order as the eight
                                // column definitions and header cells.
                                IContainer Kenar() => tablo.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(3);

                                Kenar().Text(item.ProductCode).FontSize(8);
                                Kenar().Text(item.ProductName).FontSize(8);
                                Kenar().Text(item.LotNumber ?? "-").FontSize(8);
                                Kenar().Text(item.ExpiryDate?.ToString("dd.MM.yy") ?? "-").FontSize(8);
                                // "#,0.##" drops trailing zeros and rounds to two decimals with
                                // the current culture's separators, e.g. 2 prints "2" and 1234.567
                                // prints "1,234.57" under an English culture.
                                Kenar().AlignRight().Text($"{item.PreparedQuantity:#,0.##}").FontSize(8).Bold();
                                // A null loaded quantity leaves the cell blank, while zero prints
                                // "0", so not-yet-loaded and loaded-as-zero stay distinguishable.
                                Kenar().AlignRight().Text(item.LoadedQuantity.HasValue
                                    ? $"{item.LoadedQuantity.Value:#,0.##}"
                                    : "").FontSize(8);
                                Kenar().Text(item.UnitCode).FontSize(8);
                                // Prints a tick for checked rows and an empty box otherwise.
                                Kenar().AlignCenter().Text(item.LoadChecked ? "✓" : "☐").FontSize(9);
                            }
                        });
                    }

                    col.Item().PaddingTop(14).Row(r =>
                    {
                        // "Müşteri" counts groups, so one customer with two branches counts as
                        // two. "Sayılan kalem" pairs the checked count with the total item count,
                        // e.g. "3 / 5".
                        r.RelativeItem().Element(c => new InfoBoxComponent("ÖZET", new Dictionary<string, string?>
                        {
                            ["Müşteri"] = gruplar.Count.ToString(),
                            ["Kalem"] = liste.Items.Count.ToString(),
                            ["Hazırlanan toplam"] = $"{liste.PreparedTotal:#,0.##}",
                            ["Sayılan kalem"] = $"{liste.CheckedCount} / {liste.Items.Count}"
                        }).Compose(c));

                        r.ConstantItem(14);

                        // The user and note values are passed through as they are, including null.
                        r.RelativeItem().Element(c => new InfoBoxComponent("YÜKLEME", new Dictionary<string, string?>
                        {
                            ["Son kontrol"] = liste.LoadCheckedDate?.ToString("dd.MM.yyyy HH:mm") ?? "yapılmadı",
                            ["Kontrol eden"] = liste.LoadCheckedByUser,
                            ["Not"] = liste.LoadCheckNote
                        }).Compose(c));
                    });

                    // The red blocker box is drawn only when at least one blocker exists.
                    if (liste.Blockers.Count > 0)
                    {
                        col.Item().PaddingTop(10).Background(Colors.Red.Lighten5).Padding(6).Column(c =>
                        {
                            c.Item().Text("İRSALİYE KESİMİNİ ENGELLEYENLER")
                                .Bold().FontSize(9).FontColor(Colors.Red.Darken2);
                            foreach (var b in liste.Blockers)
                                c.Item().Text($"• {b}").FontSize(8).FontColor(Colors.Red.Darken1);
                        });
                    }

                    // Three signature blocks with 20-point gaps between them; each takes an equal
                    // share of the remaining width.
                    col.Item().PaddingTop(22).Row(r =>
                    {
                        HazirlayanBloku("Hazırlayan", ref r);
                        r.ConstantItem(20);
                        HazirlayanBloku("Yükleyen / Depo", ref r);
                        r.ConstantItem(20);
                        HazirlayanBloku("Teslim Alan / Şoför", ref r);
                    });
                });

                // Prints "Sayfa current / total" on every page.
                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span("Sayfa ").FontSize(8).FontColor(Colors.Grey.Medium);
                    t.CurrentPageNumber().FontSize(8).FontColor(Colors.Grey.Medium);
                    t.Span(" / ").FontSize(8).FontColor(Colors.Grey.Medium);
                    t.TotalPages().FontSize(8).FontColor(Colors.Grey.Medium);
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Appends one equal-weight column to the given row: a line with space above it for a
    /// signature, and a centred caption underneath. Call order sets left-to-right position.
    /// </summary>
    private static void HazirlayanBloku(string baslik, ref RowDescriptor r)
    {
        r.RelativeItem(1).Column(c =>
        {
            c.Item().PaddingTop(18).LineHorizontal(1).LineColor(Colors.Grey.Medium);
            c.Item().PaddingTop(3).Text(baslik).FontSize(8).FontColor(Colors.Grey.Darken1).AlignCenter();
        });
    }
}
