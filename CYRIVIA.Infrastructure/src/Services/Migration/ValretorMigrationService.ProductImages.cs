/*
 * Assigns images to products that have none by matching each product name against an ordered table
 * of name fragments, each paired with an image file in a fixed local directory. Product names and
 * tags are upper-cased and stripped of Turkish diacritics before a substring test, so spelling
 * variants compare equal. Matched products get the full file path in ImageUrl. All changes are
 * saved in one call, after which BackupImageUrlsAsync runs. Counts, warnings and any error are
 * collected in a MigrationResult that is returned rather than thrown.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    public async Task<MigrationResult> AssignProductImagesAsync(IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while ModifiedDate on products is set in UTC.
        var result = new MigrationResult { Module = "Ürün Görselleri Otomatik Eşleştirme", StartTime = DateTime.Now };
        try
        {
            // A missing directory is reported as success with a warning, and no product is read or
            // changed.
            var imgDir = @"C:\HAMURERP\resources\products";
            if (!Directory.Exists(imgDir))
            {
                result.IsSuccess = true;
                result.Warnings.Add($"Görsel dizini bulunamadı: {imgDir}");
                result.EndTime = DateTime.Now;
                return result;
            }

            // The context is created per call and disposed when the method exits, including on the
            // early return for an empty product list.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Only non-deleted products with a null or empty ImageUrl are loaded, so a rerun skips
            // products that were assigned earlier. The query tracks these entities, which lets the
            // later SaveChangesAsync persist the edits made in the loop.
            var products = await ctx.Set<Product>().Where(p => !p.IsDeleted && (p.ImageUrl == null || p.ImageUrl == "")).ToListAsync(ct);
            result.TotalRecords = products.Count;
            // With nothing to match, the result is a success with a warning, TotalRecords is zero
            // and nothing is saved.
            if (products.Count == 0) { result.IsSuccess = true; result.Warnings.Add("Görselsiz ürün yok."); result.EndTime = DateTime.Now; return result; }

            // Each entry holds the name fragments to look for, an image file name inside imgDir,
            // and a boolean. Each tag is normalized the same way as the name, so pairs such as
            // "GÜLLAC 400" and "GULLAC 400" reduce to the same text.
            var images = new[] {
                (new[]{"GÜLLAC 400","GULLAC 400"},"gullac-web-400-kutu-e2.jpg",false),
                (new[]{"GÜLLAC 500","GULLAC 500"},"gullac-web-500-e2.jpg",false),
                (new[]{"GÜLLAC 250 GTS","GULLAC 250 GTS"},"gullac-250-gts-web-e2.jpg",false),
                (new[]{"GÜLLAC 250","GULLAC 250"},"gullac-250-web-e2.jpg",false),
                (new[]{"GÜLLAC 100","GULLAC 100"},"valretor-gullac-100-e2.jpg",false),
                (new[]{"GULLAC","GÜLLAC"},"gullac-300-web-e2.jpg",false),
                (new[]{"KEMALPASA 140","KEMALPAŞA 140","KPASA 140"},"kpasa-140-we3b.jpg",false),
                (new[]{"KEMALPASA","KEMALPAŞA","KPASA","KEMAL PASA"},"kpasa-1000-we3b.jpg",false),
                (new[]{"PEYNIR TATLI","PEYNİR TATLI"},"kpasa-peynir-1000-web.jpg",false),
                (new[]{"SEKERPARE 405","ŞEKERPARE 405"},"sekerpare-405-art.jpg",false),
                (new[]{"SEKERPARE","ŞEKERPARE"},"sekerpare-250gr-1.jpg",false),
                (new[]{"KURU KADAYIF","KURU KADAYIF"},"Kuru-Kadayif-200g.jpg",false),
                (new[]{"TAZE KADAYIF"},"taze-kadayif-web.jpg",false),
                (new[]{"TEL KADAYIF 500","TEL 500"},"tel500.jpg",false),
                (new[]{"TEL KADAYIF 400","TEL 400"},"tel400.jpg",false),
                (new[]{"TEL KADAYIF 200","TEL 200"},"tel200.jpg",false),
                (new[]{"TEL KADAYIF"},"tel200.jpg",false),
                (new[]{"GUL KADAYIF","GÜL KADAYIF"},"gul-kadayif.jpg",false),
                (new[]{"EKMEK KADAYIF"},"ekmek-kadayif.jpg",false),
                (new[]{"LOKMA KADAYIF"},"lokma-kadayif.jpg",false),
                (new[]{"SARMA KADAYIF"},"sarma-kadayif.jpg",false),
                (new[]{"UCG KADAYIF","ÜÇG KADAYIF"},"ucg-kadayif-web2.jpg",false),
                (new[]{"BURMA BAKLAVA"},"burma-baklava.jpg",false),
                (new[]{"BULBUL","BÜLBÜL"},"bulbul1.jpg",false),
                (new[]{"KALBURABASTI","KALBURABASTI"},"Valretor-kalburabasti-200-web.jpg",false),
                (new[]{"BAKLAVALIK YUFKA 500"},"bak-bor-yufka-500-web-2.jpg",false),
                (new[]{"BAKLAVALIK YUFKA","BAK BOR YUFKA"},"bak-bor-yufka-800-web-2.jpg",false),
                (new[]{"BOREKLIK","BÖREKLİK","BOREK YUFKA","BÖREK YUFKA"},"Valretor-Boreklikyufka-web-1.jpg",false),
                (new[]{"TORTILLA"},"Valretor-Boreklikyufka-web-1.jpg",false),
                (new[]{"LAVAS","LAVAŞ"},"Valretor-Lavas-web-1.jpg",false),
                (new[]{"CINBABA","CİNBABA","CIN BABA","CİN BABA"},"Valretor-Cinbaba-web.jpg",false),
                (new[]{"PASTORIZE MANTI","PASTÖRİZE MANTI"},"sol-pastorize-manti.jpg",false),
                (new[]{"MANTI","MANTI"},"sol-manti1.jpg",false),
                (new[]{"ERISTE","ERİŞTE"},"sol-eriste2.jpg",false),
                (new[]{"TARHANA"},"sol-valretor-tarhana-1.jpg",false),
                (new[]{"PASTA KAK","PASTA K"},"pasta-k.jpg",false),
                (new[]{"PASTA SADE"},"pasta-sade.jpg",false),
                (new[]{"TZK PARMAK","TUZLU PARMAK"},"tzk-parmak.jpg",false),
                (new[]{"TZK KANDIL","TUZLU KANDIL"},"tzk-kandil.jpg",false),
                (new[]{"TZK COREK YILDIZ","ÇÖREK YILDIZ"},"tzk-corekyildiz.jpg",false),
                (new[]{"TZK COREK","TUZLU ÇÖREK","COREK HALKA","ÇÖREK HALKA"},"tzk-corekhalka.jpg",false),
                (new[]{"TZK HASHAS","TUZLU HASHAS","TUZLU HAŞHAŞ"},"tzk-hashas.jpg",false),
                (new[]{"TZK SUSAM AY","TUZLU SUSAM AY"},"tzk-susamay.jpg",false),
                (new[]{"TZK SUSAM KALP","TUZLU SUSAM KALP"},"tzk-susamkalp.jpg",false),
                (new[]{"TZK CAPSUS","TUZLU CAPSUS"},"tzk-capsus.jpg",false),
                (new[]{"TUZLU KURABIYE"},"tzk-parmak.jpg",false),
                (new[]{"TTK BALLI","TATLI BALLI"},"ttk-balli.jpg",false),
                (new[]{"TTK CIKO","TATLI ÇIKO","TATLI CIKO"},"ttk-ciko.jpg",false),
                (new[]{"TTK ELMA","TATLI ELMA"},"ttk-elma.jpg",false),
                (new[]{"TTK FINDIK","TATLI FINDIK","TATLI FINDIK"},"ttk-findik.jpg",false),
                (new[]{"TTK HC","TATLI HC"},"ttk-hc.jpg",false),
                (new[]{"TTK KAYISI","TATLI KAYISI"},"ttk-kayisi.jpg",false),
                (new[]{"TTK UNKUR","TATLI UNKUR"},"ttk-unkur.jpg",false),
                (new[]{"TTK UZUM","TATLI ÜZÜM","TATLI UZUM"},"ttk-uzumlu.jpg",false),
                (new[]{"TTK YERFIS","TATLI YERFIS"},"ttk-yerfis.jpg",false),
                (new[]{"TATLI KURABIYE"},"ttk-balli.jpg",false),
                (new[]{"SAMBABA","SAM BABA"},"sambaba1-1.jpg",false),
                (new[]{"SAMEKO"},"sameko.jpg",false),
                (new[]{"KIZARMIS","KIZARMIŞ"},"kizarmis.jpg",false),
                (new[]{"PIRINC UNU","PİRİNÇ UNU"},"Two_kinds_of_rice_flour.jpg",false),
                (new[]{" UN ","BUGDAY UNU","BUĞDAY UNU","UN TIP","UN 1.","UN 2.","EKMEKLIK UN","GALETA UNU"},"Wheat-flour.jpg",false),
                (new[]{"IRMIK","İRMİK"},"Sa_semolina_far.jpg",false),
                (new[]{"AYCICEK","AYÇİÇEK","SIVI YAG","SIVI YAĞ"},"Sunflower_oil_and_sunflower.jpg",false),
                (new[]{"BISKIN","BİSKİN","MARGARIN","MARGARİN","PASTACI YAG","KREMA YAG"},"Margarine.jpg",false),
                (new[]{"SEKER","ŞEKER","TOZ SEKER","TOZ ŞEKER"},"Sucre_blanc_cassonade_complet_rapadura.jpg",false),
                (new[]{"YUMURTA"},"Eggs_in_basket_2020_G1.jpg",false),
                (new[]{"FINDIK","FINDIK"},"Hazelnuts__Corylus_avellana__-_whole_wit.jpg",false),
                (new[]{"MISIR NISASTA","MISIR NİŞASTA","MIŞIR"},"Cornstarch_mixed_with_water.jpg",false),
                (new[]{"PATATES NISASTA","PATATES NİŞASTA"},"Potato_flour2.jpg",false),
                (new[]{"SUT","SÜT"},"Glass_of_Milk__33657535532_.jpg",false),
                (new[]{"YOGURT","YOĞURT"},"Joghurt.jpg",false),
                (new[]{"PEYNIR","PEYNİR"},"Cheese_platter.jpg",false),
                (new[]{"LIMON TUZU","LİMON TUZU","SITRIK","SİTRİK"},"Citric-acid-3D-balls.png",false),
                (new[]{"TUZ"},"Rock_salt__halitite___Billianwala_Salt_M.jpg",false),
                (new[]{"MAYA"},"20100911_232323_Yeast_Live.jpg",false),
                (new[]{"BAL "},"Runny_hunny.jpg",false),
                (new[]{"UZUM","ÜZÜM","CEKIRDEKSIZ"},"Raisins_01.jpg",false),
                (new[]{"NANE"},"Mentha_spicata-IMG_6186.jpg",false),
                (new[]{"PUL BIBER","PUL BİBER"},"Madame_Jeanette_and_other_chillies.jpg",false),
                (new[]{"KARABIBER","KARABİBER"},"Ground_black_pepper.jpg",false),
                (new[]{"KABARTMA"},"BakingPowder.jpg",false),
                (new[]{"SOGAN","SOĞAN"},"Mixed_onions.jpg",false),
                (new[]{"HASHAS","HAŞHAŞ"},"Poppy_seeds.jpg",false),
                (new[]{"COREK OTU","ÇÖREK OTU"},"Nsativa001Wien.jpg",false),
                (new[]{"CIKOLATA","ÇİKOLATA","DAMLA"},"Semi-sweet_chocolate_chips.jpg",false),
                (new[]{"SUSAM"},"Sa_white_sesame_seeds.jpg",false),
                (new[]{"HINDISTAN","HİNDİSTAN"},"Cocos_nucifera_-_Köhler_s_Medizinal-Pfla.jpg",false),
                (new[]{"SIRKE","SİRKE"},"Eguilles_20110828_14.jpg",false),
                (new[]{"SARIMSAK","SARIMSAK"},"Garlic_bulbs_and_cloves.jpg",false),
                (new[]{"VANILYA","VANİLYA"},"Vanilla_planifolia__6998639597_.jpg",false),
            };

            // cnt counts only products that received an image, not products visited.
            int cnt = 0;
            foreach (var p in products)
            {
                // Normalizing folds Turkish letters to ASCII after upper-casing. For example,
                // "Güllaç 400" becomes "GÜLLAÇ 400" and then "GULLAC 400", which contains the tag
                // "GULLAC 400".
                var nm = p.ProductName.ToUpperInvariant().Replace("İ","I").Replace("Ö","O").Replace("Ü","U").Replace("Ş","S").Replace("Ç","C").Replace("Ğ","G");
                string? url = null;
                foreach (var (tags, file, nf) in images)
                {
                    foreach (var tag in tags)
                    {
                        // The tag is normalized on every comparison, once per product, entry and
                        // tag.
                        var tn = tag.ToUpperInvariant().Replace("İ","I").Replace("Ö","O").Replace("Ü","U").Replace("Ş","S").Replace("Ç","C").Replace("Ğ","G");
                        // Contains is a plain substring test, so short tags match inside longer
                        // words: "TUZ" also matches "LIMON TUZU", so the citric acid entry comes
                        // before the salt entry. Tags with spaces, such as " UN " and "BAL ",
                        // exist to narrow this.
                        if (nm.Contains(tn))
                        {
                            // The stored value is an absolute file-system path built from imgDir,
                            // not a relative name.
                            var f = Path.Combine(imgDir, file);
                            // A tag that matches but whose file is missing still ends the scan of
                            // that entry's other tags. The outer loop then moves on to later
                            // entries, so a more general entry can still supply an image.
                            if (File.Exists(f)) url = f;
                            break;
                        }
                    }
                    // The first entry that yields an existing file wins. Table order is therefore
                    // the matching priority: "GULLAC 400" comes before "GULLAC", so a name like
                    // "GULLAC 400" takes gullac-web-400-kutu-e2.jpg whenever that file exists, and
                    // the same holds for "KEMALPASA 140" before "KEMALPASA".
                    if (url != null) break;
                }
                // A product with no match keeps its empty ImageUrl and is neither marked as
                // modified nor counted.
                if (url != null)
                {
                    p.ImageUrl = url;
                    p.ModifiedDate = DateTime.UtcNow;
                    cnt++;
                }
                // A progress report is sent for every product, matched or not. ProcessedRecords
                // carries the running count of assigned images, and CurrentItem carries the
                // original, unnormalized name.
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Ürün görseli eşleştiriliyor", TotalRecords = result.TotalRecords, ProcessedRecords = cnt, CurrentItem = p.ProductName });
            }
            // All assignments are written in one save after the loop. An exception thrown before
            // or during this call leaves no product changed and is reported through the catch
            // block. Cancellation of ct can surface here as an exception.
            await ctx.SaveChangesAsync(ct);
            // Yedek
            var backedUp = await BackupImageUrlsAsync(ct);
            // SuccessCount and SkippedCount always add up to the number of products loaded.
            // Skipped products include both names with no tag match and matches whose image file
            // is missing.
            result.SuccessCount = cnt;
            result.SkippedCount = products.Count - cnt;
            result.IsSuccess = true;
            // A summary warning is added even on success, giving the assigned and unmatched
            // counts.
            result.Warnings.Add($"{cnt} ürüne görsel atandı, {products.Count - cnt} ürün eşleşmedi.");
            // The backup count is reported only when it is positive, and it does not affect
            // IsSuccess.
            if (backedUp > 0) result.Warnings.Add($"{backedUp} görsel eşleşmesi yedeklendi.");
        }
        catch (Exception ex) { result.IsSuccess = false; result.Errors.Add($"Görsel eşleştirme hatası: {ex.Message}"); }
        // EndTime is set here for both the success path and the catch path. The two early returns
        // set it themselves.
        result.EndTime = DateTime.Now;
        return result;
    }
}
