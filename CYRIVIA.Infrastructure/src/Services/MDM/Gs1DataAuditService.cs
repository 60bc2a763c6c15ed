/*
 * Checks active product barcode rows for data problems and repairs the findings a user selects.
 * Both AuditAsync and RepairAsync load the active, undeleted rows and run KayitBulgusu on each one
 * against the whole list. KayitBulgusu returns at most one finding per row, namely the first rule
 * that matches. RepairAsync rechecks every selected key against the current data before acting, so
 * a key from an older audit that no longer matches is reported instead of applied. Any exception
 * turns into a report that carries only an error message.
 */
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Ürün barkodu (ProductBarcode) veri denetimi: çöp değer, boşluklu/ayraçlı barkod, yanlış
/// kontrol hanesi, aynı üründe mükerrer barkod, amaç uyuşmazlığı (ürün barkodunun ambalaj
/// seviyesi), ambalaj tanımı eksik koli barkodu. Denetim salt okunur; onarım idempotenttir ve
/// yalnız seçilen bulgulara uygulanır (kuru çalışmada yalnız ne yapılacağı raporlanır).
/// </summary>
public class Gs1DataAuditService : IGs1DataAuditService
{
    /// <summary>
    /// These labels are stamped into every finding and repair row. Tablo is also compared with each
    /// selected key, so keys for another table never match a row.
    /// </summary>
    private const string Kaynak = "ProductBarcode";
    private const string Tablo = "product_barcodes";
    private const string Alan = "Barcode";

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public Gs1DataAuditService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<Gs1DenetimRaporu> AuditAsync(CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Read without tracking because the audit changes nothing; ordering by Id only fixes
            // the order of findings in the report.
            var kayitlar = await ctx.Set<ProductBarcode>().AsNoTracking()
                .Include(b => b.Product)
                .Where(b => b.IsActive && !b.IsDeleted)
                .OrderBy(b => b.Id)
                .ToListAsync(ct);
            var bulgular = new List<Gs1Bulgu>();
            foreach (var b in kayitlar)
            {
                var bulgu = KayitBulgusu(b, kayitlar);
                if (bulgu != null) bulgular.Add(bulgu);
            }
            // Each row has at most one finding, so the clean count is the scanned rows minus the
            // rows with a finding.
            var kirli = bulgular.Select(x => x.KayitId).Distinct().Count();
            return new Gs1DenetimRaporu
            {
                Bulgular = bulgular,
                TaranaKayitSayisi = kayitlar.Count,
                TemizKayitSayisi = kayitlar.Count - kirli,
            };
        }
        catch (Exception ex)
        {
            return new Gs1DenetimRaporu { HataMesaji = "Barkod denetimi yapılamadı: " + ex.Message };
        }
    }

    public async Task<Gs1OnarimRaporu> RepairAsync(IReadOnlyList<Gs1BulguAnahtari> secilenler, bool kuruCalisma,
        int? kullaniciId = null, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Tracked this time so that the changes below are written by SaveChangesAsync.
            var kayitlar = await ctx.Set<ProductBarcode>()
                .Include(b => b.Product)
                .Where(b => b.IsActive && !b.IsDeleted)
                .ToListAsync(ct);
            var satirlar = new List<Gs1OnarimSatiri>();
            foreach (var anahtar in secilenler)
            {
                // On a real run, rows changed earlier in this loop are already changed in this
                // list, so later rechecks see their new values.
                var kayit = kayitlar.FirstOrDefault(b => b.Id == anahtar.KayitId && anahtar.Tablo == Tablo);
                // Bulgu hâlâ geçerli mi? (idempotent: önceki onarımla kapanmış bulgu atlanır)
                var bulgu = kayit == null ? null : KayitBulgusu(kayit, kayitlar);
                // A finding that is now of a different kind than the key also counts as no longer
                // valid.
                if (kayit == null || bulgu == null || bulgu.Tur != anahtar.Tur)
                {
                    satirlar.Add(new Gs1OnarimSatiri(anahtar.Tur, anahtar.Tablo, anahtar.KayitId, anahtar.Alan,
                        null, null, "Bulgu artık geçerli değil", false, "Kayıt değişmiş ya da zaten onarılmış."));
                    continue;
                }
                // Only AmbalajTanimiEksik is created as not auto-repairable; it is reported for
                // manual correction.
                if (!bulgu.OtomatikOnarilabilir)
                {
                    satirlar.Add(new Gs1OnarimSatiri(bulgu.Tur, Tablo, kayit.Id, Alan, bulgu.MevcutDeger, null,
                        bulgu.Aciklama, false, "Bu bulgu elle düzeltilmelidir."));
                    continue;
                }

                // The old value is kept for the report before any change is made.
                var eski = kayit.Barcode;
                string? yeni;
                string gerekce;
                switch (bulgu.Tur)
                {
                    case Gs1BulguTuru.BosluklıBarkod:
                    case Gs1BulguTuru.YanlisKontrolHane:
                        yeni = bulgu.OnerilenDeger;
                        gerekce = bulgu.Tur == Gs1BulguTuru.BosluklıBarkod ? "Boşluk/ayraç temizlendi" : "Kontrol hanesi yeniden hesaplandı";
                        // On a real run GTIN is updated as well, but only when it held the same
                        // text as the old barcode.
                        if (!kuruCalisma) { kayit.Barcode = yeni!; if (kayit.GTIN == eski) kayit.GTIN = yeni; }
                        break;
                    case Gs1BulguTuru.CopDeger:
                    case Gs1BulguTuru.AynıKaydaMukerrer:
                        yeni = null;
                        gerekce = bulgu.Tur == Gs1BulguTuru.CopDeger ? "Çöp değerli barkod kaydı pasiflendi" : "Mükerrer barkod kaydı pasiflendi";
                        // Garbage and duplicate rows are deactivated rather than deleted, so they
                        // drop out of later audits; the report shows no new value.
                        if (!kuruCalisma) kayit.IsActive = false;
                        break;
                    case Gs1BulguTuru.UyusmazlikAmac:
                        yeni = PackagingLevel.Piece.ToString();
                        gerekce = "Ürün barkodu adet seviyesine alındı";
                        // Moves the barcode to piece level; the report shows the enum name as the
                        // new value.
                        if (!kuruCalisma) kayit.PackagingLevel = PackagingLevel.Piece;
                        break;
                    default:
                        satirlar.Add(new Gs1OnarimSatiri(bulgu.Tur, Tablo, kayit.Id, Alan, eski, null, bulgu.Aciklama, false,
                            "Otomatik onarımı yok."));
                        continue;
                }
                // Audit fields are stamped only on a real run; a dry run changes nothing on the
                // entity.
                if (!kuruCalisma)
                {
                    kayit.ModifiedBy = kullaniciId;
                    kayit.ModifiedDate = DateTime.UtcNow;
                }
                satirlar.Add(new Gs1OnarimSatiri(bulgu.Tur, Tablo, kayit.Id, Alan, eski, yeni, gerekce, true, null));
            }
            // A single save covers all rows, and it is skipped on a dry run or when no row
            // succeeded.
            if (!kuruCalisma && satirlar.Any(s => s.Basarili))
                await ctx.SaveChangesAsync(ct);
            return new Gs1OnarimRaporu { Satirlar = satirlar, KuruCalisma = kuruCalisma };
        }
        catch (Exception ex)
        {
            return new Gs1OnarimRaporu { KuruCalisma = kuruCalisma, HataMesaji = "Barkod onarımı yapılamadı: " + ex.Message };
        }
    }

    /// <summary>Bir barkod kaydının (varsa) ilk bulgusu; sıra: çöp, boşluk, kontrol hanesi, mükerrer, amaç, ambalaj.</summary>
    private static Gs1Bulgu? KayitBulgusu(ProductBarcode b, IReadOnlyList<ProductBarcode> tumu)
    {
        // A null barcode is treated as empty, so the first rule catches it as garbage.
        var ham = b.Barcode ?? string.Empty;
        var rakamlar = Gs1.Normalize(ham);
        Gs1Bulgu Bulgu(Gs1BulguTuru tur, Gs1Siddet siddet, string? oneri, string aciklama, bool oto) =>
            new(tur, siddet, Kaynak, Tablo, b.Id, Alan, b.Product?.ProductCode, b.Product?.ProductName,
                ham, oneri, aciklama, oto);

        // Because && binds tighter than ||, an empty normalized value is always garbage, while
        // non-digit content counts only for EAN13, EAN8 and ITF14 rows.
        if (rakamlar.Length == 0 || Gs1.RakamDisiIceriyorMu(ham) && b.BarcodeType is BarcodeType.EAN13 or BarcodeType.EAN8 or BarcodeType.ITF14)
            return Bulgu(Gs1BulguTuru.CopDeger, Gs1Siddet.Kritik, null,
                "Barkod alanında geçerli bir GTIN yok (harf/işaret ya da boş değer).", true);
        // When the raw text differs from its normalized digits but those digits form a valid GTIN,
        // the normalized digits are offered as the replacement.
        if (rakamlar != ham && Gs1.Validate(rakamlar))
            return Bulgu(Gs1BulguTuru.BosluklıBarkod, Gs1Siddet.Uyari, rakamlar,
                "Barkodda boşluk ya da ayraç var; tarayıcı eşleşmesi bozulur.", true);
        // Only 8, 13 and 14 digit values get a check-digit test. The suggestion keeps every digit
        // but the last and appends a freshly computed check digit. Values of other lengths pass
        // this rule.
        if (rakamlar.Length is 8 or 13 or 14 && !Gs1.Validate(rakamlar))
            return Bulgu(Gs1BulguTuru.YanlisKontrolHane, Gs1Siddet.Kritik, Gs1.CheckDigitEkle(rakamlar[..^1]),
                "GS1 kontrol hanesi tutmuyor.", true);
        // Only a row with a lower Id, the same product and the same normalized barcode counts. If
        // rows 5 and 9 are alike, row 9 is flagged and row 5 stays clean.
        if (tumu.Any(x => x.Id < b.Id && x.ProductId == b.ProductId && Gs1.Normalize(x.Barcode) == rakamlar))
            return Bulgu(Gs1BulguTuru.AynıKaydaMukerrer, Gs1Siddet.Uyari, null,
                "Aynı üründe aynı barkod birden çok kez kayıtlı.", true);
        // An EAN13 or EAN8 row above piece level with no package definition is flagged; with a
        // package definition it is accepted.
        if (b.BarcodeType is BarcodeType.EAN13 or BarcodeType.EAN8 && b.PackagingLevel != PackagingLevel.Piece && b.PackageDefinitionId == null)
            return Bulgu(Gs1BulguTuru.UyusmazlikAmac, Gs1Siddet.Uyari, PackagingLevel.Piece.ToString(),
                "EAN ürün barkodu ambalaj seviyesinde kayıtlı; ürün barkodu adet seviyesinde olmalı.", true);
        // An ITF14 row without a package definition cannot be fixed automatically.
        if (b.BarcodeType == BarcodeType.ITF14 && b.PackageDefinitionId == null)
            return Bulgu(Gs1BulguTuru.AmbalajTanimiEksik, Gs1Siddet.Uyari, null,
                "Koli barkodunun bağlı olduğu ambalaj tanımı yok.", false);
        return null;
    }
}
