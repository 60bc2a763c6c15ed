/*
 * Seeds showcase production data for three products: ordered production steps on each product's
 * active bill of materials, the substitutes handled by MuadilleriEkleAsync, and a standard carton
 * package definition. The entry method checks a SystemSettings sentinel, resolves the carton unit
 * once, then handles the products one by one, and each product's changes are saved on their own.
 * Each part has its own existence check, so a rerun after a partial failure adds only what is
 * still missing. The file ends with static helpers for name normalization and for looking up
 * payment term, unit and currency ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Infrastructure.Data
{
    public partial class DbSeeder
    {
        // ─────────────────────────────────────────────────────────────
        // Üç ürünün (0096/1076/4933) reçete adımları, muadilleri ve koli
        // tanımı — ürünler kod ile çözülür.  Ürün veya aktif reçete yoksa,
        // ya da parametre zaten varsa ilgili kısım atlanır.  SystemSetting
        // sentinel'i yalnızca başarıyla uygulanınca yazılır; sonraki
        // açılışlarda seed atlanır.
        // ─────────────────────────────────────────────────────────────
        public async Task SeedProductionShowcaseAsync()
        {
            try
            {
                // The sentinel is read without tracking, and only the exact value "1" counts as
                // done. A missing row or any other value lets the seed run again.
                var doneValue = await _context.SystemSettings.AsNoTracking()
                    .Where(s => s.SettingKey == ShowcaseSentinelKey)
                    .Select(s => s.SettingValue)
                    .FirstOrDefaultAsync();
                if (doneValue == "1") return;

                // Resolved once and shared by all three products. If no undeleted unit has the
                // code "KOL", this is null and every carton definition is skipped, but the steps
                // and substitutes are still seeded.
                var kolBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "KOL" && !u.IsDeleted);

                // Each call saves its own product, so changes for 0096 are already committed if
                // 1076 later fails. The second argument is a fresh list from a factory, and the
                // third is the carton quantity used when the product has no positive PackQuantity.
                await UrunShowcaseAsync("0096", Kemalpasa140Adimlari(), 24m, kolBirim);
                await UrunShowcaseAsync("1076", BaklavalikYufkaAdimlari(), 10m, kolBirim);
                await UrunShowcaseAsync("4933", PeynirTatlisiAdimlari(), 24m, kolBirim);

                // This line runs only if none of the three calls threw. A rethrown product error
                // jumps to the catch, so no sentinel is written and the seed runs again on the
                // next startup.
                _context.SystemSettings.Add(new SystemSetting
                {
                    SettingKey = ShowcaseSentinelKey,
                    SettingValue = "1",
                    SettingGroup = "System",
                    DataType = "Bool",
                    Description = "Üretim showcase seed (0096/1076/4933: adımlar+muadiller+koli) uygulandı.",
                    IsReadOnly = true,
                    CreatedDate = DateTime.UtcNow,
                    IsActive = true
                });
                await _context.SaveChangesAsync();
                Console.WriteLine("[SHOWCASE] Üretim showcase seed tamamlandı (0096/1076/4933).");
            }
            catch (Exception ex)
            {
                // Errors are swallowed here so startup continues. Since the sentinel was not
                // added, the next startup retries, and already-saved parts are skipped by their
                // own checks.
                Console.WriteLine($"[SHOWCASE] Seed hatası (açılış engellenmedi, sentinel yazılmadı): {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves the product, adds steps and substitutes when it has an active bill of
        /// materials, adds the carton definition, then saves everything in one SaveChangesAsync. No
        /// product means nothing is done for that code.
        /// </summary>
        private async Task UrunShowcaseAsync(
            string productCode, List<BOMProductionParameter> adimlar, decimal fallbackKoliIci, Unit kolBirim)
        {
            try
            {
                // Matches on either ProductCode or LegacyCode and takes the first undeleted match.
                var urun = await _context.Products.FirstOrDefaultAsync(
                    p => (p.ProductCode == productCode || p.LegacyCode == productCode) && !p.IsDeleted);
                if (urun == null)
                {
                    Console.WriteLine($"[SHOWCASE] {productCode}: ürün yok, atlandı");
                    return;
                }

                // Details and their component products are loaded with the BOM, so both calls
                // below get it already populated. Sorting descending on the bool puts "Standard"
                // BOMs first (true sorts after false), then the lowest Id wins. Example: with an
                // active "Alternative" BOM of Id 3 and a "Standard" BOM of Id 7, Id 7 is chosen.
                var bom = await _context.BillOfMaterials
                    .Include(b => b.Details).ThenInclude(d => d.ComponentProduct)
                    .Where(b => b.ProductId == urun.Id && b.IsActive && !b.IsDeleted)
                    .OrderByDescending(b => b.BOMType == "Standard")
                    .ThenBy(b => b.Id)
                    .FirstOrDefaultAsync();

                if (bom != null)
                {
                    await AdimlariEkleAsync(bom, adimlar);
                    await MuadilleriEkleAsync(bom);
                }
                else
                {
                    Console.WriteLine($"[SHOWCASE] {productCode}: aktif reçete yok (adım/muadil atlandı)");
                }

                // Runs whether or not a BOM was found, because the carton definition belongs to
                // the product, not the recipe.
                await KoliTanimiEkleAsync(urun, fallbackKoliIci, kolBirim);
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SHOWCASE] {productCode} hata: {ex.Message}");
                // Rethrown after logging so the caller stops before writing the sentinel.
                throw;
            }
        }

        /// <summary>
        /// All or nothing: if the BOM already has any undeleted production parameter, the whole
        /// list is skipped and existing steps are never merged or replaced.
        /// </summary>
        private async Task AdimlariEkleAsync(BillOfMaterials bom, List<BOMProductionParameter> adimlar)
        {
            var mevcut = await _context.BOMProductionParameters
                .AnyAsync(p => p.BOMId == bom.Id && !p.IsDeleted);
            if (mevcut)
            {
                Console.WriteLine($"[SHOWCASE] {bom.BOMCode}: parametre mevcut, adımlar atlandı");
                return;
            }
            // The list entities are updated in place and linked to the BOM here. The Adim helper
            // leaves BOMId, IsActive and CreatedDate unset.
            foreach (var a in adimlar)
            {
                a.BOMId = bom.Id;
                a.IsActive = true;
                a.CreatedDate = DateTime.UtcNow;
            }
            // Only added to the context. The SaveChangesAsync in UrunShowcaseAsync persists them
            // together with the substitutes and the carton.
            _context.BOMProductionParameters.AddRange(adimlar);
            Console.WriteLine($"[SHOWCASE] {bom.BOMCode}: {adimlar.Count} adım eklendi");
        }

        /// <summary>
        /// Adds at most one "KOL-STD" carton definition per product, and only after the full set
        /// passes PackageDefinitionRules.
        /// </summary>
        private async Task KoliTanimiEkleAsync(Product urun, decimal fallbackKoliIci, Unit? kolBirim)
        {
            if (kolBirim == null) return;
            // Aynı kod veya koli birimiyle tanım varsa kopyası eklenmez (idempotent).
            var kodluVar = await _context.ProductPackageDefinitions
                .AnyAsync(d => d.ProductId == urun.Id && !d.IsDeleted
                               && (d.PackageCode == "KOL-STD" || d.PackageTypeUnitId == kolBirim.Id));
            if (kodluVar) return;

            // The pattern is false for a null, zero or negative PackQuantity, and then the
            // fallback is used. Example: a null PackQuantity with a fallback of 24 gives a
            // ContentQuantity of 24 and the name "Standart Koli (×24)". The 0.### format shows at
            // most three decimals and drops trailing zeros.
            var icerik = urun.PackQuantity is > 0 ? urun.PackQuantity.Value : fallbackKoliIci;
            var def = new ProductPackageDefinition
            {
                ProductId = urun.Id,
                PackageTypeUnitId = kolBirim.Id,
                PackageCode = "KOL-STD",
                PackageName = $"Standart Koli (×{icerik:0.###})",
                ContentQuantity = icerik,
                TotalBaseQuantity = icerik,
                MaterialQuantity = 1m,
                IsDefault = true,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };

            // The candidate is validated together with every undeleted definition of the product,
            // so rules that span the set (such as defaults) see the real result. Adding it to this
            // list does not add it to the context.
            var mevcut = await _context.ProductPackageDefinitions
                .Where(d => d.ProductId == urun.Id && !d.IsDeleted)
                .ToListAsync();
            mevcut.Add(def);
            // When there are violations, only the first one is logged and nothing is added.
            var ihlaller = PackageDefinitionRules.Validate(mevcut);
            if (ihlaller.Count > 0)
            {
                Console.WriteLine($"[SHOWCASE] {urun.ProductCode}: koli tanımı kural hatası, atlandı ({ihlaller[0]})");
                return;
            }

            // Added without saving; the caller's SaveChangesAsync persists it.
            _context.ProductPackageDefinitions.Add(def);
            Console.WriteLine($"[SHOWCASE] {urun.ProductCode}: KOL-STD koli tanımı eklendi (×{icerik:0.###})");
        }

        /// <summary>
        /// Builds an unsaved step with no BOMId. Durations and temperatures are min/target/max
        /// triples in which any part can be null. The critical-control-point text, corrective
        /// action and instructions are optional.
        /// </summary>
        private static BOMProductionParameter Adim(
            int sira, string ad, ProductionStepType tip,
            int? min, int? hedef, int? max,
            decimal? tMin = null, decimal? tHedef = null, decimal? tMax = null,
            bool ccp = false, string? ccpAciklama = null, string? duzeltici = null, string? talimat = null)
        {
            return new BOMProductionParameter
            {
                StepOrder = sira,
                StepName = ad,
                StepType = tip,
                MinDuration = min,
                TargetDuration = hedef,
                MaxDuration = max,
                MinTemperature = tMin,
                TargetTemperature = tHedef,
                MaxTemperature = tMax,
                IsCriticalControlPoint = ccp,
                CCPDescription = ccpAciklama,
                CorrectiveAction = duzeltici,
                Instructions = talimat
            };
        }

        // 0096 Kemalpasa [140 g] — 8 adım.
        private static List<BOMProductionParameter> Kemalpasa140Adimlari()
        {
            // Suffixes D, H and U hold the min, target and max of each range. The int constants
            // widen implicitly to the decimal? temperature parameters of Adim.
            const int yogD = 20, yogH = 22, yogU = 25;
            const int dinlH = 24, dinlU = 26;
            const int pisD = 170, pisH = 175, pisU = 185;
            const int kurD = 40, kurH = 45, kurU = 50;

            // In the resting step, the minimum temperature reuses yogH (22), the kneading target,
            // so both steps share that value.
            return new List<BOMProductionParameter>
            {
                Adim(1, "Tartım", ProductionStepType.Weighing, 10, 15, 20,
                    talimat: "Lor peyniri, un, irmik, yumurta, kabartma tozu hassas tartımı"),
                Adim(2, "Yoğurma", ProductionStepType.Kneading, 10, 15, 20,
                    yogD, yogH, yogU,
                    talimat: "Yavaş devirde homojen karışım; hamur sıcaklığı ~22°C"),
                Adim(3, "Dinlenme", ProductionStepType.Resting, 10, 15, 20,
                    yogH, dinlH, dinlU,
                    talimat: "İrmiğin nem çekmesi için üstü örtülü dinlenme"),
                Adim(4, "Şekillendirme", ProductionStepType.Shaping, 30, 40, 50,
                    talimat: "9-10 g topak, tepsiye aralıklı dizim"),
                Adim(5, "Pişirme", ProductionStepType.Cooking, 15, 18, 22,
                    pisD, pisH, pisU, ccp: true,
                    ccpAciklama: "Merkez sıcaklık ≥90°C",
                    duzeltici: "Süreyi uzat; fırın kalibrasyonu kontrol",
                    talimat: "Konveksiyonlu fırın; üst 180 / alt 170"),
                Adim(6, "Kurutma", ProductionStepType.DryingStrip, 120, 150, 180,
                    kurD, kurH, kurU, ccp: true,
                    ccpAciklama: "Son nem ≤%12 (raf ömrü)",
                    duzeltici: "Kurutma süresini uzat",
                    talimat: "Zorlamalı hava; nem ~%25"),
                Adim(7, "Kalite Kontrol", ProductionStepType.QualityControl, 5, 10, 15,
                    ccp: true,
                    ccpAciklama: "Gramaj/renk/nem/kırılganlık",
                    duzeltici: "Uygunsuz parti ayrılır"),
                Adim(8, "Paketleme", ProductionStepType.Packaging, 10, 15, 20,
                    talimat: "140 g PK film + etiket; koli içi dizim"),
            };
        }

        // 1076 Fıstıksız Baklavalık Yufka — 9 adım.
        private static List<BOMProductionParameter> BaklavalikYufkaAdimlari()
        {
            // The kneading range has a max of 26, the same limit stated in the control text of
            // that step.
            const int hamurD = 20, hamurH = 24, hamurU = 26;
            const int dinlD = 22, dinlH = 24, dinlU = 26;
            // The cooling range of 0 to 4 is the last step, 9, placed after packaging. StepOrder
            // is the only ordering stored.
            const int soD = 0, soH = 2, soU = 4;

            return new List<BOMProductionParameter>
            {
                Adim(1, "Tartım", ProductionStepType.Weighing, 5, 10, 15,
                    talimat: "Un, su, tuz + serpme nişasta tartımı"),
                Adim(2, "Yoğurma", ProductionStepType.Kneading, 8, 10, 15,
                    hamurD, hamurH, hamurU, ccp: true,
                    ccpAciklama: "Hamur sıcaklığı ≤26°C",
                    duzeltici: "Buzlu su ile devam",
                    talimat: "Spiral yoğurucu, orta devir"),
                Adim(3, "Dinlenme", ProductionStepType.Resting, 25, 30, 40,
                    dinlD, dinlH, dinlU,
                    talimat: "Nemli bez altında dinlenme (%60-70 nem) — açılabilirlik için kritik"),
                Adim(4, "Bölme", ProductionStepType.Division, 10, 15, 20,
                    talimat: "~250 g beze kesimi"),
                Adim(5, "Açma", ProductionStepType.Shaping, 30, 40, 50,
                    talimat: "Nişasta serperek 0,4-0,6 mm inceliğe açma"),
                Adim(6, "Kesim", ProductionStepType.Cutting, 10, 15, 20,
                    talimat: "40×60 cm tabaka kesim ve istif"),
                Adim(7, "Kalite Kontrol", ProductionStepType.QualityControl, 5, 8, 10,
                    ccp: true,
                    ccpAciklama: "Kalınlık/gramaj/yırtık",
                    duzeltici: "Uygunsuz tabaka ayrılır"),
                Adim(8, "Paketleme", ProductionStepType.Packaging, 10, 15, 20,
                    talimat: "800 g poşet + etiket"),
                Adim(9, "Soğutma", ProductionStepType.DryingStrip, 30, 45, 60,
                    soD, soH, soU, ccp: true,
                    ccpAciklama: "Soğuk zincir ≤4°C",
                    duzeltici: "Şok soğutma; sıcaklık kaydı",
                    talimat: "Zorlamalı soğutma; merkez 4°C"),
            };
        }

        // 4933 Peynirtatlisi 10 Gr — 9 adım.
        private static List<BOMProductionParameter> PeynirTatlisiAdimlari()
        {
            // Two steps use ProductionStepType.DryingStrip: cooling (18–28) and drying (40–50).
            // They are told apart only by StepOrder and StepName.
            const int yogD = 20, yogH = 22, yogU = 25;
            const int dinlH = 24, dinlU = 26;
            const int pisD = 170, pisH = 175, pisU = 185;
            const int soD = 18, soH = 22, soU = 28;
            const int kurD = 40, kurH = 45, kurU = 50;

            return new List<BOMProductionParameter>
            {
                Adim(1, "Tartım", ProductionStepType.Weighing, 10, 15, 20,
                    talimat: "Taze peynir/lor, un, irmik, şeker, yumurta, kabartma tozu"),
                Adim(2, "Karıştırma", ProductionStepType.Kneading, 8, 12, 15,
                    yogD, yogH, yogU,
                    talimat: "Yavaş devir; peynir dokusunu koruyarak"),
                Adim(3, "Dinlenme", ProductionStepType.Resting, 10, 15, 20,
                    yogH, dinlH, dinlU),
                Adim(4, "Şekillendirme", ProductionStepType.Shaping, 30, 40, 50,
                    talimat: "10-12 g topak"),
                Adim(5, "Pişirme", ProductionStepType.Cooking, 15, 18, 22,
                    pisD, pisH, pisU, ccp: true,
                    ccpAciklama: "Merkez sıcaklık ≥90°C",
                    duzeltici: "Süreyi uzat",
                    talimat: "Konveksiyonlu; üst 178 / alt 170"),
                Adim(6, "Soğutma", ProductionStepType.DryingStrip, 30, 45, 60,
                    soD, soH, soU,
                    talimat: "Doğal soğutma; merkez ~25°C"),
                Adim(7, "Kurutma", ProductionStepType.DryingStrip, 120, 150, 180,
                    kurD, kurH, kurU, ccp: true,
                    ccpAciklama: "Son nem ≤%12",
                    duzeltici: "Kurutma süresini uzat"),
                Adim(8, "Kalite Kontrol", ProductionStepType.QualityControl, 5, 10, 15,
                    ccp: true,
                    ccpAciklama: "Gramaj/renk/nem",
                    duzeltici: "Uygunsuz parti ayrılır"),
                Adim(9, "Paketleme", ProductionStepType.Packaging, 10, 15, 20,
                    talimat: "140 g PK"),
            };
        }

        /// <summary>Ad normalizasyonu: Türkçe karakterleri sadeleştirir, marka öneklerini atar.</summary>
        internal static string NormalizeName(string ad)
        {
            // ToUpper uses the current culture, and the replacements then fold Turkish letters to
            // ASCII. Example: "çiğ börek" under a Turkish culture becomes "ÇİĞ BÖREK" and then
            // "CIG BOREK". The prefix replacements include their trailing space and match anywhere
            // in the string, not only at the start.
            var t = ad.ToUpper()
                .Replace("İ", "I").Replace("Ü", "U").Replace("Ö", "O")
                .Replace("Ç", "C").Replace("Ş", "S").Replace("Ğ", "G")
                .Replace("ı", "I").Replace("ü", "U").Replace("ö", "O")
                .Replace("ç", "C").Replace("ş", "S").Replace("ğ", "G")
                .Replace("VALRETOR ", "").Replace("BEYKOK ", "").Replace("BEYKÖK ", "")
                .Replace("KOKSAL ", "").Replace("KÖKSAL ", "").Replace("LUTEM ", "")
                .Replace("LÜTEM ", "").Replace("PIYALE ", "").Replace("PIYALE ", "");
            // Trim removes spaces left at either end, for example by the source text itself.
            return t.Trim();
        }

        /// <summary>
        /// Returns the id of the payment term that best matches a number of due days.
        /// </summary>
        private static int OdemeKosuluIdBul(int days, IEnumerable<PaymentTerm> paymentTerms)
        {
            // Zero, negative or one-day terms map to the "PESIN" term. If there is none, the
            // hard-coded id 1 is returned without checking that it exists.
            if (days <= 1) return paymentTerms.FirstOrDefault(p => p.TermCode == "PESIN")?.Id ?? 1;
            // Picks the positive-DueDays term nearest to days. Ties keep input order because
            // OrderBy is stable: for 45 days with terms of 30 and 60, the one listed first wins.
            // First() throws InvalidOperationException when no term has positive DueDays.
            return paymentTerms.Where(p => p.DueDays > 0).OrderBy(p => Math.Abs(p.DueDays - days)).First().Id;
        }

        private static int BirimIdBul(string unit, int pktUnitId, int adUnitId, int kgUnitId, int mtUnitId)
        {
            // The input is upper-cased and trimmed before matching, so " kg " resolves to the kg
            // id. Any code that is not listed, such as "PAKET", falls back to the piece (adet)
            // unit id.
            return unit.ToUpper().Trim() switch { "PK" => pktUnitId, "AD" or "ADET" => adUnitId,
                "KG" => kgUnitId, "MT" => mtUnitId, _ => adUnitId };
        }

        private static int DovizIdBul(string doviz, int usdId, int eurId, int tryId)
        {
            // Any text other than USD or EUR, including an empty string or "TL", resolves to
            // tryId.
            return doviz.ToUpper().Trim() switch { "USD" => usdId, "EUR" => eurId, _ => tryId };
        }
    }
}
