/*
 * Hands out GS1 EAN-13 numbers from a brand's company prefix, derives ITF-14 case and pallet codes
 * from them, and keeps a ledger table of claimed, reserved, released and retired codes. Free
 * sequence numbers come from one SQL query that treats two things as used: live ledger rows, and
 * matching numbers already printed in the product, product-barcode and package-definition tables.
 * Codes entered outside this service are therefore skipped when searching for a slot. Allocation
 * and derivation run in a database transaction that holds a per-prefix advisory lock. Each ledger
 * row is written by a raw insert whose conflict clause only takes over released or expired rows.
 * RealignAsync back-fills the ledger from product data and resets each configuration's counter and
 * hint, while CapacityAsync and PeekAsync report on the same used-slot query without writing.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// GS1 barkod tahsisatı.
///
/// YAPI:
///  • Tahsis: marka konfigürasyonuna göre boş EAN-13 slotu bulunur ve deftere yazılır;
///    önek başına advisory lock altında tek işlemde.
///  • Koli/palet için ITF-14, bir EAN-13 tahsisinden indicator 1-8 ile türetilir.
///  • Rezervasyon, bağlama, serbest bırakma, geri çekme; defter hizalaması ve kapasite raporu.
/// </summary>
public class BarcodeAllocationService : IBarcodeAllocationService
{
    /// <summary>
    /// Every public method creates and disposes its own context from this factory, so no tracked
    /// entities or open transactions carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>Varsayılan "ön ayırma" (rezervasyon) süresi.</summary>
    private static readonly TimeSpan VarsayilanRezervasyonSuresi = TimeSpan.FromMinutes(30);

    /// <summary>
    /// pg_advisory_xact_lock ad alanı.
    /// </summary>
    private const int KilitAdAlani = 16963;

    /// <summary>
    /// Bir turda aranan aday slot sayısı.
    /// </summary>
    private const int AdayPenceresi = 8;

    /// <summary>
    /// Each round tries either the legacy candidate list or one window of up to eight scanned
    /// slots, so a single AllocateAsync call tests at most five such batches before reporting the
    /// prefix as exhausted.
    /// </summary>
    private const int MaksTur = 5;

    /// <summary>GS1 ülke kodu + firma öneki toplam hane sayısı.</summary>
    private const int OnekUzunlugu = 7;

    /// <summary>
    /// Bir önekte dolu sayılan sıra numaraları: defterdeki canlı kayıtlar ve
    /// ürün/ambalaj tablolarında basılı EAN-13 (ve indicator-0 GTIN-14) değerleri.
    /// </summary>
    private const string KullanilanSiralarCte = """
        WITH ham AS (
            SELECT "GTIN"    AS b FROM "MDM"."Products"                  WHERE "GTIN"    IS NOT NULL
            UNION ALL
            SELECT "CaseGTIN"     FROM "MDM"."Products"                  WHERE "CaseGTIN" IS NOT NULL
            UNION ALL
            SELECT "Barcode"      FROM "dbo"."ProductBarcodes"           WHERE "Barcode"  IS NOT NULL
            UNION ALL
            SELECT "Barcode"      FROM "MDM"."ProductPackageDefinitions" WHERE "Barcode"  IS NOT NULL
        ),
        temiz AS (
            SELECT btrim(b) COLLATE "C" AS b FROM ham
             WHERE btrim(b) COLLATE "C" ~ '^[0-9]+$'
        ),
        ean13 AS (
            -- (a) düz EAN-13
            SELECT b FROM temiz
             WHERE length(b) = length(@ulke || @onek) + @uzunluk + 1
            UNION ALL
            -- (b) indicator-0 GTIN-14 = '0' + AYNI EAN-13.
            -- 🔴 AYNI SLOTU TUTAR: GS1'de indicator 0 "aynı ticari birim" demektir, yani o
            --    dizi zaten BASILIDIR. Canlıdaki KOLİ barkodlarının TAMAMI bu biçimde ve
            --    13-hane süzgeci onları kaçırıyordu: 08690941000317 varken slot 31 BOŞ
            --    görünüyordu (ürün 0317 ÖRNEK ÜRÜN, aktif). Ölçüm: 135 dolu
            --    slotun 45'i yalnız bu biçimde yaşıyor.
            SELECT substring(b from 2) FROM temiz
             WHERE length(b) = length(@ulke || @onek) + @uzunluk + 2
               AND left(b, 1) = '0'
        ),
        kullanilan AS (
            SELECT "Sequence" FROM "MDM"."BarcodeAllocations"
             WHERE "CountryCode" = @ulke AND "PrefixCode" = @onek
               -- indicator 0 da diziyi tutar (yukarıdaki gerekçe) — sıfır SLOT tüketir.
               AND ("IndicatorDigit" IS NULL OR "IndicatorDigit" = 0)
               AND ( "Status" IN ('Assigned','External','Retired')
                  OR ("Status" = 'Reserved'
                      AND ("ExpiresAt" IS NULL OR "ExpiresAt" > (now() AT TIME ZONE 'utc'))) )
            UNION
            SELECT substring(b from length(@ulke || @onek) + 1 for @uzunluk)::int
              FROM ean13
             WHERE b LIKE (@ulke || @onek || '%')
        )
        """;

    /// <summary>
    /// Only stores the factory; no database work happens until a method is called.
    /// </summary>
    public BarcodeAllocationService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    #region 10.1 — Tahsis / Önizleme

    /// <summary>
    /// Claims one EAN-13 for a brand configuration: it resolves the configuration, locks the
    /// prefix, picks candidate sequences and tries to write a ledger row for each until one insert
    /// succeeds. It then advances the configuration's counter and hint in the same transaction. The
    /// result carries the barcode, ledger id, sequence, whether legacy mode had to fall back to the
    /// sequential search, and how many candidates were skipped.
    /// </summary>
    public async Task<BarcodeAllocationResult> AllocateAsync(BarcodeAllocationRequest istek, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // The configuration is loaded with tracking because its CurrentSequence, NextFreeHint and
        // ModifiedDate are changed and saved before the commit.
        var config = await ConfigBulAsync(ctx, istek, ct);
        if (config is null)
        {
            // A set ConfigId means that exact configuration was asked for; otherwise the lookup
            // went by brand and purpose, and the message names both.
            return BarcodeAllocationResult.Hata("NO_CONFIG", istek.ConfigId.HasValue
                ? $"Barkod konfigürasyonu bulunamadı (ID: {istek.ConfigId})."
                : $"Marka (ID: {istek.BrandId}) ve amaç ({istek.Purpose}) için barkod konfigürasyonu yok. " +
                  "Barkod Üretimi ekranından marka-prefix eşleştirmesi yapın.");
        }

        var ulke = config.BarcodePrefix.CountryCode;
        var onek = config.BarcodePrefix.PrefixCode;
        // The floor is clamped at zero; without an explicit ceiling the range ends at the largest
        // number with SequenceLength digits, e.g. length 5 gives 99999.
        var taban = Math.Max(0, config.SequenceFloor);
        var tavan = config.SequenceCeiling ?? (int)Math.Pow(10, config.SequenceLength) - 1;

        // The transaction must exist before the lock is taken: the advisory lock is
        // transaction-scoped and held until the commit or rollback below, so two concurrent
        // allocations on the same prefix run one after the other.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        await AdvisoryLockAlAsync(ctx, config.BarcodePrefixId, ct);

        // siraliyaDusuldu reports that legacy mode had no candidate inside the range; atlanan
        // counts candidates dropped because they were already used or because their insert was
        // refused.
        var siraliyaDusuldu = false;
        var atlanan = 0;
        var legacyAdaylar = new List<int>();
        if (config.AllocationMode == BarcodeAllocationMode.LegacyProductCode)
        {
            // Legacy mode first tries the candidate sequences derived from the variety number,
            // keeping only those inside [floor, ceiling]; if none survive, the flag is set and
            // allocation falls through to the ordinary free-slot scan. Candidates already used in
            // the ledger or printed on a product are counted as skipped.
            legacyAdaylar = Gs1.LegacySiraAdaylari(ulke, onek, istek.CesitNo)
                .Where(s => s >= taban && s <= tavan)
                .ToList();
            if (legacyAdaylar.Count == 0)
                siraliyaDusuldu = true;
            else
            {
                // The used set is loaded in full here because legacy candidates are checked in
                // memory rather than by the free-slot query. If every candidate is removed, the
                // fall-back flag stays false but the loop still moves on to the scan.
                var basiliSiralar = await KullanilanSiralarAsync(ctx, ulke, onek, config.SequenceLength, ct);
                atlanan += legacyAdaylar.RemoveAll(s => basiliSiralar.Contains(s));
            }
        }

        // Monotonic mode never starts below the highest sequence issued so far or the hint; other
        // modes start at the hint and may wrap back to the floor. Example: floor 1,
        // CurrentSequence 40, NextFreeHint 35 gives 41 in Monotonic mode and 35 otherwise.
        var baslangic = config.AllocationMode == BarcodeAllocationMode.Monotonic
            ? Math.Max(taban, Math.Max(config.CurrentSequence + 1, config.NextFreeHint))
            : Math.Max(taban, config.NextFreeHint);

        // Legacy candidates are used only in the first round, because the list is emptied once
        // handed over; every later round scans for free slots.
        for (var tur = 0; tur < MaksTur; tur++)
        {
            List<int> adaylar;
            if (legacyAdaylar.Count > 0)
            {
                // The list is handed over and replaced with an empty one so the next round falls
                // through to the scan.
                adaylar = legacyAdaylar;
                legacyAdaylar = new List<int>();
            }
            else
            {
                // Returns the lowest free sequences at or above the start, ascending, at most
                // AdayPenceresi of them.
                adaylar = await BosSlotlarAsync(ctx, ulke, onek, config.SequenceLength, baslangic, tavan, AdayPenceresi, ct);
                // When nothing is free between the start and the ceiling, non-monotonic modes
                // rescan from the floor so gaps below the start, such as released or expired rows,
                // are reused; Monotonic mode never goes backwards and stops instead.
                if (adaylar.Count == 0 && baslangic > taban && config.AllocationMode != BarcodeAllocationMode.Monotonic)
                {
                    baslangic = taban;
                    adaylar = await BosSlotlarAsync(ctx, ulke, onek, config.SequenceLength, taban, tavan, AdayPenceresi, ct);
                }
                // An empty result after the optional rescan means the range has no free slot left.
                if (adaylar.Count == 0)
                    break;
            }

            foreach (var sira in adaylar)
            {
                var barkod = Gs1.Ean13(ulke, onek, sira, config.SequenceLength);
                // A Reserve intent writes status Reserved, expiring after the requested duration
                // or the 30-minute default; any other intent writes Assigned, and AssignedAt is
                // set only for the Ata intent. The row has no indicator digit, so the used-slot
                // query counts it as occupying this EAN-13 slot.
                var id = await TalepEtAsync(ctx, new DefterSatiri(
                    barkod, ulke, onek, sira, null, (int)BarcodeType.EAN13, "Allocated",
                    istek.Niyet == BarcodeTahsisNiyeti.Rezerve ? "Reserved" : "Assigned",
                    config.Id, istek.ProductId, istek.PackageDefinitionId, null, null,
                    (int?)istek.Seviye, (int)istek.Purpose, istek.KullaniciId,
                    istek.Niyet == BarcodeTahsisNiyeti.Rezerve
                        ? DateTime.UtcNow.Add(istek.RezervasyonSuresi ?? VarsayilanRezervasyonSuresi)
                        : null,
                    istek.Niyet == BarcodeTahsisNiyeti.Ata ? DateTime.UtcNow : null,
                    istek.Kaynak, null), ct);

                // A null id means a ledger row with this barcode already exists and is neither
                // released nor an expired reservation; the candidate is skipped rather than
                // failing the call.
                if (id is null)
                {
                    atlanan++;
                    continue;
                }

                // CurrentSequence only grows, so after a wrap-around it keeps the highest number
                // issued, while the hint moves to just after the slot taken. Example: current 500
                // and a wrapped allocation of 12 leave current at 500 and set the hint to 13.
                config.CurrentSequence = Math.Max(config.CurrentSequence, sira);
                config.NextFreeHint = sira + 1;
                config.ModifiedDate = DateTime.UtcNow;
                // SaveChanges runs on the same connection and transaction as the raw insert, so
                // the ledger row and the counter change commit or roll back together.
                await ctx.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return BarcodeAllocationResult.Ok(barkod, id.Value, sira, null, BarcodeType.EAN13, siraliyaDusuldu, atlanan);
            }

            // The next round starts after the last candidate of this batch, whether it came from
            // the scan or the legacy list; once that passes the ceiling the search stops.
            baslangic = adaylar[adaylar.Count - 1] + 1;
            if (baslangic > tavan)
                break;
        }

        // The rollback also releases the advisory lock. The used count for the message is read
        // afterwards, and the denominator ceiling + 1 counts sequences from zero, e.g. 100000 for
        // length 5 with no ceiling.
        await tx.RollbackAsync(ct);
        var dolu = await KullanilanSlotSayisiAsync(ctx, ulke, onek, config.SequenceLength, ct);
        return BarcodeAllocationResult.Hata("PREFIX_EXHAUSTED",
            $"'{ulke}{onek}' önekinde boş barkod kalmadı ({dolu:N0}/{tavan + 1:N0} slot dolu). " +
            "GS1'den yeni firma öneki alınmalı ya da geri çekilmiş slotlar gözden geçirilmeli.");
    }

    /// <summary>
    /// Derives an ITF-14 from an existing 13-digit ledger allocation and records it as a Derived,
    /// Assigned ledger row linked to the parent. An explicit indicator is tried alone; a null one
    /// lets the packaging level choose a preferred digit and fall back to the other digits from 1
    /// to 8.
    /// </summary>
    public async Task<BarcodeAllocationResult> DeriveItf14Async(int parentAllocationId, int? indicatorDigit,
        PackagingLevel seviye, CancellationToken ct = default)
    {
        if (indicatorDigit == 0)
        {
            return BarcodeAllocationResult.Hata("INVALID_INDICATOR",
                "Indicator 0 GS1'de 'aynı ticari birim' demektir — koli/palet için 1-8 kullanılmalı. (Canlıdaki koli barkodlarının tamamı bu hatayla üretilmiş: '0' + ürün GTIN'i.)");
        }

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // Read without tracking; the parent row is not changed, only its fields are copied into
        // the derived row.
        var ebeveyn = await ctx.BarcodeAllocations.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == parentAllocationId, ct);
        if (ebeveyn is null)
            return BarcodeAllocationResult.Hata("NO_PARENT", $"Kaynak tahsis bulunamadı (ID: {parentAllocationId}).");
        // Only a 13-character parent is accepted, so an ITF-14 or a value of any other length
        // cannot serve as the source.
        if (ebeveyn.Barcode.Length != 13)
            return BarcodeAllocationResult.Hata("NO_PARENT",
                $"Kaynak tahsis 13 haneli EAN-13 olmalı ('{ebeveyn.Barcode}' {ebeveyn.Barcode.Length} hane).");

        // Looked up before the transaction starts; when no prefix row matches the parent's country
        // and prefix codes, PrefixIdCoz supplies the lock key instead.
        var onekId = await ctx.BarcodePrefixes.AsNoTracking()
            .Where(p => p.CountryCode == ebeveyn.CountryCode && p.PrefixCode == ebeveyn.PrefixCode)
            .Select(p => (int?)p.Id)
            .FirstOrDefaultAsync(ct);

        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        // The lock key is the prefix id of the parent row, and it must match the key used by
        // AllocateAsync for the two to exclude each other.
        await AdvisoryLockAlAsync(ctx, onekId ?? PrefixIdCoz(ebeveyn), ct);

        // An explicit digit gives a one-element list; otherwise all eight digits are tried with
        // the level's preferred one first.
        var adaylar = indicatorDigit.HasValue ? new[] { indicatorDigit.Value } : VarsayilanIndicatorSirasi(seviye);
        // Digits already used with the parent's first twelve digits are read once, before the
        // loop, from the ledger and from printed values; an insert that still collides with a live
        // ledger row returns null and is skipped.
        var canliKullanilan = await KullanilanIndicatorlarAsync(ebeveyn.Barcode, ct);
        var atlanan = 0;

        foreach (var ind in adaylar)
        {
            // Explicit digits outside 1-8 reach this check and are dropped without a claim
            // attempt, so the call ends with INVALID_INDICATOR.
            if (ind < 1 || ind > 8)
                continue;

            if (canliKullanilan.Contains((short)ind))
            {
                atlanan++;
                continue;
            }

            var barkod = Gs1.Itf14From(ebeveyn.Barcode, ind);
            // The derived row keeps the parent's sequence, configuration and product, links back
            // through ParentAllocationId and carries Purpose as the literal 2. Its non-zero
            // indicator keeps the used-slot query from counting it as another EAN-13 slot.
            var id = await TalepEtAsync(ctx, new DefterSatiri(
                barkod, ebeveyn.CountryCode, ebeveyn.PrefixCode, ebeveyn.Sequence, (short)ind,
                (int)BarcodeType.ITF14, "Derived", "Assigned", ebeveyn.BrandBarcodeConfigId, ebeveyn.ProductId,
                null, null, ebeveyn.Id, (int)seviye, 2, null, null, DateTime.UtcNow, "Derive", null), ct);

            if (id is null)
            {
                atlanan++;
                continue;
            }

            // No SaveChanges is needed: the row was written by a raw command inside the
            // transaction and no tracked entity changed.
            await tx.CommitAsync(ct);
            return BarcodeAllocationResult.Ok(barkod, id.Value, ebeveyn.Sequence, (short)ind, BarcodeType.ITF14, false, atlanan);
        }

        // Reached when every candidate was out of range, already used or refused by the insert;
        // the message depends on whether a specific digit was requested.
        await tx.RollbackAsync(ct);
        return BarcodeAllocationResult.Hata("INVALID_INDICATOR", indicatorDigit.HasValue
            ? $"Indicator {indicatorDigit} bu ürün için zaten kullanılmış."
            : "'" + ebeveyn.Barcode + "' için 1-8 arası boş indicator kalmadı (8 ambalaj seviyesi dolu).");
    }

    /// <summary>
    /// Returns the distinct indicator digits 1-8 already in use for an EAN-13. It looks at ledger
    /// rows that have an indicator and are not released, and at every 14-digit value in the
    /// product, product-barcode and package-definition tables. A value matches when its digits 2-13
    /// equal the EAN-13's first twelve digits, so neither check digit plays a part. Example: for an
    /// EAN-13 starting 123456700042, a stored value starting 3123456700042 yields 3.
    /// </summary>
    public async Task<IReadOnlyList<short>> KullanilanIndicatorlarAsync(string gtin13, CancellationToken ct = default)
    {
        var normal = Gs1.Normalize(gtin13);
        // Input that does not normalize to 13 characters yields an empty list rather than an
        // error, so DeriveItf14Async then treats all digits as free.
        if (normal.Length != 13)
            return Array.Empty<short>();

        // The check digit is dropped because a GS1 ITF-14 computes its own check digit over the
        // indicator plus these twelve digits, so whole codes cannot be compared.
        var govde = normal.Substring(0, 12);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        await using var cmd = await KomutAcAsync(ctx, ct);
        // Values are trimmed and must be all digits under the C collation, with a first digit from
        // 1 to 8, before the select list casts that digit to smallint, so text or padded entries
        // never reach the cast.
        cmd.CommandText = """
            WITH ham AS (
                SELECT "Barcode" AS b FROM "MDM"."BarcodeAllocations"
                 WHERE "IndicatorDigit" IS NOT NULL AND "Status" <> 'Released'
                UNION ALL
                SELECT "CaseGTIN"     FROM "MDM"."Products"                  WHERE "CaseGTIN" IS NOT NULL
                UNION ALL
                SELECT "GTIN"         FROM "MDM"."Products"                  WHERE "GTIN"     IS NOT NULL
                UNION ALL
                SELECT "Barcode"      FROM "dbo"."ProductBarcodes"           WHERE "Barcode"  IS NOT NULL
                UNION ALL
                SELECT "Barcode"      FROM "MDM"."ProductPackageDefinitions" WHERE "Barcode"  IS NOT NULL
            )
            SELECT DISTINCT substring(btrim(b) from 1 for 1)::smallint
              FROM ham
             WHERE length(btrim(b)) = 14
               AND btrim(b) COLLATE "C" ~ '^[0-9]+$'
               AND substring(btrim(b) from 2 for 12) = @govde
               AND substring(btrim(b) from 1 for 1) BETWEEN '1' AND '8'
            """;
        ParametreEkle(cmd, "@govde", govde);

        // Capacity eight matches the number of possible digits.
        var sonuc = new List<short>(8);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            sonuc.Add(reader.GetInt16(0));
        return sonuc;
    }

    /// <summary>
    /// Orders the eight indicator digits with the level's preferred digit first and the rest
    /// ascending. Example: Pallet prefers 3, giving 3,1,2,4,5,6,7,8; any level not listed, Piece
    /// included, prefers 2.
    /// </summary>
    private static int[] VarsayilanIndicatorSirasi(PackagingLevel seviye)
    {
        var tercih = seviye switch
        {
            PackagingLevel.InnerPack => 1,
            PackagingLevel.Case => 2,
            PackagingLevel.Pallet => 3,
            _ => 2
        };

        return Enumerable.Range(1, 8)
            .OrderBy(i => i == tercih ? 0 : 1)
            .ThenBy(i => i)
            .ToArray();
    }

    /// <summary>
    /// Shows the next EAN-13 a configuration would receive, with used and total slot counts,
    /// without locking or writing. In Monotonic mode it starts where AllocateAsync would; in other
    /// modes it starts at the floor, not the hint, so it shows the lowest free slot, which can be
    /// below the number an allocation returns.
    /// </summary>
    public async Task<BarcodePreview> PeekAsync(int configId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // Unlike the allocation lookup, the configuration here only has to be not deleted; it may
        // be inactive.
        var config = await ctx.BrandBarcodeConfigs.AsNoTracking()
            .Include(c => c.BarcodePrefix)
            .Include(c => c.Brand)
            .FirstOrDefaultAsync(c => c.Id == configId && !c.IsDeleted, ct);

        if (config is null)
            return new BarcodePreview(false, null, null, null, null, 0, 0,
                $"Barkod konfigürasyonu bulunamadı (ID: {configId}).");

        var ulke = config.BarcodePrefix.CountryCode;
        var onek = config.BarcodePrefix.PrefixCode;
        var taban = Math.Max(0, config.SequenceFloor);
        var tavan = config.SequenceCeiling ?? (int)Math.Pow(10, config.SequenceLength) - 1;
        var baslangic = config.AllocationMode == BarcodeAllocationMode.Monotonic
            ? Math.Max(taban, Math.Max(config.CurrentSequence + 1, config.NextFreeHint))
            : taban;

        // Asks for a single candidate; the used count covers the whole prefix and is shown against
        // ceiling + 1.
        var adaylar = await BosSlotlarAsync(ctx, ulke, onek, config.SequenceLength, baslangic, tavan, 1, ct);
        var dolu = await KullanilanSlotSayisiAsync(ctx, ulke, onek, config.SequenceLength, ct);

        if (adaylar.Count == 0)
            return new BarcodePreview(false, null, null, config.Brand?.BrandName, ulke + onek, dolu, tavan + 1,
                "'" + ulke + onek + "' önekinde boş slot kalmadı.");

        var sira = adaylar[0];
        return new BarcodePreview(true, Gs1.Ean13(ulke, onek, sira, config.SequenceLength), sira,
            config.Brand?.BrandName, ulke + onek, dolu, tavan + 1, null);
    }

    /// <summary>
    /// Binds a ledger row to its target and makes it Assigned. Expired reservations and released
    /// rows are refused because the used-slot query treats them as free and the next allocation may
    /// overwrite them. A row in any other status is moved to Assigned, and each non-null id in the
    /// target replaces the stored one.
    /// </summary>
    public async Task<BarcodeIslemSonucu> CommitAsync(int allocationId, BarcodeHedef hedef, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        var kayit = await ctx.BarcodeAllocations.FirstOrDefaultAsync(a => a.Id == allocationId, ct);
        if (kayit is null)
            return BarcodeIslemSonucu.Hata($"Tahsis kaydı bulunamadı (ID: {allocationId}).");

        // ExpiresAt is compared with DateTime.UtcNow, the same clock AllocateAsync used when it
        // set the expiry.
        if (kayit.Status == "Reserved" && kayit.ExpiresAt.HasValue && kayit.ExpiresAt.Value <= DateTime.UtcNow)
            return BarcodeIslemSonucu.Hata(
                $"'{kayit.Barcode}' rezervasyonunun süresi doldu ({kayit.ExpiresAt:HH:mm}). " +
                "Barkod başka bir kayda verilmiş olabilir — yeniden üretin.");

        if (kayit.Status == "Released")
            return BarcodeIslemSonucu.Hata("'" + kayit.Barcode + "' serbest bırakılmış, bağlanamaz.");

        kayit.Status = "Assigned";
        kayit.ProductId = hedef.ProductId ?? kayit.ProductId;
        kayit.PackageDefinitionId = hedef.PackageDefinitionId ?? kayit.PackageDefinitionId;
        kayit.ProductBarcodeId = hedef.ProductBarcodeId ?? kayit.ProductBarcodeId;
        // With status Assigned and no expiry, the row counts as used in the slot query and cannot
        // be taken over by the insert's conflict clause.
        kayit.ExpiresAt = null;
        kayit.AssignedAt = DateTime.UtcNow;
        kayit.ModifiedDate = DateTime.UtcNow;
        await ctx.SaveChangesAsync(ct);
        return BarcodeIslemSonucu.Ok("'" + kayit.Barcode + "' bağlandı.");
    }

    /// <summary>
    /// Gives a reserved slot back: the row stays in the ledger as Released, which the used-slot
    /// query ignores and TalepEtAsync may overwrite, so the same barcode can be issued again. Only
    /// Reserved rows qualify, expired or not; any other status is refused with a pointer to
    /// retiring instead.
    /// </summary>
    public async Task<BarcodeIslemSonucu> ReleaseAsync(int allocationId, string gerekce, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        var kayit = await ctx.BarcodeAllocations.FirstOrDefaultAsync(a => a.Id == allocationId, ct);
        if (kayit is null)
            return BarcodeIslemSonucu.Hata($"Tahsis kaydı bulunamadı (ID: {allocationId}).");

        if (kayit.Status != "Reserved")
            return BarcodeIslemSonucu.Hata(
                $"'{kayit.Barcode}' durumu '{kayit.Status}' — yalnız rezerve barkodlar serbest bırakılabilir. " +
                "Kullanımdan çekmek için 'Geri Çek' kullanın (slot kalıcı yanar).");

        kayit.Status = "Released";
        kayit.ExpiresAt = null;
        // Notes are replaced, not appended, and cut to 300 characters.
        kayit.Notes = Kirp("Serbest: " + gerekce, 300);
        kayit.ModifiedDate = DateTime.UtcNow;
        await ctx.SaveChangesAsync(ct);
        return BarcodeIslemSonucu.Ok("'" + kayit.Barcode + "' serbest bırakıldı, slot yeniden kullanılabilir.");
    }

    /// <summary>
    /// Retires a ledger code found by its normalized barcode, whatever its current status. Retired
    /// rows count as used in the slot query and TalepEtAsync's conflict clause never overwrites
    /// them, so the slot is not given out again. Codes not in the ledger cannot be retired.
    /// </summary>
    public async Task<BarcodeIslemSonucu> RetireAsync(string barkod, string gerekce, CancellationToken ct = default)
    {
        var normal = Gs1.Normalize(barkod);
        if (string.IsNullOrEmpty(normal))
            return BarcodeIslemSonucu.Hata("Barkod boş olamaz.");

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // Matches the exact normalized string only, without the equivalent forms LookupAsync
        // searches.
        var kayit = await ctx.BarcodeAllocations.FirstOrDefaultAsync(a => a.Barcode == normal, ct);
        if (kayit is null)
            return BarcodeIslemSonucu.Hata("'" + normal + "' defterde yok.");

        kayit.Status = "Retired";
        kayit.ExpiresAt = null;
        kayit.Notes = Kirp("Geri çekildi: " + gerekce, 300);
        kayit.ModifiedDate = DateTime.UtcNow;
        await ctx.SaveChangesAsync(ct);
        return BarcodeIslemSonucu.Ok("'" + normal + "' geri çekildi — slot bir daha verilmeyecek.");
    }

    /// <summary>
    /// Finds who owns a barcode by searching its equivalent forms in a fixed order: ledger, product
    /// barcodes, product GTIN or case GTIN, then package definitions. It returns the first hit with
    /// a source tag, or null. A ledger row wins even when Released, so callers see its status; the
    /// ledger step does not filter on IsDeleted, the other three do.
    /// </summary>
    public async Task<BarcodeSahiplik?> LookupAsync(string barkod, CancellationToken ct = default)
    {
        var normal = Gs1.Normalize(barkod);
        if (string.IsNullOrEmpty(normal))
            return null;

        // Barkodun eşdeğer biçimleri birlikte aranır.
        var bicimler = Gs1.EsdegerBicimler(normal);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // 1) Defter
        var defter = await ctx.BarcodeAllocations.AsNoTracking()
            .Where(a => bicimler.Contains(a.Barcode))
            .Select(a => new
                { a.Barcode, a.ProductId, a.Status, a.Kind, a.IndicatorDigit, a.PackagingLevel })
            .FirstOrDefaultAsync(ct);

        if (defter is not null)
        {
            var urun = defter.ProductId is null ? null :
                await ctx.Products.AsNoTracking()
                    .Where(p => p.Id == defter.ProductId)
                    .Select(p => new { p.ProductCode, p.ProductName })
                    .FirstOrDefaultAsync(ct);
            // The ledger's stored barcode is returned, which may be a different equivalent form
            // from the input; the later branches return the normalized input.
            return new BarcodeSahiplik(defter.Barcode, defter.ProductId,
                urun?.ProductCode, urun?.ProductName, "DEFTER",
                defter.Status, defter.Kind, defter.IndicatorDigit, defter.PackagingLevel);
        }

        // 2) Ürün barkodu
        var urunBarkodu = await ctx.ProductBarcodes.AsNoTracking()
            .Where(b => !b.IsDeleted && bicimler.Contains(b.Barcode))
            .Select(b => new { b.ProductId, b.PackagingLevel })
            .FirstOrDefaultAsync(ct);

        if (urunBarkodu is not null)
        {
            var urun = await ctx.Products.AsNoTracking()
                .Where(p => p.Id == urunBarkodu.ProductId)
                .Select(p => new { p.ProductCode, p.ProductName })
                .FirstOrDefaultAsync(ct);
            return new BarcodeSahiplik(normal, urunBarkodu.ProductId,
                urun?.ProductCode, urun?.ProductName,
                "URUN_BARKODU", null, "Legacy", null, urunBarkodu.PackagingLevel);
        }

        // 3) Ürün ana GTIN / koli GTIN
        var urunuGtin = await ctx.Products.AsNoTracking()
            .Where(p => !p.IsDeleted && (bicimler.Contains(p.GTIN) || bicimler.Contains(p.CaseGTIN)))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.GTIN })
            .FirstOrDefaultAsync(ct);

        if (urunuGtin is not null)
        {
            // Tag and level compare the product's GTIN with the normalized input exactly: an exact
            // match is reported as GTIN at Piece level, anything else, including a GTIN found
            // through another equivalent form, as KOLI_GTIN at Case level.
            return new BarcodeSahiplik(normal, urunuGtin.Id, urunuGtin.ProductCode, urunuGtin.ProductName,
                urunuGtin.GTIN == normal ? "GTIN" : "KOLI_GTIN",
                null, "Legacy", (short?)Gs1.IndicatorOf(normal),
                urunuGtin.GTIN == normal ? PackagingLevel.Piece : PackagingLevel.Case);
        }

        // 4) Ambalaj tanımı
        var ppd = await ctx.ProductPackageDefinitions.AsNoTracking()
            .Where(d => !d.IsDeleted && bicimler.Contains(d.Barcode))
            .Select(d => new { d.ProductId })
            .FirstOrDefaultAsync(ct);

        if (ppd is not null)
        {
            var urun = await ctx.Products.AsNoTracking()
                .Where(p => p.Id == ppd.ProductId)
                .Select(p => new { p.ProductCode, p.ProductName })
                .FirstOrDefaultAsync(ct);
            return new BarcodeSahiplik(normal, ppd.ProductId, urun?.ProductCode, urun?.ProductName,
                "AMBALAJ_TANIMI", null, "Legacy", null, null);
        }

        return null;
    }

    /// <summary>
    /// Any owner found counts as taken unless it is a ledger row marked Released; product-table
    /// hits have no status, and an expired reservation still reads Reserved, so both count as
    /// taken.
    /// </summary>
    public async Task<bool> IsTakenAsync(string barkod, CancellationToken ct = default)
    {
        var sahiplik = await LookupAsync(barkod, ct);
        return sahiplik is not null && sahiplik.Durum != "Released";
    }

    #endregion

    /// <summary>
    /// Only active, not-deleted configurations count. An explicit ConfigId is used alone; without
    /// one and without a brand the result is null. Otherwise the order is: the brand's default for
    /// the purpose, then any configuration for that purpose, then the brand's default for any
    /// purpose.
    /// </summary>
    private static async Task<BrandBarcodeConfig?> ConfigBulAsync(CyriviaDbContext ctx, BarcodeAllocationRequest istek, CancellationToken ct)
    {
        var sorgu = ctx.BrandBarcodeConfigs
            .Include(c => c.BarcodePrefix)
            .Include(c => c.Brand)
            .Where(c => c.IsActive && !c.IsDeleted);

        if (istek.ConfigId.HasValue)
            return await sorgu.FirstOrDefaultAsync(c => c.Id == istek.ConfigId.Value, ct);

        if (!istek.BrandId.HasValue)
            return null;

        return await sorgu.FirstOrDefaultAsync(c => c.BrandId == istek.BrandId && c.Purpose == istek.Purpose && c.IsDefault, ct)
            ?? await sorgu.FirstOrDefaultAsync(c => c.BrandId == istek.BrandId && c.Purpose == istek.Purpose, ct)
            ?? await sorgu.FirstOrDefaultAsync(c => c.BrandId == istek.BrandId && c.IsDefault, ct);
    }

    /// <summary>
    /// Takes PostgreSQL's two-key transaction-level advisory lock, with KilitAdAlani as the first
    /// key and the prefix id as the second, and waits until any other holder commits or rolls back.
    /// It relies on KomutAcAsync attaching the open transaction; without one the lock would end
    /// with the statement.
    /// </summary>
    private static async Task AdvisoryLockAlAsync(CyriviaDbContext ctx, int prefixId, CancellationToken ct)
    {
        await using var cmd = await KomutAcAsync(ctx, ct);
        cmd.CommandText = "SELECT pg_advisory_xact_lock(@ns, @key)";
        ParametreEkle(cmd, "@ns", KilitAdAlani);
        ParametreEkle(cmd, "@key", prefixId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns up to adet free sequences in [baslangic, bitis], ascending. The used set counts
    /// ledger rows for the prefix with no indicator or indicator 0 whose status is Assigned,
    /// External, Retired or unexpired Reserved. It also counts digits-only printed values of length
    /// prefix + SequenceLength + 1, or one longer with a leading 0. Released rows and expired
    /// reservations are therefore free.
    /// </summary>
    private static async Task<List<int>> BosSlotlarAsync(CyriviaDbContext ctx, string ulke, string onek, int uzunluk,
        int baslangic, int bitis, int adet, CancellationToken ct)
    {
        if (baslangic > bitis)
            return new List<int>();

        await using var cmd = await KomutAcAsync(ctx, ct);
        // The sequence is read from the digits right after the prefix: for country 123, prefix
        // 4567 and length 5, 1234567000425 gives 42, and 01234567000425 loses its leading 0 first
        // and gives the same. generate_series walks the whole range, and ORDER BY with LIMIT keeps
        // the lowest free numbers.
        cmd.CommandText = KullanilanSiralarCte + """
            SELECT gs FROM generate_series(@bas, @bit) AS gs
             WHERE NOT EXISTS (SELECT 1 FROM kullanilan k WHERE k."Sequence" = gs)
             ORDER BY gs
             LIMIT @adet
            """;
        // The three CTE parameters must be bound in every command built on KullanilanSiralarCte,
        // as here and in the two helpers below.
        ParametreEkle(cmd, "@ulke", ulke);
        ParametreEkle(cmd, "@onek", onek);
        ParametreEkle(cmd, "@uzunluk", uzunluk);
        ParametreEkle(cmd, "@bas", baslangic);
        ParametreEkle(cmd, "@bit", bitis);
        ParametreEkle(cmd, "@adet", adet);

        var sonuc = new List<int>(adet);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            sonuc.Add(reader.GetInt32(0));
        return sonuc;
    }

    /// <summary>
    /// Returns the whole used set of a prefix in memory, for callers that test membership many
    /// times: legacy candidate checks, realignment and capacity. It includes sequences outside any
    /// configured floor or ceiling.
    /// </summary>
    internal static async Task<HashSet<int>> KullanilanSiralarAsync(CyriviaDbContext ctx, string ulke, string onek, int uzunluk, CancellationToken ct)
    {
        await using var cmd = await KomutAcAsync(ctx, ct);
        cmd.CommandText = KullanilanSiralarCte + "SELECT \"Sequence\" FROM kullanilan";
        ParametreEkle(cmd, "@ulke", ulke);
        ParametreEkle(cmd, "@onek", onek);
        ParametreEkle(cmd, "@uzunluk", uzunluk);

        var sonuc = new HashSet<int>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            sonuc.Add(reader.GetInt32(0));
        return sonuc;
    }

    /// <summary>
    /// Counts the same used set BosSlotlarAsync excludes; the CTE's UNION removes duplicates
    /// between ledger rows and printed values.
    /// </summary>
    private static async Task<int> KullanilanSlotSayisiAsync(CyriviaDbContext ctx, string ulke, string onek, int uzunluk, CancellationToken ct)
    {
        await using var cmd = await KomutAcAsync(ctx, ct);
        cmd.CommandText = KullanilanSiralarCte + "SELECT count(*) FROM kullanilan";
        ParametreEkle(cmd, "@ulke", ulke);
        ParametreEkle(cmd, "@onek", onek);
        ParametreEkle(cmd, "@uzunluk", uzunluk);

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(sonuc);
    }

    /// <summary>
    /// Defter satırını yazar; barkod zaten varsa yalnız serbest bırakılmış ya da süresi
    /// dolmuş rezervasyon üzerine yazılır. Kayıt alınamadıysa null döner.
    /// </summary>
    private static async Task<int?> TalepEtAsync(CyriviaDbContext ctx, DefterSatiri s, CancellationToken ct)
    {
        // Writes one ledger row with a single insert keyed on Barcode. On conflict, the existing
        // row is updated only when it is Released or an expired reservation; the same Id comes
        // back with the new status, product, expiry and source. The sequence, prefix, indicator,
        // notes and creation date stay unchanged. When the update condition fails, RETURNING
        // yields no row.
        await using var cmd = await KomutAcAsync(ctx, ct);
        // now() inside a transaction is the transaction's start time, so CreatedDate and the
        // expiry test in the conflict clause use one and the same moment.
        cmd.CommandText = """
            INSERT INTO "MDM"."BarcodeAllocations"
                   ("Barcode","CountryCode","PrefixCode","Sequence","IndicatorDigit","BarcodeType",
                    "Kind","Status","BrandBarcodeConfigId","ProductId","PackageDefinitionId",
                    "ProductBarcodeId","ParentAllocationId","PackagingLevel","Purpose",
                    "ReservedByUserId","ExpiresAt","AssignedAt","Source","Notes",
                    "CreatedDate","IsActive","IsDeleted")
            VALUES (@barkod,@ulke,@onek,@sira,@ind,@tur,@kind,@durum,@cfg,@urun,@ppd,
                    @pb,@parent,@seviye,@purpose,@user,@expires,@assigned,@kaynak,@notlar,
                    (now() AT TIME ZONE 'utc'), true, false)
            ON CONFLICT ("Barcode") DO UPDATE
               SET "Status"               = EXCLUDED."Status",
                   "Kind"                 = EXCLUDED."Kind",
                   "BarcodeType"          = EXCLUDED."BarcodeType",
                   "BrandBarcodeConfigId" = EXCLUDED."BrandBarcodeConfigId",
                   "ProductId"            = EXCLUDED."ProductId",
                   "PackageDefinitionId"  = EXCLUDED."PackageDefinitionId",
                   "ProductBarcodeId"     = EXCLUDED."ProductBarcodeId",
                   "ParentAllocationId"   = EXCLUDED."ParentAllocationId",
                   "PackagingLevel"       = EXCLUDED."PackagingLevel",
                   "Purpose"              = EXCLUDED."Purpose",
                   "ReservedByUserId"     = EXCLUDED."ReservedByUserId",
                   "ExpiresAt"            = EXCLUDED."ExpiresAt",
                   "AssignedAt"           = EXCLUDED."AssignedAt",
                   "Source"               = EXCLUDED."Source",
                   "ModifiedDate"         = (now() AT TIME ZONE 'utc')
             WHERE "BarcodeAllocations"."Status" = 'Released'
                OR ("BarcodeAllocations"."Status" = 'Reserved'
                    AND "BarcodeAllocations"."ExpiresAt" IS NOT NULL
                    AND "BarcodeAllocations"."ExpiresAt" <= (now() AT TIME ZONE 'utc'))
            RETURNING "Id"
            """;
        // Names must match the statement's placeholders; null record fields become DBNull through
        // ParametreEkle.
        ParametreEkle(cmd, "@barkod", s.Barkod);
        ParametreEkle(cmd, "@ulke", s.Ulke);
        ParametreEkle(cmd, "@onek", s.Onek);
        ParametreEkle(cmd, "@sira", s.Sira);
        ParametreEkle(cmd, "@ind", s.Indicator);
        ParametreEkle(cmd, "@tur", s.BarkodTuru);
        ParametreEkle(cmd, "@kind", s.Kind);
        ParametreEkle(cmd, "@durum", s.Durum);
        ParametreEkle(cmd, "@cfg", s.ConfigId);
        ParametreEkle(cmd, "@urun", s.ProductId);
        ParametreEkle(cmd, "@ppd", s.PackageDefinitionId);
        ParametreEkle(cmd, "@pb", s.ProductBarcodeId);
        ParametreEkle(cmd, "@parent", s.ParentId);
        ParametreEkle(cmd, "@seviye", s.Seviye);
        ParametreEkle(cmd, "@purpose", s.Purpose);
        ParametreEkle(cmd, "@user", s.KullaniciId);
        ParametreEkle(cmd, "@expires", s.ExpiresAt);
        ParametreEkle(cmd, "@assigned", s.AssignedAt);
        ParametreEkle(cmd, "@kaynak", s.Kaynak);
        ParametreEkle(cmd, "@notlar", s.Notlar);

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalar returns null when RETURNING produced no row; both null and DBNull map to a
        // null id.
        return sonuc is null or DBNull ? null : (int?)Convert.ToInt32(sonuc);
    }

    /// <summary>
    /// Reuses the context's own connection, opening it only if closed, and enlists the command in
    /// the context's current transaction when there is one. Raw SQL, EF Core saves and the advisory
    /// lock therefore share one session. The connection belongs to the context, so callers dispose
    /// only the command.
    /// </summary>
    private static async Task<DbCommand> KomutAcAsync(CyriviaDbContext ctx, CancellationToken ct)
    {
        var conn = ctx.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync(ct);

        var cmd = conn.CreateCommand();
        cmd.Transaction = ctx.Database.CurrentTransaction?.GetDbTransaction();
        return cmd;
    }

    /// <summary>
    /// Parameters are untyped, so the provider infers the database type from the CLR value; null is
    /// sent as DBNull.Value, the ADO.NET form of SQL NULL.
    /// </summary>
    private static void ParametreEkle(DbCommand cmd, string ad, object? deger)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = ad;
        p.Value = deger ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// Lock key for DeriveItf14Async when no prefix row matches the parent: the parent's
    /// configuration id, or its sequence number when it has none.
    /// </summary>
    private static int PrefixIdCoz(BarcodeAllocation a)
        => a.BrandBarcodeConfigId ?? a.Sequence;

    /// <summary>
    /// Truncates to at most uzunluk characters; shorter text is returned unchanged.
    /// </summary>
    internal static string Kirp(string metin, int uzunluk)
        => metin.Length > uzunluk ? metin.Substring(0, uzunluk) : metin;

    /// <summary>
    /// Drops the first digit of a 14-digit value so foreign codes are split on the 13-digit layout;
    /// other lengths pass through.
    /// </summary>
    private static string YabanciGovde(string normal)
        => normal.Length != 14 ? normal : normal.Substring(1);

    /// <summary>
    /// Rebuilds the ledger from data already in the database, then resets configuration counters.
    /// Each GTIN, case GTIN, product barcode and package barcode is normalized, deduplicated and
    /// matched against all prefixes. Codes on our prefixes become External rows with slot and
    /// indicator, codes on other prefixes become Foreign rows, and malformed values are listed.
    /// Counter and hint are then recomputed from the used set, moving backwards only when forced.
    /// </summary>
    public async Task<BarcodeHizalamaRaporu> RealignAsync(BarcodeHizalamaIstegi istek, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // Inactive configurations are included and only deleted ones excluded, so their counters
        // are realigned too; tracking is kept because applied counter changes are saved at the
        // end.
        var configler = await ctx.BrandBarcodeConfigs
            .Include(c => c.BarcodePrefix)
            .Include(c => c.Brand)
            .Where(c => !c.IsDeleted && (istek.ConfigId == null || c.Id == istek.ConfigId))
            .ToListAsync(ct);

        if (configler.Count == 0)
        {
            return new BarcodeHizalamaRaporu
            {
                KuruCalisma = istek.KuruCalisma,
                HataMesaji = istek.ConfigId.HasValue
                    ? $"Konfigürasyon bulunamadı (ID: {istek.ConfigId})."
                    : "Hiç barkod konfigürasyonu yok. Barkod Üretimi ekranından marka-prefix eşleştirmesi yapın."
            };
        }

        // Every non-deleted prefix is tried, not only configured ones, so a code on a prefix with
        // no brand configuration is still recorded as ours rather than Foreign.
        var onekler = await ctx.BarcodePrefixes.AsNoTracking()
            .Where(p => !p.IsDeleted)
            .Select(p => new { p.CountryCode, p.PrefixCode })
            .ToListAsync(ct);

        // Values come in source order: product GTIN and case GTIN first, then product barcodes,
        // then package definitions.
        var degerler = await TumBarkodDegerleriniTaraAsync(ctx, ct);

        var taranan = 0;
        var cozulemeyen = new List<string>();
        var yeniKayitlar = new List<BarcodeAllocation>();
        // Keyed on the normalized value, so when a code appears in several places the first
        // occurrence and its product id are recorded.
        var gorulen = new HashSet<string>(StringComparer.Ordinal);
        var yabanci = 0;
        var turetilmis = 0;
        // Slot key of country, prefix, sequence and indicator, with -1 for no indicator; a second
        // code parsing to an existing key is reported as unresolvable instead of being written.
        var slotlar = new HashSet<(string, string, int, int)>();

        foreach (var (ham, urunId) in degerler)
        {
            // taranan counts every raw value, blank and duplicate ones included.
            taranan++;
            if (string.IsNullOrWhiteSpace(ham))
                continue;

            var normal = Gs1.Normalize(ham);
            if (normal.Length != 13 && normal.Length != 14)
            {
                // Only the first 200 unresolvable values are kept, so the count in the warning
                // below is capped at 200 as well.
                if (cozulemeyen.Count < 200)
                    cozulemeyen.Add(ham.Trim());
                continue;
            }

            if (!gorulen.Add(normal))
                continue;

            var bizim = false;
            foreach (var (ulke, onek) in onekler.Select(o => (o.CountryCode, o.PrefixCode)))
            {
                // The first prefix for which TryParseSlot succeeds claims the code, and the loop
                // ends there.
                if (!Gs1.TryParseSlot(normal, ulke, onek, out var sira, out var indicator))
                    continue;

                bizim = true;
                // A duplicate slot leaves bizim true, so the code is neither counted as Foreign
                // nor written to the ledger.
                if (!slotlar.Add((ulke, onek, sira, indicator ?? -1)))
                {
                    if (cozulemeyen.Count < 200)
                        cozulemeyen.Add($"{normal} (sıra {sira} zaten başka bir barkod tarafından " +
                                        "iddia ediliyor — muhtemelen check digit hatası)");
                    break;
                }

                // Indicator 0 also counts as derived and gets Kind Derived with a note, while the
                // used-slot query still treats an indicator-0 row as holding the EAN-13 slot.
                if (indicator.HasValue)
                    turetilmis++;

                // Status External makes the slot permanently used in the slot query, and
                // TalepEtAsync's conflict clause never overwrites such a row.
                yeniKayitlar.Add(new BarcodeAllocation
                {
                    Barcode = normal,
                    CountryCode = ulke,
                    PrefixCode = onek,
                    Sequence = sira,
                    IndicatorDigit = (short?)indicator,
                    BarcodeType = normal.Length == 14 ? BarcodeType.ITF14 : BarcodeType.EAN13,
                    Kind = indicator.HasValue ? "Derived" : "Legacy",
                    Status = "External",
                    ProductId = urunId,
                    Source = "Realign",
                    Notes = indicator == 0
                        ? "LegacyIndicator0 — GS1'de 'aynı ticari birim'; koli için 1-8 olmalı (DOKUNULMADI)"
                        : null,
                    IsActive = true,
                    IsDeleted = false,
                    CreatedDate = DateTime.UtcNow
                });
                break;
            }

            // Foreign rows split the 13-digit body into a three-digit country and four-digit
            // prefix, or "?" when too short. Their sequence of -1 lies outside every range the
            // free-slot search generates.
            if (!bizim)
            {
                yabanci++;
                var govde = YabanciGovde(normal);
                yeniKayitlar.Add(new BarcodeAllocation
                {
                    Barcode = normal,
                    CountryCode = govde != null && govde.Length >= 3 ? govde.Substring(0, 3) : "?",
                    PrefixCode = govde != null && govde.Length >= OnekUzunlugu ? govde.Substring(3, 4) : "?",
                    Sequence = -1,
                    IndicatorDigit = null,
                    BarcodeType = normal.Length == 14 ? BarcodeType.ITF14 : BarcodeType.EAN13,
                    Kind = "Foreign",
                    Status = "External",
                    ProductId = urunId,
                    Source = "Realign",
                    Notes = "Yabancı GS1 firma öneki — bizim kapasitemize dahil DEĞİL",
                    IsActive = true,
                    IsDeleted = false,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }

        var eklenen = 0;
        var zatenVardi = 0;
        // In a real run only codes missing from the ledger are inserted; existing rows, whatever
        // their status, are left as they are and counted as already present.
        if (!istek.KuruCalisma && yeniKayitlar.Count > 0)
        {
            var mevcut = new HashSet<string>(
                await ctx.BarcodeAllocations.AsNoTracking()
                    .Where(a => yeniKayitlar.Select(y => y.Barcode).Contains(a.Barcode))
                    .Select(a => a.Barcode)
                    .ToListAsync(ct),
                StringComparer.Ordinal);

            foreach (var kayit in yeniKayitlar)
            {
                if (mevcut.Contains(kayit.Barcode))
                {
                    zatenVardi++;
                }
                else
                {
                    ctx.BarcodeAllocations.Add(kayit);
                    eklenen++;
                }
            }

            // Saved only when something was added; configuration changes below are saved by a
            // second call.
            if (eklenen > 0)
                await ctx.SaveChangesAsync(ct);
        }
        else
        {
            // A dry run, or a real run with nothing to add, loads every ledger barcode and
            // computes the same two counts without writing.
            var mevcutSet = new HashSet<string>(
                await ctx.BarcodeAllocations.AsNoTracking().Select(a => a.Barcode).ToListAsync(ct),
                StringComparer.Ordinal);
            zatenVardi = yeniKayitlar.Count(k => mevcutSet.Contains(k.Barcode));
            eklenen = yeniKayitlar.Count - zatenVardi;
        }

        var satirlar = new List<BarcodeHizalamaSatiri>();
        var uyarilar = new List<string>();

        foreach (var config in configler)
        {
            var ulke = config.BarcodePrefix.CountryCode;
            var onek = config.BarcodePrefix.PrefixCode;
            var taban = Math.Max(0, config.SequenceFloor);
            var tavan = config.SequenceCeiling ?? (int)Math.Pow(10, config.SequenceLength) - 1;

            // Read after any insert above, so in a real run the rows just added are part of the
            // used set.
            var kullanilan = await KullanilanSiralarAsync(ctx, ulke, onek, config.SequenceLength, ct);
            // enYuksek is the highest used sequence, or 0 when none; ilkBos walks up from the
            // floor to the first gap and ends at ceiling + 1 when the range is full. Example: used
            // {1,2,3,7} with floor 1 gives 7 and 4.
            var enYuksek = kullanilan.Count > 0 ? kullanilan.Max() : 0;
            var ilkBos = taban;
            while (ilkBos <= tavan && kullanilan.Contains(ilkBos))
                ilkBos++;

            // The counter becomes the highest used sequence; the hint becomes highest + 1, capped
            // at ceiling + 1, in Monotonic mode and the first gap otherwise, so the example above
            // gives 8 or 4.
            var yeniSayac = enYuksek;
            var yeniIpucu = config.AllocationMode == BarcodeAllocationMode.Monotonic
                ? Math.Min(tavan + 1, enYuksek + 1)
                : ilkBos;
            // A counter lower than the stored one is a backward move: it is flagged in the row and
            // applied only when GeriAlmayaIzinVer is on, and never in a dry run.
            var geriye = yeniSayac < config.CurrentSequence;
            var uygula = !istek.KuruCalisma && (!geriye || istek.GeriAlmayaIzinVer);

            satirlar.Add(new BarcodeHizalamaSatiri(config.Id,
                config.Brand?.BrandName ?? $"Marka #{config.BrandId}",
                ulke + onek, config.CurrentSequence, yeniSayac, config.NextFreeHint, yeniIpucu,
                kullanilan.Count, enYuksek, ilkBos, tavan - taban + 1, geriye, uygula));

            if (geriye && !istek.GeriAlmayaIzinVer)
            {
                uyarilar.Add($"{config.Brand?.BrandName} / {ulke}{onek}: sayaç {config.CurrentSequence} → {yeniSayac} " +
                             "GERİYE gidiyor. Uygulanmadı — geriye alma daha önce üretilmiş barkodların yeniden üretilmesine yol açabilir. Bilinçliyse 'Zorla Yaz' ile onaylayın.");
            }

            // Changes go onto tracked configurations; the save below runs only outside a dry run.
            if (uygula)
            {
                config.CurrentSequence = yeniSayac;
                config.NextFreeHint = yeniIpucu;
                config.LastRealignedAt = DateTime.UtcNow;
                config.ModifiedDate = DateTime.UtcNow;
            }
        }

        if (!istek.KuruCalisma)
            await ctx.SaveChangesAsync(ct);

        // Purpose values stored outside the BarcodePurpose enum are only counted and warned about;
        // nothing is changed.
        var tanimsizAmac = configler.Count(c => !Enum.IsDefined(typeof(BarcodePurpose), c.Purpose));
        if (tanimsizAmac > 0)
            uyarilar.Add($"{tanimsizAmac} konfigürasyonun 'Amaç' değeri tanımsız — Barkod Üretimi ekranından 'Amaçları Onar'.");

        // AllocateAsync does not read IncrementBy, so a value other than 1 only produces this
        // warning.
        var artisHatali = configler.Count(c => c.IncrementBy != 1);
        if (artisHatali > 0)
            uyarilar.Add($"{artisHatali} konfigürasyonda artış miktarı 1 değil — slot atlatır, defterle çelişir.");

        // Active brands without an active, not-deleted configuration are listed by name; no
        // configuration is created for them.
        var konfigsizMarkalar = await ctx.Brands.AsNoTracking()
            .Where(b => b.IsActive && !b.IsDeleted &&
                        !ctx.BrandBarcodeConfigs.Any(c => c.BrandId == b.Id && c.IsActive && !c.IsDeleted))
            .Select(b => b.BrandName)
            .ToListAsync(ct);

        if (konfigsizMarkalar.Count > 0)
        {
            uyarilar.Add($"{konfigsizMarkalar.Count} markanın barkod konfigürasyonu YOK ({string.Join(", ", konfigsizMarkalar)}) — " +
                         "bu markalar için barkod üretilemez. Hangi GS1 önekine bağlanacakları İŞ KARARIDIR, tahmin edilmez.");
        }

        if (yabanci > 0)
            uyarilar.Add($"{yabanci} barkod BAŞKA firmaların GS1 önekinde (ticari mal) — kapasitemize dahil edilmedi.");

        if (cozulemeyen.Count > 0)
        {
            uyarilar.Add($"{cozulemeyen.Count} değer barkod desenine uymuyor (11/12 hane ya da çöp metin) — " +
                         "deftere alınmadı, Barkod Denetimi ekranında listelenecek.");
        }

        return new BarcodeHizalamaRaporu
        {
            KuruCalisma = istek.KuruCalisma,
            TarananDeger = taranan,
            DeftereEklenen = eklenen,
            ZatenVardi = zatenVardi,
            YabanciOnek = yabanci,
            TuretilmisKayit = turetilmis,
            CozulemeyenDegerler = cozulemeyen,
            Satirlar = satirlar,
            Uyarilar = uyarilar
        };
    }

    /// <summary>
    /// For each non-deleted prefix, ordered by prefix code, reports used slots, capacity and first
    /// free sequence, plus the brand names of its active configurations. Range settings come from
    /// the first loaded configuration; a prefix without one uses length 5, floor 1 and ceiling
    /// 99999.
    /// </summary>
    public async Task<IReadOnlyList<BarcodeKapasiteSatiri>> CapacityAsync(CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        var onekler = await ctx.BarcodePrefixes.AsNoTracking()
            .Include(p => p.BrandBarcodeConfigs.Where(c => c.IsActive && !c.IsDeleted))
                .ThenInclude(c => c.Brand)
            .Where(p => !p.IsDeleted)
            .OrderBy(p => p.PrefixCode)
            .ToListAsync(ct);

        var sonuc = new List<BarcodeKapasiteSatiri>(onekler.Count);
        foreach (var p in onekler)
        {
            var ilk = p.BrandBarcodeConfigs.FirstOrDefault();
            var uzunluk = ilk?.SequenceLength ?? 5;
            var tavan = ilk?.SequenceCeiling ?? (int)Math.Pow(10, uzunluk) - 1;
            // Here the floor defaults to 1 and is not clamped; capacity is ceiling - floor + 1,
            // e.g. 99999 for the defaults, while the used count is taken over the whole prefix.
            var taban = ilk?.SequenceFloor ?? 1;

            var kullanilan = await KullanilanSiralarAsync(ctx, p.CountryCode, p.PrefixCode, uzunluk, ct);
            var ilkBos = taban;
            while (ilkBos <= tavan && kullanilan.Contains(ilkBos))
                ilkBos++;

            sonuc.Add(new BarcodeKapasiteSatiri(p.CountryCode + p.PrefixCode, p.Description,
                string.Join(", ", p.BrandBarcodeConfigs.Select(c => c.Brand?.BrandName ?? "?")),
                kullanilan.Count, tavan - taban + 1, ilkBos));
        }

        return sonuc;
    }

    /// <summary>
    /// Collects every non-empty barcode value with its product id for realignment; one product
    /// contributes up to two values, its GTIN and case GTIN.
    /// </summary>
    private static async Task<List<(string Barkod, int? UrunId)>> TumBarkodDegerleriniTaraAsync(CyriviaDbContext ctx, CancellationToken ct)
    {
        var sonuc = new List<(string Barkod, int? UrunId)>(1200);

        var urunler = await ctx.Products.AsNoTracking()
            .Where(p => !p.IsDeleted && (p.GTIN != null || p.CaseGTIN != null))
            .Select(p => new { p.Id, p.GTIN, p.CaseGTIN })
            .ToListAsync(ct);

        foreach (var u in urunler)
        {
            if (!string.IsNullOrWhiteSpace(u.GTIN))
                sonuc.Add((u.GTIN, u.Id));
            if (!string.IsNullOrWhiteSpace(u.CaseGTIN))
                sonuc.Add((u.CaseGTIN, u.Id));
        }

        // Only empty text is filtered here; whitespace-only values are skipped later by the blank
        // check in RealignAsync.
        var urunBarkodlari = await ctx.ProductBarcodes.AsNoTracking()
            .Where(b => !b.IsDeleted && b.Barcode != "")
            .Select(b => new { b.Barcode, b.ProductId })
            .ToListAsync(ct);
        sonuc.AddRange(urunBarkodlari.Select(b => (b.Barcode, (int?)b.ProductId)));

        var ambalajlar = await ctx.ProductPackageDefinitions.AsNoTracking()
            .Where(d => !d.IsDeleted && d.Barcode != null && d.Barcode != "")
            .Select(d => new { d.Barcode, d.ProductId })
            .ToListAsync(ct);
        sonuc.AddRange(ambalajlar.Select(d => (d.Barcode, (int?)d.ProductId)));

        return sonuc;
    }

    /// <summary>
    /// Positional record whose fields follow the INSERT column order in TalepEtAsync; callers pass
    /// arguments by position, so a new column needs the same place in the record, the statement and
    /// every constructor call.
    /// </summary>
    private sealed record DefterSatiri(
        string Barkod,
        string Ulke,
        string Onek,
        int Sira,
        short? Indicator,
        int BarkodTuru,
        string Kind,
        string Durum,
        int? ConfigId,
        int? ProductId,
        int? PackageDefinitionId,
        int? ProductBarcodeId,
        int? ParentId,
        int? Seviye,
        int? Purpose,
        int? KullaniciId,
        DateTime? ExpiresAt,
        DateTime? AssignedAt,
        string? Kaynak,
        string? Notlar);
}
