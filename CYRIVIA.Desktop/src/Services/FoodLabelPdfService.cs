/*
 * Builds a food label PDF on A5 pages with QuestPDF from one FoodLabelData value: a header with
 * the product name and codes, a content area with ingredients, an allergen box, a per-100 g
 * nutrition table and a data-coverage note, and a footer line. GeneratePdf places the three
 * compose methods into the page's header, content and footer slots. ComposeNutritionTable adds its
 * rows through Row, and nullable amounts go through Fmt or G, so a missing value prints as a dash.
 * The static constructor initializes the shared PDF engine before any instance renders.
 */
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Besin etiketi (food label) PDF'i: ürün adı ve kodu, içindekiler, alerjen uyarısı,
/// besin değerleri tablosu (100 g) ve altbilgi.
/// </summary>
public class FoodLabelPdfService
{
    /// <summary>
    /// QuestPDF refuses to generate documents until a license type is set, so it (with the shared
    /// font settings) is set once per process before any instance can render.
    /// </summary>
    static FoodLabelPdfService() { CYRIVIA.Reporting.PdfEngine.EnsureInitialized(); }

    /// <summary>
    /// Builds and writes the document to filePath in one chained call; if the content overflows an
    /// A5 page, QuestPDF repeats the header and footer on each following page.
    /// </summary>
    public void GeneratePdf(FoodLabelData d, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A5); // yarım A4 etiket
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Element(c => ComposeHeader(c, d));
                page.Content().Element(c => ComposeContent(c, d));
                page.Footer().Element(c => ComposeFooter(c, d));
            });
        }).GeneratePdf(filePath);
    }

    private void ComposeHeader(IContainer container, FoodLabelData d)
    {
        container.Column(col =>
        {
            col.Item().Text(d.ProductName).FontSize(16).Bold().FontColor(Colors.Grey.Darken3);
            col.Item().Row(row =>
            {
                row.RelativeItem().Text("Ürün Kodu: " + d.ProductCode).FontSize(9).FontColor(Colors.Grey.Medium);
                // The recipe code cell is added only when BomCode has text and takes a fixed 160
                // pt on the right; the product code cell is relative, so it takes whatever width
                // is left.
                if (!string.IsNullOrWhiteSpace(d.BomCode))
                    row.ConstantItem(160).AlignRight().Text("Reçete: " + d.BomCode).FontSize(9).FontColor(Colors.Grey.Medium);
            });
            col.Item().PaddingTop(6).LineHorizontal(1.5f).LineColor(Colors.Grey.Darken1);
        });
    }

    private void ComposeContent(IContainer container, FoodLabelData d)
    {
        container.PaddingTop(10).Column(col =>
        {
            // İÇİNDEKİLER
            col.Item().Text("İÇİNDEKİLER").FontSize(11).Bold();
            // A blank or whitespace ingredients text shows a dash, so the section keeps a visible
            // value line.
            col.Item().PaddingTop(3).Text(string.IsNullOrWhiteSpace(d.IngredientsText) ? "—" : d.IngredientsText).FontSize(10);
            col.Item().PaddingTop(3).Text("(Bileşenler ağırlıkça azalan sırada listelenmiştir.)")
                .FontSize(7).Italic().FontColor(Colors.Grey.Medium);

            // ALERJEN UYARISI — turuncu çerçeveli kutu
            col.Item().PaddingTop(12).Background(Colors.Orange.Lighten5).Border(1).BorderColor(Colors.Orange.Medium)
                .Padding(8)
                .Column(a =>
                {
                    a.Item().Text("ALERJEN UYARISI").FontSize(10).Bold().FontColor(Colors.Orange.Darken3);
                    a.Item().PaddingTop(2).Text(d.AllergenWarning).FontSize(9.5f);
                });

            // BESİN DEĞERLERİ
            col.Item().PaddingTop(12).Text("BESİN DEĞERLERİ").FontSize(11).Bold();
            col.Item().PaddingTop(4).Element(c => ComposeNutritionTable(c, d));

            // Picks the note under the table: a red warning when no component had nutrition data,
            // otherwise a grey estimate note with the coverage ratio, e.g. NutritionCoverageCount
            // 4 and TotalComponentCount 6 print "(4/6 bileşende ...)".
            if (!d.NutritionAvailable)
                col.Item().PaddingTop(4)
                    .Text("Bileşenlerde besin değeri tanımlı değil — tablo boş görünebilir.")
                    .FontSize(7).Italic().FontColor(Colors.Red.Medium);
            else
                col.Item().PaddingTop(4)
                    .Text($"Tahmini değerlerdir ({d.NutritionCoverageCount}/{d.TotalComponentCount} bileşende besin verisi mevcut). Reçete bileşenlerinden ağırlıklı türetilmiştir; resmî beyan için laboratuvar analizi gereklidir.")
                    .FontSize(7).Italic().FontColor(Colors.Grey.Medium);
        });
    }

    private void ComposeNutritionTable(IContainer container, FoodLabelData d)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                // The nutrient name column gets all width left after the fixed 120 pt amount
                // column.
                c.RelativeColumn(3);       // besin adı
                c.ConstantColumn(120);     // 100 g miktarı
            });

            // Table header cells repeat at the top of each page if QuestPDF splits the table.
            table.Header(header =>
            {
                header.Cell().Background(Colors.Grey.Darken3).Padding(5)
                    .Text("Besin Değerleri").FontSize(9).Bold().FontColor(Colors.White);
                header.Cell().Background(Colors.Grey.Darken3).Padding(5)
                    .Text("100 g").FontSize(9).Bold().FontColor(Colors.White).AlignRight();
            });

            // Ana satırlar; "doymuş yağ" ve "şeker" girintili alt satırlar
            Row(table, "Enerji", (d.EnergyKj.HasValue || d.EnergyKcal.HasValue ? Fmt(d.EnergyKj) + " kJ / " + Fmt(d.EnergyKcal) + " kcal" : "—"));
            Row(table, "Yağ", G(d.Fat));
            Row(table, "  — doymuş yağ", G(d.SaturatedFat), indent: true);
            Row(table, "Karbonhidrat", G(d.Carbohydrate));
            Row(table, "  — şeker", G(d.Sugars), indent: true);
            // Fiber is the only row left out entirely when its value is null; every other nutrient
            // row is always printed, with a dash when empty.
            if (d.Fiber.HasValue) Row(table, "Lif", G(d.Fiber));
            Row(table, "Protein", G(d.Protein));
            Row(table, "Tuz", G(d.Salt));
        });
    }

    /// <summary>
    /// Each call writes exactly two cells, which fill one row of the two-column table, so rows
    /// appear in call order. The indent flag only changes the background and label colour; the
    /// visible indent comes from the leading spaces in the label text.
    /// </summary>
    private static void Row(TableDescriptor table, string label, string value, bool indent = false)
    {
        var bg = indent ? Colors.Grey.Lighten4 : Colors.White;
        table.Cell().Background(bg).Padding(4).Text(label).FontSize(9).FontColor(indent ? Colors.Grey.Darken1 : Colors.Black);
        table.Cell().Background(bg).Padding(4).Text(value).FontSize(9).AlignRight();
    }

    /// <summary>
    /// The "0.#" format keeps at most one decimal and drops a trailing zero, e.g. 12.34 gives
    /// "12.3" and 5.0 gives "5", using the current culture's decimal separator. The energy row
    /// prints a dash only when both kJ and kcal are null; with only kJ = 1500 it reads "1500 kJ / —
    /// kcal".
    /// </summary>
    private static string Fmt(decimal? v) => v.HasValue ? v.Value.ToString("0.#") : "—";
    /// <summary>
    /// Same formatting as Fmt with a " g" suffix, e.g. 3.25 gives "3.2 g" under the default
    /// rounding, and null gives a plain dash.
    /// </summary>
    private static string G(decimal? v) => v.HasValue ? v.Value.ToString("0.#") + " g" : "—";

    private void ComposeFooter(IContainer container, FoodLabelData d)
    {
        container.Column(col =>
        {
            col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
            // PrintedAt is concatenated with its default string form, so its format is set by the
            // value passed in.
            col.Item().PaddingTop(3).Text("Önizleme — " + d.PrintedAt + " · HAMUR ERP · TGK Madde 24")
                .FontSize(6.5f).FontColor(Colors.Grey.Medium);
        });
    }
}
