/*
 * Renders a pallet loading instruction as an A4 PDF from a single data object and returns the
 * document bytes. Generate lays out a header with the plan identity and print time, then the
 * content: product and carton/pallet sizes, the headline counts, one or two top-view layer
 * drawings, an optional 3D image and a warning list. A footer carries page numbering. Each layer
 * drawing comes from KatmanCiz, which scales the pallet and its carton rectangles to a fixed width
 * of 250 points.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Reporting.Warehouse;

public class PalletLoadPlanPdfService : IPalletLoadPlanPdfService
{
    /// <summary>
    /// A static constructor runs before the class is first used, so engine setup happens before any
    /// Generate call builds a document.
    /// </summary>
    static PalletLoadPlanPdfService() => PdfEngine.EnsureInitialized();

    /// <summary>
    /// Builds and renders the whole document in one synchronous call. Optional inputs are treated
    /// the same way throughout: null or whitespace strings drop their line, and nullable numbers
    /// that are null or not above zero show placeholder text instead of a value.
    /// </summary>
    public byte[] Generate(PaletYuklemeTalimatiVerisi v)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(26);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("PALET YÜKLEME TALİMATI").FontSize(18).Bold().FontColor(Colors.Blue.Medium);
                            c.Item().Text("Örnek Firma Ltd.").FontSize(10).FontColor(Colors.Grey.Medium);
                        });
                        // The right-hand block has a fixed width of 200 points, and the title
                        // column takes whatever width remains.
                        row.ConstantItem(200).AlignRight().Column(c =>
                        {
                            c.Item().Text("Plan No: " + v.PlanKodu).FontSize(11).Bold();
                            c.Item().Text("Durum: " + v.Durum).FontSize(9);
                            // Prints the date as day.month.year followed by 24-hour time.
                            c.Item().Text($"Yazdırma: {v.Tarih:dd.MM.yyyy HH:mm}").FontSize(8).FontColor(Colors.Grey.Medium);
                            if (!string.IsNullOrWhiteSpace(v.HazirlayanKullanici))
                                c.Item().Text("Hazırlayan: " + v.HazirlayanKullanici).FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                });

                page.Content().PaddingVertical(10).Column(col =>
                {
                    // Ürün + palet bilgisi
                    col.Item().Background(Colors.Grey.Lighten4).Padding(9).Row(row =>
                    {
                        // Relative weights of 2:1:1 give the product column half the row width,
                        // with a quarter each for carton and pallet.
                        row.RelativeItem(2).Column(c =>
                        {
                            c.Item().Text(v.UrunKodu).FontSize(13).Bold();
                            c.Item().Text(v.UrunAdi).FontSize(10);
                            if (!string.IsNullOrWhiteSpace(v.KoliTanimAdi))
                                c.Item().Text(v.KoliTanimAdi).FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("KOLİ").FontSize(7).FontColor(Colors.Grey.Darken1);
                            // N1 formats to one decimal place using the current culture's
                            // separators.
                            c.Item().Text($"{v.KoliUzunlukCm:N1} × {v.KoliGenislikCm:N1} × {v.KoliYukseklikCm:N1} cm").FontSize(9);
                            // The pattern `is not null and > 0` treats a missing weight and a zero
                            // weight alike and shows the placeholder text.
                            c.Item().Text(v.KoliBrutKg is not null and > 0 ? $"{v.KoliBrutKg:N2} kg" : "ağırlık girilmemiş").FontSize(9);
                            // Unlike the weight line, this line is left out entirely when the
                            // count inside the carton is unknown.
                            if (v.KoliIciAdet is not null and > 0) c.Item().Text($"içi {v.KoliIciAdet:N0} {v.TemelBirimKodu}").FontSize(9);
                        });
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("PALET").FontSize(7).FontColor(Colors.Grey.Darken1);
                            c.Item().Text(v.PaletTipi).FontSize(9);
                            c.Item().Text($"{v.PaletUzunlukCm:N0} × {v.PaletGenislikCm:N0} cm").FontSize(9);
                        });
                    });

                    // Ana sayılar
                    col.Item().PaddingTop(10).Background(Colors.Blue.Lighten5).Padding(12).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("KATMAN BAŞINA").FontSize(7).FontColor(Colors.Grey.Darken2);
                            c.Item().Text($"{v.KatmanBasinaKoli}").FontSize(26).Bold().FontColor(Colors.Blue.Darken2);
                            c.Item().Text("koli").FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("KATMAN").FontSize(7).FontColor(Colors.Grey.Darken2);
                            c.Item().Text($"{v.KatmanSayisi}").FontSize(26).Bold().FontColor(Colors.Blue.Darken2);
                            c.Item().Text("sıra").FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                        // With weights of 1:1:2:1, the total column gets two fifths of the row so
                        // the longer "N koli" text fits at 26 points.
                        row.RelativeItem(2).Column(c =>
                        {
                            c.Item().Text("PALET BAŞINA TOPLAM").FontSize(7).FontColor(Colors.Grey.Darken2);
                            c.Item().Text($"{v.ToplamKoli} koli").FontSize(26).Bold().FontColor(Colors.Green.Darken2);
                            // A per-pallet unit total appears only when it is positive; otherwise
                            // the text says the in-carton count is missing.
                            c.Item().Text(v.ToplamAdet is not null and > 0 ? $"= {v.ToplamAdet:N0} {v.TemelBirimKodu}" : "koli içi adet girilmemiş")
                                .FontSize(9).FontColor(Colors.Grey.Darken1);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text($"Yükseklik: {v.ToplamYukseklikCm:N1} cm").FontSize(9);
                            c.Item().Text(v.ToplamBrutKg is not null and > 0 ? $"Brüt: {v.ToplamBrutKg:N1} kg" : "Brüt: bilinmiyor").FontSize(9);
                            c.Item().Text($"Taban: %{v.TabanDolulukYuzde:N1}").FontSize(9);
                            // The overhang warning appears only for a positive value, so zero or
                            // negative overhang shows nothing.
                            if (v.TasmaCm > 0)
                                c.Item().Text($"TAŞMA: {v.TasmaCm:N1} cm").FontSize(9).Bold().FontColor(Colors.Orange.Darken2);
                        });
                    });

                    // Katman çerçeveleri
                    col.Item().PaddingTop(12).Text("KATMAN YERLEŞİMİ (üstten görünüm)").FontSize(10).Bold();
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            // With interlocked stacking the first drawing is labelled as odd
                            // layers. It keeps that label even when Katman2 is empty and no second
                            // drawing follows.
                            c.Item().Text(v.KilitliIstif ? "Tek katmanlar (1, 3, 5…)" : "Her katman").FontSize(8).FontColor(Colors.Grey.Darken1);
                            c.Item().PaddingTop(3).Element(e => KatmanCiz(e, v, v.Katman1));
                        });
                        // The second drawing needs both interlocked stacking and at least one box
                        // in Katman2.
                        if (v.KilitliIstif && v.Katman2.Count > 0)
                        {
                            // Adds a fixed 10-point gap between the two layer drawings.
                            row.ConstantItem(10);
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Çift katmanlar (2, 4, 6…)").FontSize(8).FontColor(Colors.Grey.Darken1);
                                c.Item().PaddingTop(3).Element(e => KatmanCiz(e, v, v.Katman2));
                            });
                        }
                    });
                    col.Item().PaddingTop(4).Text(t =>
                    {
                        t.Span("Kutulardaki sayı YÜKLEME SIRASIDIR. ").FontSize(8).Bold();
                        t.Span("Sarı kutular 90° döndürülmüş kolileri gösterir. ").FontSize(8);
                        if (!string.IsNullOrWhiteSpace(v.Durus))
                            t.Span("Koli duruşu: " + v.Durus + ". ").FontSize(8);
                        if (!string.IsNullOrWhiteSpace(v.Desen))
                            t.Span("Desen: " + v.Desen + ".").FontSize(8);
                    });



                    // 3D görsel
                    if (v.Goruntu3D is { Length: > 0 })
                    {
                        col.Item().PaddingTop(10).Text("YÜKLENMİŞ PALET").FontSize(10).Bold();
                        // MaxHeight and FitArea scale the image to fit the available width and at
                        // most 210 points of height while keeping its aspect ratio.
                        col.Item().PaddingTop(3).MaxHeight(210).AlignCenter().Image(v.Goruntu3D).FitArea();
                    }

                    // Uyarılar
                    if (v.Uyarilar.Count > 0)
                    {
                        col.Item().PaddingTop(10).Text("DİKKAT").FontSize(10).Bold().FontColor(Colors.Orange.Darken3);
                        foreach (var u in v.Uyarilar)
                            col.Item().PaddingTop(2).Background(Colors.Orange.Lighten5).Padding(5)
                                .Text("• " + u).FontSize(8).FontColor(Colors.Orange.Darken4);
                    }
                });

                // The footer repeats on every page, with the current page number and the page
                // total filled in by the layout engine.
                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span(v.PlanKodu + " · " + v.PlanAdi + "   —   ").FontSize(7).FontColor(Colors.Grey.Medium);
                    t.CurrentPageNumber().FontSize(7).FontColor(Colors.Grey.Medium);
                    t.Span(" / ").FontSize(7).FontColor(Colors.Grey.Medium);
                    t.TotalPages().FontSize(7).FontColor(Colors.Grey.Medium);
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Draws one layer from above into a box 250 points wide, with a height that follows the
    /// layer's proportions. It falls back to a short text when the pallet has no usable size.
    /// </summary>
    private static void KatmanCiz(IContainer container, PaletYuklemeTalimatiVerisi v, IReadOnlyList<PaletKoliKutusu> koliler)
    {
        if (v.PaletUzunlukCm <= 0 || v.PaletGenislikCm <= 0)
        {
            container.Text("Palet ölçüsü yok").FontSize(8);
            return;
        }

        // The bounds start as the pallet rectangle at the origin, so the pallet is always fully
        // drawn. Cartons that stick out widen the bounds. For example, a 120×80 pallet with a
        // carton at X = -5 gives minX = -5 and a width of 125.
        decimal minX = 0, minY = 0;
        var maxX = v.PaletUzunlukCm;
        var maxY = v.PaletGenislikCm;
        foreach (var b in koliler)
        {
            if (b.X < minX) minX = b.X;
            if (b.Y < minY) minY = b.Y;
            // EnCm runs along X and BoyCm along Y. This matches how the rectangles are sized
            // below.
            if (b.X + b.EnCm > maxX) maxX = b.X + b.EnCm;
            if (b.Y + b.BoyCm > maxY) maxY = b.Y + b.BoyCm;
        }
        var w = (float)(maxX - minX);
        var h = (float)(maxY - minY);
        if (w <= 0 || h <= 0) { container.Text("Yerleşim yok").FontSize(8); return; }

        // The scale fits the full width into 250 points. For example, w = 125 cm gives 2 pt/cm, so
        // h = 80 cm becomes 160 points of height.
        var olcek = 250f / w;
        var yukseklikPt = h * olcek;

        // Subtracting the minimum moves negative (overhanging) coordinates to zero or above, and
        // the pallet origin shifts right or down by the overhang.
        float Sx(decimal cm) => (float)(cm - minX) * olcek;
        float Sy(decimal cm) => (float)(cm - minY) * olcek;

        container.Width(250).Height(yukseklikPt).Background(Colors.White)
            .Layers(layers =>
            {
                // An empty primary layer lets the fixed width and height set the size of the layer
                // stack, and every other layer is positioned inside it by offsets.
                layers.PrimaryLayer();

                // Palet zemini
                layers.Layer().OffsetX(Sx(0)).OffsetY(Sy(0))
                    .Width((float)v.PaletUzunlukCm * olcek).Height((float)v.PaletGenislikCm * olcek)
                    .Border(1).BorderColor(Colors.Grey.Darken1)
                    .Background(Colors.Grey.Lighten4);
                
                foreach (var b in koliler)
                {
                    var x = Sx(b.X);
                    var y = Sy(b.Y);
                    // Sizes are clipped at the canvas edges. For example, a box at x = 240 with a
                    // scaled width of 20 is cut to 10 so it stays inside the 250-point width.
                    var bw = Math.Min((float)b.EnCm * olcek, 250f - x);
                    var bh = Math.Min((float)b.BoyCm * olcek, yukseklikPt - y);
                    // A box that starts at or past an edge ends up with no size after clipping, so
                    // it is skipped rather than drawn.
                    if (bw <= 0 || bh <= 0) continue;

                    // Amber marks rotated cartons and blue marks the rest. The label size is 42%
                    // of the box height, clamped between 5 and 11 points, so a height of 20 gives
                    // 8.4, 40 gives 11 and 8 gives 5.
                    layers.Layer().OffsetX(x).OffsetY(y)
                        .Width(bw).Height(bh)
                        .Border(0.8f).BorderColor(Colors.Grey.Darken3)
                        .Background(b.Dondurulmus ? Colors.Amber.Lighten3 : Colors.Blue.Lighten4)
                        .AlignCenter().AlignMiddle()
                        .Text(b.Sira.ToString()).FontSize(Math.Max(5f, Math.Min(bh * 0.42f, 11f)));
                }
            });
    }
}
