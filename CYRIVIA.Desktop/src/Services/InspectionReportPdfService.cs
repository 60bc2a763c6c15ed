/*
 * Builds a one-page-template A4 inspection report PDF from an InspectionReportData object using
 * QuestPDF's fluent layout API. GeneratePdf defines the page once, and QuestPDF calls the header,
 * content and footer composers, which flow onto as many pages as the content needs. The content
 * composer stacks its sections top to bottom: info boxes, the measurement table or a placeholder
 * line, the decision box, optional photos, and signature boxes. Small static helpers style table
 * cells and map result and status strings to colours. No state is kept between calls, so each
 * GeneratePdf call is independent.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Desktop.Services
{
    /// <summary>Muayene sonucu kabul/red kararını resmi bir PDF olarak üretir.</summary>
    public class InspectionReportPdfService
    {
        /// <summary>
        /// The static constructor sets the QuestPDF licence and the shared font settings once before
        /// any document is built; QuestPDF requires a licence type to be set before generating.
        /// </summary>
        static InspectionReportPdfService() => CYRIVIA.Reporting.PdfEngine.EnsureInitialized();

        /// <summary>
        /// Lays out the whole document and writes it straight to filePath; the three Element
        /// callbacks receive the same data object, and the header and footer slots are drawn on
        /// every page.
        /// </summary>
        public void GeneratePdf(InspectionReportData data, string filePath)
        {
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // Margin applies to all four sides, so on A4 the usable width is about 539
                    // points, which the fixed-width items below must fit inside.
                    page.Margin(28);
                    page.DefaultTextStyle(x => x.FontSize(9));

                    page.Header().Element(c => ComposeHeader(c, data));
                    page.Content().Element(c => ComposeContent(c, data));
                    page.Footer().Element(ComposeFooter);
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Puts the title block on the left and the order number, date and coloured result on the
        /// right, with a thick rule underneath.
        /// </summary>
        private void ComposeHeader(IContainer container, InspectionReportData d)
        {
            container.Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem(1).Column(c =>
                    {
                        c.Item().Text("KALİTE MUAYENE RAPORU").FontSize(20).Bold().FontColor(Colors.Blue.Darken2);
                        c.Item().Text("Inspection Report — HAMUR ERP").FontSize(9).FontColor(Colors.Grey.Medium);
                    });
                    // The right block has a fixed 210-point width, and the left title column takes
                    // whatever width is left.
                    row.ConstantItem(210).AlignRight().Column(c =>
                    {
                        c.Item().Text($"Emir No: {d.OrderNumber}").FontSize(12).Bold();
                        c.Item().Text($"Tarih: {d.OrderDate:dd.MM.yyyy}").FontSize(9);
                        c.Item().Text($"SONUÇ: {d.ResultText}").FontSize(11).Bold().FontColor(SonucRengi(d.ResultText));
                    });
                });
                col.Item().PaddingTop(8).LineHorizontal(2).LineColor(Colors.Blue.Darken2);
            });
        }

        /// <summary>
        /// Compares the exact result string, so a different spelling, a case change or null falls
        /// through to grey; for example "Geçti" gives dark green and "Geçmedi" gives grey.
        /// </summary>
        private static string SonucRengi(string sonuc) => sonuc switch
        {
            "Geçti" => Colors.Green.Darken2,
            "Kaldı" => Colors.Red.Darken2,
            "Şartlı Kabul" => Colors.Orange.Darken2,
            _ => Colors.Grey.Darken1
        };

        /// <summary>
        /// The order of the col.Item() calls is the order of the sections on the page, and QuestPDF
        /// breaks the column across pages as needed.
        /// </summary>
        private void ComposeContent(IContainer container, InspectionReportData d)
        {
            container.PaddingTop(12).Column(col =>
            {
                // ── Ürün / Kaynak bilgileri ──
                col.Item().Row(row =>
                {
                    // The two info boxes share the row equally, with a fixed 15-point gap between
                    // them; null or blank values show as a dash inside InfoKutusu.
                    row.RelativeItem().Element(c => InfoKutusu(c, "ÜRÜN / PARTİ", new (string, string?)[]
                    {
                        ("Ürün Kodu", d.ProductCode),
                        ("Ürün Adı", d.ProductName),
                        ("Lot / Parti", d.LotNumber),
                        ("Muayene Tipi", d.TypeText),
                        ("Miktar", d.QuantityText)
                    }));
                    row.ConstantItem(15);
                    // The start and end dates are nullable, so ?.ToString yields null when they
                    // are missing, and that null is rendered as a dash.
                    row.RelativeItem().Element(c => InfoKutusu(c, "KAYNAK / SORUMLU", new (string, string?)[]
                    {
                        ("Tedarikçi", d.SupplierName),
                        ("Mal Kabul", d.GoodsReceiptNumber),
                        ("Muayene Eden", d.InspectorName),
                        ("Başlangıç", d.ActualStartDate?.ToString("dd.MM.yyyy HH:mm")),
                        ("Bitiş", d.ActualEndDate?.ToString("dd.MM.yyyy HH:mm"))
                    }));
                });

                // ── Ölçüm parametreleri ──
                col.Item().PaddingTop(14).Element(c => BolumBasligi(c, "ÖLÇÜM PARAMETRELERİ"));

                // When there are no parameter rows, an explanatory line replaces the table, so the
                // section is never left as a bare header.
                if (d.Parameters.Count == 0)
                {
                    col.Item().PaddingTop(6).Text("Bu muayenede parametre satırı bulunmuyor (görsel/duyusal değerlendirme).").FontSize(9).FontColor(Colors.Grey.Darken1);
                }
                else
                {
                    col.Item().PaddingTop(6).Element(c => ParametreTablosu(c, d));
                }

                // ── Sonuç ──
                col.Item().PaddingTop(14).Element(c => BolumBasligi(c, "SONUÇ VE GEREKÇE"));
                // Boxed decision area: the coloured decision, the optional quantities, the
                // optional warehouse condition banner, and the note.
                col.Item().PaddingTop(6).Border(1).BorderColor(Colors.Grey.Lighten1).Padding(10).Column(c =>
                {
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text(t =>
                        {
                            t.Span("Karar: ").Bold();
                            t.Span(d.ResultText).Bold().FontColor(SonucRengi(d.ResultText));
                        });
                        // Each quantity cell is added only when its value is present, so the
                        // decision text widens to fill the space of any missing one; N2 prints two
                        // decimals, for example 12.5 becomes 12.50 with the current culture's
                        // separators.
                        if (d.AcceptedQuantity.HasValue) r.ConstantItem(140).Text($"Kabul: {d.AcceptedQuantity:N2}").FontSize(9);
                        if (d.RejectedQuantity.HasValue) r.ConstantItem(140).Text($"Red: {d.RejectedQuantity:N2}").FontSize(9);
                    });
                    // The orange condition banner appears only when the label has non-whitespace
                    // text.
                    if (!string.IsNullOrWhiteSpace(d.ConditionLabel))
                    {
                        c.Item().PaddingTop(6).Background(Colors.Orange.Lighten4).Padding(6)
                            .Text($"DEPO DURUM TESPİTİ: {d.ConditionLabel}").FontSize(9).Bold().FontColor(Colors.Orange.Darken3);
                    }
                    c.Item().PaddingTop(6).Text(t =>
                    {
                        t.Span("Gerekçe / Not: ").FontSize(9).Bold();
                        // A null or blank note prints as a dash, so the label is never left
                        // dangling.
                        t.Span(string.IsNullOrWhiteSpace(d.Notes) ? "—" : d.Notes).FontSize(9);
                    });
                });

                // ── Fotoğraf eki ──
                if (d.IncludePhotos && d.Photos.Count > 0)
                {
                    // Photos are printed only when IncludePhotos is set and at least one exists;
                    // the count appears in the heading.
                    col.Item().PaddingTop(14).Element(c => BolumBasligi(c, $"FOTOĞRAF EKİ ({d.Photos.Count} adet)"));
                    // Chunk(2) splits the photos into rows of two, so five photos give rows of 2,
                    // 2 and 1.
                    foreach (var satir in d.Photos.Chunk(2))
                    {
                        col.Item().PaddingTop(8).Row(row =>
                        {
                            foreach (var foto in satir)
                            {
                                row.RelativeItem().Padding(4).Column(c =>
                                {
                                    // Each image is boxed to 190 points high and scaled by FitArea
                                    // to fit that box, so tall and wide photos share the same row
                                    // height.
                                    c.Item().Height(190).Image(foto.Bytes).FitArea();
                                    c.Item().PaddingTop(3).Text(foto.Aciklama).FontSize(7).FontColor(Colors.Grey.Darken1);
                                });
                            }
                            // A lone photo in the last row gets an empty relative partner so it
                            // stays half width instead of stretching across the page.
                            if (satir.Length == 1) row.RelativeItem(); // 2. hücreyi dengele
                        });
                    }
                }
                else if (d.Photos.Count > 0)
                {
                    // Reached when photos exist but IncludePhotos is false; only their count is
                    // mentioned, and with no photos nothing is printed.
                    col.Item().PaddingTop(10).Text($"({d.Photos.Count} fotoğraf mevcut — bu raporda dahil edilmedi.)").FontSize(8).FontColor(Colors.Grey.Medium);
                }

                // ── İmza alanları ──
                col.Item().PaddingTop(20).Row(row =>
                {
                    // Three equal signature boxes separated by fixed 20-point gaps.
                    row.RelativeItem().Element(c => ImzaKutusu(c, "MUAYENE EDEN"));
                    row.ConstantItem(20);
                    row.RelativeItem().Element(c => ImzaKutusu(c, "KALİTE ONAYI"));
                    row.ConstantItem(20);
                    row.RelativeItem().Element(c => ImzaKutusu(c, "TARİH"));
                });
            });
        }

        /// <summary>
        /// The left side shows the print time, and the right side shows the page number out of the
        /// total page count.
        /// </summary>
        private void ComposeFooter(IContainer container)
        {
            container.Row(row =>
            {
                // DateTime.Now is read when the footer is composed, so it records when the PDF was
                // generated, not the inspection dates.
                row.RelativeItem().Text($"Yazdırma: {DateTime.Now:dd.MM.yyyy HH:mm}").FontSize(7).FontColor(Colors.Grey.Medium);
                row.RelativeItem().AlignRight().Text(t =>
                {
                    // Sets a shared style for every span in this text block, including the
                    // page-number placeholders, which have no styling of their own.
                    t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Medium));
                    t.Span("Sayfa ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        }

        /// <summary>
        /// Shared section heading bar with a light blue background and dark blue bold text.
        /// </summary>
        private void BolumBasligi(IContainer container, string baslik) =>
            container.Background(Colors.Blue.Lighten4).Padding(5)
                .Text(baslik).FontSize(10).Bold().FontColor(Colors.Blue.Darken2);

        /// <summary>
        /// Draws a bordered box with a grey title strip and one label/value row per tuple, in array
        /// order; the label column is fixed at 95 points.
        /// </summary>
        private void InfoKutusu(IContainer container, string baslik, (string Label, string? Value)[] satirlar)
        {
            container.Border(1).BorderColor(Colors.Grey.Lighten1).Column(col =>
            {
                col.Item().Background(Colors.Grey.Lighten3).Padding(5)
                    .Text(baslik).FontSize(9).Bold().FontColor(Colors.Grey.Darken3);
                col.Item().Padding(6).Column(c =>
                {
                    foreach (var (etiket, deger) in satirlar)
                    {
                        c.Item().PaddingBottom(2).Row(r =>
                        {
                            r.ConstantItem(95).Text(etiket + ":").FontSize(8).FontColor(Colors.Grey.Darken1);
                            // Whitespace-only values are treated like null and shown as a dash.
                            r.RelativeItem().Text(string.IsNullOrWhiteSpace(deger) ? "—" : deger).FontSize(8);
                        });
                    }
                });
            });
        }

        /// <summary>
        /// The 38-point empty area with a bottom border is the line to sign on; the role and a
        /// fixed caption are printed under it.
        /// </summary>
        private void ImzaKutusu(IContainer container, string rol) =>
            container.Column(c =>
            {
                c.Item().Height(38).BorderBottom(1).BorderColor(Colors.Grey.Medium);
                c.Item().PaddingTop(3).Text(rol).FontSize(8).Bold().FontColor(Colors.Grey.Darken1);
                c.Item().Text("Ad Soyad / İmza / Tarih").FontSize(7).FontColor(Colors.Grey.Medium);
            });

        /// <summary>
        /// Builds one five-column table row per parameter, in list order, under a styled header
        /// row.
        /// </summary>
        private void ParametreTablosu(IContainer container, InspectionReportData d)
        {
            container.Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Only the first column is relative, so it takes all the width left after the
                    // 300 points of fixed columns, roughly 239 points on this page.
                    columns.RelativeColumn(3);
                    columns.ConstantColumn(95);
                    columns.ConstantColumn(70);
                    columns.ConstantColumn(65);
                    columns.ConstantColumn(70);
                });

                table.Header(header =>
                {
                    BaslikHucre(header.Cell(), "PARAMETRE");
                    BaslikHucre(header.Cell(), "LİMİT");
                    // The measurement and deviation headers are right-aligned to match the
                    // right-aligned numbers in their columns.
                    BaslikHucre(header.Cell(), "ÖLÇÜM", sagaYasli: true);
                    BaslikHucre(header.Cell(), "SAPMA", sagaYasli: true);
                    BaslikHucre(header.Cell(), "DURUM");
                });

                foreach (var p in d.Parameters)
                {
                    // Rows flagged IsCcp get a pale yellow background on every cell, and their
                    // name is starred and bold.
                    var zemin = p.IsCcp ? Colors.Yellow.Lighten4 : Colors.White;
                    Hucre(table.Cell(), p.IsCcp ? "★ " + p.ParameterName : p.ParameterName, zemin, bold: p.IsCcp);
                    Hucre(table.Cell(), p.RangeText, zemin);
                    Hucre(table.Cell(), p.ActualText, zemin, sagaYasli: true, bold: true);
                    Hucre(table.Cell(), p.DeviationText, zemin, sagaYasli: true);
                    // Status colour comes from StatusKind, not from the displayed text: "Ok" gives
                    // green, "Out" gives red, and anything else gives grey.
                    Hucre(table.Cell(), p.StatusText, zemin, bold: false,
                        renk: p.StatusKind switch
                        {
                            "Ok" => Colors.Green.Darken2,
                            "Out" => Colors.Red.Darken2,
                            _ => Colors.Grey.Darken1
                        });
                }
            });
        }

        /// <summary>
        /// The alignment is applied before Text, because the alignment wraps the text rather than
        /// styling it.
        /// </summary>
        private static void BaslikHucre(IContainer container, string metin, bool sagaYasli = false)
        {
            var hucre = container.Background(Colors.Grey.Lighten2).Padding(4);
            if (sagaYasli) hucre = hucre.AlignRight();
            hucre.Text(metin).FontSize(8).Bold();
        }

        /// <summary>
        /// Common body cell: background, thin bottom border, padding, optional right alignment,
        /// bold and colour; a blank text prints as a dash.
        /// </summary>
        private static void Hucre(IContainer container, string metin, string zemin, bool sagaYasli = false, bool bold = false, string? renk = null)
        {
            var hucre = container.Background(zemin).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(4);
            if (sagaYasli) hucre = hucre.AlignRight();
            var text = hucre.Text(string.IsNullOrWhiteSpace(metin) ? "—" : metin).FontSize(8);
            if (bold) text = text.Bold();
            // The colour is changed only when one is given, so cells without it keep the default
            // text colour.
            if (renk is not null) text.FontColor(renk);
        }
    }
}
