/*
 * Creates and attaches a primary barcode for each product package definition, then copies the
 * results into the older barcode fields on the product and its definitions. When a definition uses
 * its own barcode, a new EAN-13 comes from the allocation service. Otherwise the product's
 * 13-digit GTIN is first registered in the allocation ledger and an ITF-14 is derived from it.
 * Manual entry checks digits, length, check digit and uniqueness before binding. Both
 * barcode-writing paths save first and then call MirrorToLegacyAsync, while PeekAsync previews
 * without allocating and SuggestResultProductsAsync links definitions to cards by product-code
 * pattern.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Ambalaj tanımlarının barkodlarını üretir, bağlar ve eski ürün alanlarına yansıtır.
/// Ayrı barkodlu ambalajlar için EAN-13 tahsis eder; diğerleri için ürünün GTIN'inden ITF-14 türetir.
/// </summary>
public class PackageBarcodeService : IPackageBarcodeService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities carry over between calls; EbeveynTahsisBulAsync is the exception and works on, and
    /// saves through, the caller's context.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Used to allocate EAN-13s, derive ITF-14s, preview the next number, and check or look up
    /// codes already in use.
    /// </summary>
    private readonly IBarcodeAllocationService _allocator;

    /// <summary>
    /// A suggestion whose name similarity falls below this is still reported but carries a blocker
    /// and is never applied; for example 0.50 is blocked and 0.60 passes.
    /// </summary>
    private const double AdBenzerligiEsigi = 0.55;
    /// <summary>
    /// Written into an empty Description of a definition linked by a suggestion; a non-empty
    /// Description gets the same text appended after " · ".
    /// </summary>
    public const string SonucOneriDamgasi = "K/O kod deseni önerisi — DOĞRULANMADI";

    public PackageBarcodeService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IBarcodeAllocationService allocator)
    {
        _contextFactory = contextFactory;
        _allocator = allocator;
    }

    /// <summary>
    /// Ürünün 13 haneli GTIN'inin tahsis defterindeki kaydını bulur; kayıt yoksa GTIN'i
    /// harici kayıt olarak deftere ekler (idempotent). GTIN yoksa ya da geçersizse null döner.
    /// </summary>
    private async Task<int?> EbeveynTahsisBulAsync(CyriviaDbContext ctx, Product urun, CancellationToken ct)
    {
        // Only a normalized code of exactly 13 digits with a valid check digit goes on; any other
        // GTIN reaches the final return null, which EnsureBarcodeAsync turns into an error.
        var gtin = Gs1.Normalize(urun.GTIN);
        if (gtin.Length == 13 && Gs1.Validate(gtin))
        {
            // Looking up by barcode first makes repeat calls return the existing ledger row's Id
            // instead of inserting a duplicate.
            var mevcutId = await ctx.BarcodeAllocations
                .Where(a => a.Barcode == gtin)
                .Select(a => (int?)a.Id)
                .FirstOrDefaultAsync(ct);
            if (mevcutId.HasValue) return mevcutId;

            // Soft-deleted prefixes are skipped; the list is brought into memory because
            // TryParseSlot runs client side.
            var prefixes = await ctx.BarcodePrefixes.AsNoTracking()
                .Where(p => !p.IsDeleted)
                .Select(p => new { p.CountryCode, p.PrefixCode })
                .ToListAsync(ct);

            // Fallbacks used when no configured prefix matches: for 1234567890128 this gives
            // country "123", prefix "4567" and sequence -1.
            var ulke = gtin.Substring(0, 3);
            var prefix = gtin.Substring(3, 4);
            var index = -1;
            // The first configured prefix whose slot parses wins, so list order decides between
            // overlapping prefixes, and the parsed index becomes Sequence.
            foreach (var p in prefixes)
            {
                if (Gs1.TryParseSlot(gtin, p.CountryCode, p.PrefixCode, out var i, out _))
                {
                    ulke = p.CountryCode;
                    prefix = p.PrefixCode;
                    index = i;
                    break;
                }
            }

            // Kind is "Legacy" when the GTIN fell inside a configured prefix (index ≥ 0) and
            // "Foreign" otherwise; Status "External" marks a code registered from the product
            // rather than allocated here.
            var kayit = new BarcodeAllocation
            {
                Barcode = gtin,
                CountryCode = ulke,
                PrefixCode = prefix,
                Sequence = index,
                Kind = index >= 0 ? "Legacy" : "Foreign",
                Status = "External",
                BarcodeType = BarcodeType.EAN13,
                ProductId = urun.Id,
                Source = "PackageBarcode",
                Notes = "Türetim için deftere alındı (yeniden hizalama öncesi)",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            ctx.BarcodeAllocations.Add(kayit);
            // Saved at once so kayit.Id is filled in, because DeriveItf14Async takes this ledger
            // Id as the parent.
            await ctx.SaveChangesAsync(ct);
            return kayit.Id;
        }

        return null;
    }

    /// <summary>
    /// Gives a package definition one primary barcode and returns the existing one unless overwrite
    /// is set; an overwrite retires the old row only after the new code succeeds.
    /// </summary>
    public async Task<PackageBarcodeSonuc> EnsureBarcodeAsync(int packageDefinitionId, bool overwrite = false, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // PackageTypeUnit is loaded because its UnitCode sets the packaging level below.
        var tanim = await ctx.ProductPackageDefinitions
            .Include(d => d.PackageTypeUnit)
            .FirstOrDefaultAsync(d => d.Id == packageDefinitionId && !d.IsDeleted, ct);
        if (tanim == null)
            return PackageBarcodeSonuc.Hata($"Ambalaj tanımı bulunamadı (ID: {packageDefinitionId}).");

        // Zaten bir birincil barkodu varsa ve üzerine yazma yoksa — mevcut barkodu döndür, sayacı oynatma.
        var mevcut = await ctx.ProductBarcodes
            .FirstOrDefaultAsync(b => b.PackageDefinitionId == packageDefinitionId && b.IsPrimaryForPackage && !b.IsDeleted, ct);
        // Without overwrite, the existing primary comes back with ZatenVardi true and nothing is
        // allocated; EnsureAllForProductAsync counts this as skipped.
        if (mevcut != null && !overwrite)
        {
            var kod0 = mevcut.Barcode;
            // The indicator is read from the stored code itself; a null from IndicatorOf becomes a
            // null indicator in the result.
            var tur0 = Gs1.IndicatorOf(mevcut.Barcode);
            return PackageBarcodeSonuc.Ok(kod0, true, tur0 is null ? null : (short?)tur0,
                "Bu ambalajın barkodu zaten var — yeni numara tüketilmedi.");
        }

        var urun = await ctx.Products.FirstOrDefaultAsync(p => p.Id == tanim.ProductId, ct);
        if (urun == null)
            return PackageBarcodeSonuc.Hata("Ürün bulunamadı.");

        // A missing unit or any unknown code falls back to Case; see SeviyeCoz.
        var seviye = SeviyeCoz(tanim.PackageTypeUnit?.UnitCode);

        BarcodeAllocationResult tahsis;
        short? indicator = null;
        // Only the ITF-14 branch sets indicator, and the final message uses it to tell the two
        // branches apart: the EAN-13 branch consumes a brand sequence number, the derived branch
        // does not.
        if (tanim.UseOwnBarcode)
        {
            // Ayrı barkod: markanın barkod yapılandırmasından yeni bir EAN-13 tahsis edilir.
            tahsis = await _allocator.AllocateAsync(new BarcodeAllocationRequest(
                null,
                urun.BrandId,
                BarcodePurpose.Product,
                BarcodeTahsisNiyeti.Ata,
                urun.Id,
                tanim.Id,
                seviye,
                null,
                null,
                "PackageBarcode",
                null), ct);
        }
        else
        {
            // Koli/palet barkodu ürünün GTIN'inden ITF-14 olarak türetilir.
            var ebeveynId = await EbeveynTahsisBulAsync(ctx, urun, ct);
            // Null means the product has no valid 13-digit GTIN to derive from.
            if (ebeveynId == null)
                return PackageBarcodeSonuc.Hata(
                    "Ürünün ana barkodu (GTIN) yok — koli barkodu ondan türetilir. " +
                    "Önce ürün kartından GTIN üretin, ya da bu ambalaja 'ayrı barkod' seçeneğini işaretleyin.");
            // The parent passed is the ledger row Id, not the product Id.
            tahsis = await _allocator.DeriveItf14Async(ebeveynId.Value, null, seviye, ct);
            indicator = tahsis.IndicatorDigit;
        }

        // On failure this returns before any barcode row changes, but a ledger row already saved
        // by EbeveynTahsisBulAsync stays in place.
        if (!tahsis.Basarili)
            return PackageBarcodeSonuc.Hata(tahsis.HataMesaji ?? "Barkod üretilemedi.");

        // Üzerine yazma istendiyse eski birincil barkodu pasife çek (silmiyoruz — geçmiş etiketleri bozmasın).
        if (mevcut != null)
        {
            // The old row is deactivated, not deleted; because MirrorToLegacyAsync reads only
            // active rows, it no longer feeds the mirrored fields.
            mevcut.IsPrimaryForPackage = false;
            mevcut.IsActive = false;
            mevcut.ModifiedDate = DateTime.UtcNow;
        }

        // Quantity rounds away from zero, so a TotalBaseQuantity of 12.5 gives 13 while
        // BaseQuantity keeps 12.5; IsPrimary stays false and PackageDefinitionId is set, so step 1
        // of MirrorToLegacyAsync never picks this row for Product.GTIN.
        var barkod = new ProductBarcode
        {
            ProductId = urun.Id,
            Barcode = tahsis.Barkod,
            BarcodeType = tahsis.BarkodTuru,
            PackagingLevel = seviye,

            Quantity = (int)Math.Round(tanim.TotalBaseQuantity, MidpointRounding.AwayFromZero),
            BaseQuantity = tanim.TotalBaseQuantity,
            PackageDefinitionId = tanim.Id,
            UnitId = tanim.PackageTypeUnitId,
            OwnerKind = BarcodeOwnerKind.AmbalajSenkronu,
            IsPrimaryForPackage = true,

            // ITF-14'te GTIN doldurulmaz.
            IsPrimary = false,
            GTIN = tahsis.BarkodTuru == BarcodeType.EAN13 ? tahsis.Barkod : null,

            Description = $"{tanim.PackageName} (×{tanim.TotalBaseQuantity:0.###})",
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
        ctx.ProductBarcodes.Add(barkod);

        // Retiring the old row and inserting the new one are saved together, and this must happen
        // before mirroring because MirrorToLegacyAsync reads through a separate context.
        await ctx.SaveChangesAsync(ct);

        await MirrorToLegacyAsync(urun.Id, ct);

        return PackageBarcodeSonuc.Ok(tahsis.Barkod, false, indicator,
            indicator.HasValue
                ? $"ITF-14 türetildi (indicator {indicator}) — sıra numarası tüketilmedi."
                : "Ayrı EAN-13 tahsis edildi.");
    }

    /// <summary>
    /// Kaydetmeden önce ekranda gösterilecek kod — hiçbir numara tahsis etmez.
    /// </summary>
    public async Task<PackageBarcodeOnizleme> PeekAsync(int productId, string packageTypeUnitCode, bool ayriBarkod, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // Reads untracked and projects only three fields; nothing in this method writes to the
        // database.
        var urun = await ctx.Products.AsNoTracking()
            .Where(p => p.Id == productId)
            .Select(p => new { p.Id, p.BrandId, p.GTIN })
            .FirstOrDefaultAsync(ct);
        if (urun == null)
            return new(false, null, null, false, null, "Ürün bulunamadı.");

        var seviye = SeviyeCoz(packageTypeUnitCode);

        // For an own barcode, the preview comes from the brand's active configuration rather than
        // from the product's GTIN.
        if (ayriBarkod)
        {
            // Ordering on the bool descending puts the IsDefault configuration first; other active
            // ones are a fallback.
            var markaId = await ctx.BrandBarcodeConfigs.AsNoTracking()
                .Where(c => c.BrandId == urun.BrandId && c.IsActive && !c.IsDeleted)
                .OrderByDescending(c => c.IsDefault).Select(c => (int?)c.Id).FirstOrDefaultAsync(ct);
            if (markaId == null)
                return new(false, null, null, false, null, "Markanın barkod konfigürasyonu yok — Barkod Üretimi ekranından tanımlayın.");

            var onizleme = await _allocator.PeekAsync(markaId.Value, ct);
            return new PackageBarcodeOnizleme(
                onizleme.Basarili, onizleme.Barkod,
                null, false,
                $"Ayrı EAN-13 tahsisi (sıra {onizleme.Sira} tüketilecek)",
                onizleme.HataMesaji);
        }

        // Only the length is checked here, while EbeveynTahsisBulAsync also validates the check
        // digit before deriving.
        var urunefGtin = Gs1.Normalize(urun.GTIN);
        if (urunefGtin.Length != 13)
            return new(false, null, null, true, null, "Ürünün 13 haneli ana barkodu (GTIN) yok — koli barkodu ondan türetilir.");

        // Indicators already taken by codes derived from this GTIN.
        var kullanilan = await _allocator.KullanilanIndicatorlarAsync(urunefGtin, ct);

        // Seviyeye göre tercih edilen indicator; doluysa 1-8 arasındaki ilk boş indicator alınır.
        var tercih = seviye switch
        {
            PackagingLevel.InnerPack => 1,
            PackagingLevel.Case => 2,
            PackagingLevel.Pallet => 3,
            _ => 2
        };
        // The preferred indicator is tried first, then 1 to 8 in ascending order. For Case
        // (prefers 2) with 1 and 2 used, the result is 3; for Pallet with 3 used, it is 1.
        // FirstOrDefault yields 0 when all eight are taken, and 0 serves as the "none free"
        // marker.
        var sira = Enumerable.Range(1, 8).OrderBy(i => i == tercih ? 0 : 1).ThenBy(i => i)
            .FirstOrDefault(i => !kullanilan.Contains((short)i));
        if (sira == 0)
            return new(false, null, null, true, null, "Bu ürün için 1-8 arası boş indicator kalmadı (8 ambalaj seviyesi dolu).");

        // Builds the ITF-14 from the GTIN and the chosen indicator; the true flag matches the
        // other derived-path returns above.
        return new(true, Gs1.Itf14From(urunefGtin, sira), (short)sira, true,
            $"ITF-14 · indicator {sira} · sıra numarası TÜKETİLMEZ", null);
    }

    /// <summary>
    /// Binds a user-typed code as the definition's primary barcode after format, check-digit and
    /// uniqueness checks.
    /// </summary>
    public async Task<PackageBarcodeSonuc> AttachManualAsync(int packageDefinitionId, string barkod, CancellationToken ct = default)
    {
        // Runs on the raw input before Normalize, so any non-digit character is rejected.
        if (Gs1.RakamDisiIceriyorMu(barkod))
            return PackageBarcodeSonuc.Hata("Barkod yalnız rakam içerebilir.");

        var kod = Gs1.Normalize(barkod);

        // Accepted lengths are 8, 13, 14 and 18; anything else fails before the check digit is
        // computed.
        if (kod.Length is not (8 or 13 or 14 or 18))
            return PackageBarcodeSonuc.Hata($"Geçersiz uzunluk ({kod.Length}) — barkod 8 / 13 / 14 / 18 hane olmalı.");
        if (!Gs1.Validate(kod))
        {
            // Shows the corrected code: every digit but the last, plus the mod-10 digit computed
            // over them, so 1234567890125 is reported as 1234567890128.
            var doğru = kod[..^1] + (char)('0' + Gs1.CheckDigitMod10(kod.AsSpan(0, kod.Length - 1)));
            return PackageBarcodeSonuc.Hata($"Kontrol hanesi tutmuyor. Girilen: {kod} · Doğrusu: {doğru}");
        }
        // Uniqueness is checked before a context is opened; LookupAsync may return null, hence the
        // null-conditional owner fields in the message.
        if (await _allocator.IsTakenAsync(kod, ct))
        {
            var kim = await _allocator.LookupAsync(kod, ct);
            return PackageBarcodeSonuc.Hata($"'{kod}' zaten kullanımda: {kim?.UrunKodu} — {kim?.UrunAdi}");
        }

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        var tanim = await ctx.ProductPackageDefinitions.Include(d => d.PackageTypeUnit)
            .FirstOrDefaultAsync(d => d.Id == packageDefinitionId && !d.IsDeleted, ct);
        if (tanim == null)
            return PackageBarcodeSonuc.Hata("Ambalaj tanımı bulunamadı.");

        var eski = await ctx.ProductBarcodes
            .FirstOrDefaultAsync(b => b.PackageDefinitionId == packageDefinitionId && b.IsPrimaryForPackage && !b.IsDeleted, ct);
        // Here the old primary is only demoted and stays active; mirroring still picks the new row
        // because it filters on IsPrimaryForPackage.
        if (eski != null)
        {
            eski.IsPrimaryForPackage = false;
            eski.ModifiedDate = DateTime.UtcNow;
        }

        // The type comes from length: 14 digits give ITF14, and 8, 13 and 18 are all recorded as
        // EAN13; GTIN and IsPrimary are left unset.
        ctx.ProductBarcodes.Add(new ProductBarcode
        {
            ProductId = tanim.ProductId,
            Barcode = kod,
            BarcodeType = kod.Length == 14 ? BarcodeType.ITF14 : BarcodeType.EAN13,
            PackagingLevel = SeviyeCoz(tanim.PackageTypeUnit?.UnitCode),
            Quantity = (int)Math.Round(tanim.TotalBaseQuantity, MidpointRounding.AwayFromZero),
            BaseQuantity = tanim.TotalBaseQuantity,
            PackageDefinitionId = tanim.Id,
            UnitId = tanim.PackageTypeUnitId,
            OwnerKind = BarcodeOwnerKind.Manuel,
            IsPrimaryForPackage = true,
            Description = tanim.PackageName + " (elle girildi)",
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        });

        // Saved before mirroring for the same reason as in EnsureBarcodeAsync.
        await ctx.SaveChangesAsync(ct);
        await MirrorToLegacyAsync(tanim.ProductId, ct);
        var indicatorKod = Gs1.IndicatorOf(kod);
        return PackageBarcodeSonuc.Ok(kod, false, indicatorKod is null ? null : (short?)indicatorKod,
            "Elle girilen barkod ambalaja bağlandı.");
    }

    /// <summary>
    /// Bir ürünün tüm aktif ambalaj tanımları için <c>EnsureBarcodeAsync</c>'i çağırır;
    /// mevcut barkodu olanlar atlanır.
    /// </summary>
    public async Task<PackageBarcodeTopluSonuc> EnsureAllForProductAsync(int productId, CancellationToken ct = default)
    {
        // This context only lists the definitions; each EnsureBarcodeAsync opens and saves its
        // own, so one failure does not undo definitions already processed.
        await using var ctxDon = await _contextFactory.CreateDbContextAsync(ct);
        var tanimlar = await ctxDon.ProductPackageDefinitions.AsNoTracking()
            .Where(d => d.ProductId == productId && !d.IsDeleted && d.IsActive)
            .Select(d => new { d.Id, d.PackageName })
            .ToListAsync(ct);

        int yeni = 0, atlanan = 0, hata = 0;
        var mesajlar = new List<string>();
        foreach (var t in tanimlar)
        {
            // Overwrite is false, so existing barcodes are never replaced, and definitions are
            // handled one after another.
            var sonuc = await EnsureBarcodeAsync(t.Id, false, ct);
            // Messages are added only for failures and new barcodes; skipped definitions add none.
            if (!sonuc.Basarili)
            {
                hata++;
                mesajlar.Add($"{t.PackageName}: {sonuc.Mesaj}");
            }
            else if (sonuc.ZatenVardi)
            {
                atlanan++;
            }
            else
            {
                yeni++;
                mesajlar.Add($"{t.PackageName}: {sonuc.Barkod}");
            }
        }

        return new PackageBarcodeTopluSonuc(yeni, atlanan, hata, mesajlar);
    }

    /// <summary>
    /// Sonuç ürünü bağlanmamış ambalaj tanımları için, ürün kodunun ilk harfi "K" ile değiştirilerek
    /// bulunan kartı sonuç ürünü olarak önerir. Kuru çalışmada yalnız listeler; aksi halde engeli
    /// olmayan önerileri uygular.
    /// </summary>
    public async Task<SonucUrunuOneriRaporu> SuggestResultProductsAsync(
        bool kuruCalisma = true, int? productId = null, CancellationToken ct = default)
    {
        // Any exception ends in a report with HataMesaji and no rows; in an applying run, edits
        // made before it are lost because the save comes last.
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            // Candidates are active, non-deleted definitions without a result product, limited to
            // one product when productId is given.
            var reçeteler = await db.ProductPackageDefinitions
                .AsNoTracking()
                .Include(d => d.Product)
                .Where(d => !d.IsDeleted && d.IsActive && d.ResultProductId == null && (productId == null || d.ProductId == productId))
                .Select(d => new { d.Id, d.PackageCode, d.ProductId, UrunKodu = d.Product.ProductCode, UrunAdi = d.Product.ProductName })
                .ToListAsync(ct);

            if (reçeteler.Count == 0)
                return new SonucUrunuOneriRaporu { KuruCalisma = kuruCalisma };

            // Only active cards with ProductType "Mamul" or "Ticari" can be suggested.
            var kartlar = await db.Products.AsNoTracking()
                .Where(p => p.IsActive && !p.IsDeleted && (p.ProductType == "Mamul" || p.ProductType == "Ticari"))
                .Select(p => new { p.Id, p.ProductCode, p.ProductName })
                .ToListAsync(ct);

            // Keyed on the trimmed code, case-insensitively; when codes collide, the first card of
            // the group is used.
            var karttaDesenler = kartlar
                .GroupBy(k => k.ProductCode.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Holds cards already used as a result by any non-deleted definition, and grows as
            // suggestions are applied, so one run never applies the same card twice.
            var kullanilanSonuclar = (await db.ProductPackageDefinitions.AsNoTracking()
                .Where(d => !d.IsDeleted && d.ResultProductId != null)
                .Select(d => d.ResultProductId!.Value)
                .ToListAsync(ct)).ToHashSet();

            var satirlar = new List<SonucUrunuOneriSatiri>();
            foreach (var rec in reçeteler)
            {
                // The pattern drops one leading letter and prefixes "K": "M1234" and "1234" both
                // look up "K1234", and codes shorter than two characters are skipped.
                var desen = rec.UrunKodu?.Trim();
                if (string.IsNullOrWhiteSpace(desen) || desen.Length < 2) continue;
                var suffix = char.IsLetter(desen[0]) ? desen.Substring(1) : desen;
                if (suffix.Length == 0) continue;
                var tabanTasiyan = "K" + suffix;
                if (!karttaDesenler.TryGetValue(tabanTasiyan, out var kart)) continue;
                // A definition is never linked to its own product.
                if (kart.Id == rec.ProductId) continue;

                var benzerlik = Domain.Helpers.TurkishText.Benzerlik(rec.UrunAdi, kart.ProductName);
                string? engel = null;
                // An already-used card takes precedence over low similarity as the reported
                // blocker.
                if (kullanilanSonuclar.Contains(kart.Id))
                    engel = "Bu kart zaten başka bir ambalajın sonuç ürünü.";
                else if (benzerlik < AdBenzerligiEsigi)
                    engel = $"Ad benzerliği düşük ({benzerlik:P0}) — kod deseni tutsa bile şüpheli.";

                // A dry run applies nothing, but it still produces the same rows and blockers.
                var uygulandi = engel == null && !kuruCalisma;
                if (uygulandi)
                {
                    // The candidates were read untracked, so the definition is loaded again with
                    // tracking in order to modify it.
                    var def = await db.ProductPackageDefinitions.FirstOrDefaultAsync(d => d.Id == rec.Id, ct);
                    if (def != null)
                    {
                        def.ResultProductId = kart.Id;
                        def.ResultLinkType = CYRIVIA.Domain.Entities.MDM.ResultLinkType.Bilgi;
                        def.ResultQuantity = 1;
                        def.Description = string.IsNullOrWhiteSpace(def.Description)
                            ? SonucOneriDamgasi
                            : def.Description.TrimEnd() + " · K/O kod deseni önerisi — DOĞRULANMADI";
                        def.ModifiedDate = DateTime.UtcNow;
                        kullanilanSonuclar.Add(kart.Id);
                    }
                }

                // Every matched candidate yields a row, whether blocked, applied or only listed.
                satirlar.Add(new SonucUrunuOneriSatiri(
                    rec.Id, rec.UrunKodu ?? "?", rec.UrunAdi ?? "", rec.PackageCode,
                    kart.ProductCode, kart.ProductName,
                    benzerlik, uygulandi, engel));
            }

            // All applied links are saved in one call, and only when at least one was applied.
            if (!kuruCalisma && satirlar.Any(s => s.Uygulandi))
                await db.SaveChangesAsync(ct);

            // Rows are sorted by name similarity, highest first.
            return new SonucUrunuOneriRaporu { KuruCalisma = kuruCalisma, Satirlar = satirlar.OrderByDescending(s => s.AdBenzerligi).ToList() };
        }
        catch (Exception ex)
        {
            return new SonucUrunuOneriRaporu { KuruCalisma = kuruCalisma, HataMesaji = "Sonuç ürünü önerisi hatası: " + ex.Message };
        }
    }

    /// <summary>Birincil barkodları <c>Product.GTIN</c>, ambalaj tanımlarının <c>Barcode</c> alanı ve
    /// varsayılan koli tanımı üzerinden <c>Product.CaseGTIN</c>'e yansıtır. Değişen alan sayısını döner.
    /// </summary>
    public async Task<int> MirrorToLegacyAsync(int productId, CancellationToken ct = default)
    {
        // Uses its own context, so callers must save their changes before calling this.
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        var urun = await ctx.Products.FirstOrDefaultAsync(p => p.Id == productId, ct);
        if (urun == null) return 0;

        // Only active, non-deleted barcodes count, so rows retired by EnsureBarcodeAsync are
        // ignored.
        var barkodlar = await ctx.ProductBarcodes
            .Where(b => b.ProductId == productId && !b.IsDeleted && b.IsActive)
            .ToListAsync(ct);

        // Counts changed fields and decides whether anything is saved.
        var degisen = 0;

        // 1. Ambalaja bağlı olmayan birincil EAN-13 → Product.GTIN.
        var gtinSatiri = barkodlar
            .FirstOrDefault(b => b.PackageDefinitionId == null && b.IsPrimary && b.BarcodeType == BarcodeType.EAN13);
        // Fields are only overwritten, never cleared: with no matching row, Product.GTIN keeps its
        // value.
        if (gtinSatiri != null && urun.GTIN != gtinSatiri.Barcode)
        {
            urun.GTIN = gtinSatiri.Barcode;
            degisen++;
        }

        // 2. Her ambalaj tanımının birincil barkodu → tanımın Barcode alanı.
        var tanimlar = await ctx.ProductPackageDefinitions
            .Where(d => d.ProductId == productId && !d.IsDeleted)
            .ToListAsync(ct);
        // Only deleted definitions are excluded here, so inactive ones are also synced, unlike
        // step 3.
        foreach (var tanim in tanimlar)
        {
            var satir = barkodlar.FirstOrDefault(b => b.PackageDefinitionId == tanim.Id && b.IsPrimaryForPackage);
            if (satir != null && tanim.Barcode != satir.Barcode)
            {
                tanim.Barcode = satir.Barcode;
                tanim.ModifiedDate = DateTime.UtcNow;
                degisen++;
            }
        }

        // 3. Varsayılan koli tanımının barkodu → CaseGTIN.
        var kolTanim = await ctx.ProductPackageDefinitions
            .Include(d => d.PackageTypeUnit)
            .Where(d => d.ProductId == productId && !d.IsDeleted && d.IsActive && d.IsDefault)
            .FirstOrDefaultAsync(d => d.PackageTypeUnit.UnitCode == "KOL", ct);
        // Requires a default, active definition whose unit code is "KOL"; if several qualify, the
        // first returned is used.
        if (kolTanim != null)
        {
            var kolBarkodu = barkodlar.FirstOrDefault(b => b.PackageDefinitionId == kolTanim.Id && b.IsPrimaryForPackage);
            if (kolBarkodu != null && urun.CaseGTIN != kolBarkodu.Barcode)
            {
                // CaseGTIN is replaced only when it is empty or holds a code that passes Validate
                // after Normalize; a non-empty value that fails validation is kept.
                var tasinan = Gs1.Validate(Gs1.Normalize(urun.CaseGTIN));
                if (string.IsNullOrWhiteSpace(urun.CaseGTIN) || tasinan)
                {
                    urun.CaseGTIN = kolBarkodu.Barcode;
                    degisen++;
                }
            }
        }

        // The product's ModifiedDate is bumped even when only a definition's Barcode changed, and
        // one save writes all three steps.
        if (degisen > 0)
        {
            urun.ModifiedDate = DateTime.UtcNow;
            await ctx.SaveChangesAsync(ct);
        }

        return degisen;
    }

    /// <summary>
    /// Case-insensitive by upper-casing: "PLT" maps to Pallet, "PKT" to InnerPack, and null or any
    /// other code to Case.
    /// </summary>
    private static PackagingLevel SeviyeCoz(string? unitCode)
    {
        return unitCode?.ToUpperInvariant() switch
        {
            "PLT" => PackagingLevel.Pallet,
            "PKT" => PackagingLevel.InnerPack,
            _ => PackagingLevel.Case
        };
    }
}
