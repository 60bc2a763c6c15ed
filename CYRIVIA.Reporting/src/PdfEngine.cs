using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Reporting;

/// <summary>
/// QuestPDF ortak ayarları — Community lisansı, geçici depolama dizini ve gömülü fontlar.
///
/// Document.GeneratePdf() bir uzantı metodudur (QuestPDF.Fluent.GenerateExtensions);
/// bu yüzden `using QuestPDF.Fluent;` gereklidir.
/// </summary>
public static class PdfEngine
{
    private static readonly object _kilit = new();
    private static bool _hazir;

    // Gömülü kaynak adları: CYRIVIA.Reporting.Fonts.<ad>.ttf — EnsureInitialized içinde kaydedilir.
    private static readonly string[] FontDosyalari =
    [
        "Lato-Regular", "Lato-Bold", "Lato-Italic", "Lato-BoldItalic",
    ];

    public static void EnsureInitialized()
    {
        // Fast path without the lock once setup has finished; the lock and second check make the
        // setup body run only once under concurrent first calls.
        if (_hazir) return;
        lock (_kilit)
        {
            if (_hazir) return;
            QuestPDF.Settings.License = LicenseType.Community;
            // Since QuestPDF 2026.9 system fonts are off and a missing glyph throws by default; the
            // earlier defaults are kept so symbols that Lato lacks (✓ ☐ ⚠) come from system fonts.
            QuestPDF.Settings.UseSystemFonts = true;
            QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
            var dizin = Path.Combine(Path.GetTempPath(), "cyrivia-questpdf");
            Directory.CreateDirectory(dizin);
            QuestPDF.Settings.TemporaryStoragePath = dizin;

            // Gömülü fontlar olmadan Türkçe karakterler PDF'te doğru çıkmaz; her PDF çağrısı
            // EnsureInitialized'dan geçtiği için kayıt burada yapılır.
            KaydetGomuluFontlar();

            // Set last, so a font failure above leaves the flag false and the next call retries
            // the whole setup.
            _hazir = true;
        }
    }

    /// <summary>
    /// Every name in FontDosyalari must exist as an embedded resource; one missing file throws and
    /// aborts initialization.
    /// </summary>
    private static void KaydetGomuluFontlar()
    {
        var asm = typeof(PdfEngine).Assembly;
        foreach (var ad in FontDosyalari)
        {
            var kaynak = "CYRIVIA.Reporting.Fonts." + ad + ".ttf";
            // The resource name is case-sensitive and must match the namespace-plus-folder pattern
            // exactly, or this returns null and the throw fires.
            using var akis = asm.GetManifestResourceStream(kaynak)
                ?? throw new InvalidOperationException(
                    "Gömülü font bulunamadı: " + kaynak +
                    ". PDF üretimi fontsuz çalışamaz — csproj'daki EmbeddedResource girdileri silinmiş olabilir.");
            QuestPDF.Drawing.FontManager.RegisterFontFromStream(akis);
        }
    }

    // ------------------------------------------------------------------
    // TÜRKÇE FONT SINAMASI
    //
    // ThrowOnMissingTextGlyphs statik global bir ayardır; üretim süresince
    // açılır ve ardından önceki değerine geri döndürülür.
    // ------------------------------------------------------------------

    public static byte[] TurkceKendiniSina()
    {
        EnsureInitialized();
        // The glyph check is a process-wide setting, so another PDF generated on another thread
        // during this call also sees it switched on.
        var eskiDegeri = QuestPDF.Settings.ThrowOnMissingTextGlyphs;
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = true;
        try
        {
            // With the check on, generation throws if any character below lacks a glyph in the
            // registered fonts, so a successful return is itself the test result.
            return Document.Create(c =>
                c.Page(p =>
                {
                    p.Size(PageSizes.A4);
                    p.Margin(2, Unit.Centimetre);
                    p.DefaultTextStyle(t => t.FontSize(11));
                    p.Content().Column(col =>
                    {
                        col.Item().Text("CYRIVIA — PDF motoru font sınaması").Bold().FontSize(16);
                        col.Item().PaddingTop(10).Text("Küçük: çğıöşü âîû");
                        col.Item().Text("BÜYÜK: ÇĞİÖŞÜ ÂÎÛ");
                        col.Item().Text("Karışık: ÇİĞDEMLİ ÖRNEK ŞİRKET ÜRÜNLERİ Ltd. Şti.");
                        col.Item().Text("Ürün: Yağlı Çörek Otu · Güllaç · Şekerpare");
                        col.Item().Text("Rakam: 0123456789 · 1.234,56 ₺");
                        // Bold and italic lines exercise the Lato-Bold and Lato-Italic files
                        // separately from the regular face.
                        col.Item().PaddingTop(10).Text("Kalın: ĞŞİÇÖÜ").Bold();
                        col.Item().Text("İtalik: ĞŞİÇÖÜ").Italic();
                    });
                })).GeneratePdf();   // GenerateExtensions.GeneratePdf — using QuestPDF.Fluent ile açıldı
        }
        finally
        {
            // Restores the caller's value even when generation throws on a missing glyph.
            QuestPDF.Settings.ThrowOnMissingTextGlyphs = eskiDegeri;
        }
    }
}
