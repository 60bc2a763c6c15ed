/*
 * Builds a complete demo production chain in stages and records every created record's Id in a
 * manifest. It stops at once if a stored manifest already exists. It then resolves and checks all
 * prerequisites: warehouses, products, the semi-finished product's recipe, a packaging recipe,
 * users, shifts and a schema column. After that it runs a stock count that creates raw-material
 * lots, adds recipe process steps, a production line, production orders, material requests,
 * batches with handoffs and packaging orders. Each stage has its own try block, and any failure
 * goes to DurAsync with the stage name and the manifest built so far. Services share one DI scope,
 * while direct data access uses short-lived contexts from the factory.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Infrastructure.Services.Admin;

public partial class DemoUretimSeeder : IDemoUretimSeeder
{
    /// <summary>
    /// Returns Success with a report of counts and notes, or Failure with a message when a manifest
    /// already exists or a prerequisite is missing. Otherwise it returns whatever DurAsync produces
    /// when a stage throws.
    /// </summary>
    public async Task<Result<DemoUretimRapor>> UretAsync(CancellationToken ct = default)
    {
        // The manifest is created before any try block, so every DurAsync call receives this same
        // instance along with all the Ids added up to that point. Olusturma holds local time in
        // round-trip "o" format.
        var manifest = new DemoManifest { Olusturma = DateTime.Now.ToString("o") };
        var rapor = new DemoUretimRapor();
        // One scope supplies all five services, and it is disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var sp = scope.ServiceProvider;
        var sayimService = sp.GetRequiredService<IStockCountService>();
        var emirService = sp.GetRequiredService<IProductionOrderService>();
        var transferService = sp.GetRequiredService<IStockTransferService>();
        var teslimService = sp.GetRequiredService<IWarehouseReceivingService>();
        var paketlemeService = sp.GetRequiredService<IPackagingOrderService>();

        // These locals are declared outside the first try so later stages can use them. Each path
        // out of that try either assigns them or returns, which keeps them definitely assigned.
        int anaDepoId, uretimDepoId, uretimLokasyonId, yarimamulId, yarimamulUnitId;
        int operatorId, depoKullaniciId, mamulDepoId, paketBomId, bomId, rafOmru;
        int sayimId, hatId;
        int? paketWcId;
        decimal? rafMaliyet;
        decimal bomBatch;
        string yarimamulTipi, operatorAd;
        Dictionary<string, int> vardiyalar;
        List<(int Bilesen, decimal Miktar, int BirimId, int BomDetayId)> adimSiralama;

        try
        {
            // This context serves only the prerequisite block and is disposed at the end of that
            // try.
            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            // Manifest sağlamlık denetimi: manifest sağlıklı okunamıyorsa mevcut
            // demo canlı sayılır ve üretim durdurulur (eski Id'ler ezilmesin).
            if (await ManifestHamAsync(db, ct) != null)
            {
                // Both branches return Failure. Generation continues only when ManifestHamAsync
                // finds no stored manifest at all.
                if (await ManifestOkuAsync(db, ct) != null)
                    return Result<DemoUretimRapor>.Failure(
                        "Demo verisi ZATEN üretilmiş (#DEMO-UE01). Yeniden üretmek için önce SİL çalıştırın.");
                return Result<DemoUretimRapor>.Failure(
                    "Demo manifesti (Seed.Demo.Uretim.v1) ÇÖZÜMLENEMEDİ — üretim DURDURULDU. "
                    + "Yeni manifest eskisini ezseydi ilk setin Id'leri kaybolur ve o kayıtlar "
                    + "bir daha temizlenemezdi. Ayar satırını elle onarın veya "
                    + "(kayıtları elle temizledikten sonra) silin.");
            }

            // ── ÖN KOŞULLAR (seed-time çözümleme; Id'ler demoya sabitlenir) ──
            var anaDepo = await db.Warehouses
                .FirstOrDefaultAsync(w => w.WarehouseCode == AnaDepoKodu && !w.IsDeleted, ct);
            // Each Eksik return in this block comes before the main-warehouse flag is saved, so a
            // missing prerequisite ends the run with nothing written.
            if (anaDepo == null)
                return Eksik("Ana depo bulunamadı (kod 0001).");
            anaDepoId = anaDepo.Id;

            var uretimDepo = await db.Warehouses
                .FirstOrDefaultAsync(w => w.WarehouseCode == UretimDepoKodu && !w.IsDeleted, ct);
            if (uretimDepo == null)
                return Eksik("Üretim ara deposu bulunamadı (kod URT-ARA).");
            uretimDepoId = uretimDepo.Id;
            // Takes the active location with the lowest Id. Batches are placed there, and it
            // becomes the request target location when requests go to this warehouse.
            var uretimLokasyonu = await db.WarehouseLocations
                .Where(l => l.WarehouseId == uretimDepo.Id && l.IsActive && !l.IsDeleted)
                .OrderBy(l => l.Id).FirstOrDefaultAsync(ct);
            if (uretimLokasyonu == null)
                return Eksik("URT-ARA deposunda aktif lokasyon yok.");
            uretimLokasyonId = uretimLokasyonu.Id;

            var urunler = await db.Products
                .Where(p => DemoUrunKodlari.Contains(p.ProductCode) && !p.IsDeleted)
                .ToListAsync(ct);
            // Lists each required code that has no loaded product. For example, if three codes are
            // required and two are found, the message names only the third.
            var eksikler = DemoUrunKodlari.Where(k => urunler.All(u => u.ProductCode != k)).ToList();
            if (eksikler.Count > 0)
                return Eksik("Demo ürünleri eksik: " + string.Join(", ", eksikler));
            // manifest.Urun starts with the required products, then adds any extra demo products
            // that exist. Missing extra codes are skipped silently rather than stopping the run.
            manifest.Urun = urunler.Select(u => u.Id).ToList();
            manifest.Urun.AddRange(await db.Products
                .Where(p => EkDemoUrunKodlari.Contains(p.ProductCode) && !p.IsDeleted)
                .Select(p => p.Id).ToListAsync(ct));

            // Üretim emrinin mamulü: emirde özellikle bu ürünün reçetesi aranıyor.
            var dokme = urunler.First(u => u.ProductCode == KodDokme);
            yarimamulId = dokme.Id;
            yarimamulUnitId = dokme.BaseUnitId;
            yarimamulTipi = dokme.ProductType;
            // A product without ShelfLifeDays falls back to VarsayilanRafOmru. The value later
            // sets each batch's expiry date.
            rafOmru = dokme.ShelfLifeDays ?? VarsayilanRafOmru;
            // May be null. It is used only if it is greater than zero, when a handoff's unit cost
            // is filled in.
            rafMaliyet = dokme.StandardCost;

            // ── EMRE-YM-YUFKA REÇETESİ — Standard tipli reçete öncelikli
            var bom = await db.BillOfMaterials
                .Include(b => b.Details)
                .Where(b => b.ProductId == dokme.Id && b.IsActive && !b.IsDeleted)
                .OrderByDescending(b => b.BOMType == "Standard")
                .ThenBy(b => b.Id).FirstOrDefaultAsync(ct);
            if (bom == null)
                return Eksik("EMRE-YM-YUFKA için aktif reçete yok.");
            bomId = bom.Id;
            bomBatch = bom.BatchSize;

            // Miktar includes scrap: Quantity 10 with ScrapPercentage 5 gives 10 × 1.05 = 10.5.
            // ItemSequence fixes the order of lines in every production order.
            adimSiralama = bom.Details
                .Where(d => !d.IsDeleted)
                .OrderBy(d => d.ItemSequence)
                .Select(d => (Bilesen: d.ComponentProductId, Miktar: d.Quantity * (1m + d.ScrapPercentage / 100m), BirimId: d.UnitId, BomDetayId: d.Id))
                .ToList();
            if (adimSiralama.Count == 0)
                return Eksik("Reçetede bileşen satırı yok.");

            // ── PAKETLEME REÇETESİ — EMRE-YM-YUFKA'yı bileşen olarak kullanan,
            // çıktı (BOMOutput) satırı olan aktif Packaging tipli reçete.
            var paketlemeBom = await db.BillOfMaterials
                .Include(b => b.Outputs)
                .Where(b => b.BOMType == "Packaging" && b.IsActive && !b.IsDeleted
                            && b.Details.Any(d => !d.IsDeleted && d.ComponentProductId == dokme.Id))
                .OrderBy(b => b.Id).FirstOrDefaultAsync(ct);
            if (paketlemeBom == null)
                return Eksik("EMRE-YM-YUFKA bileşenli PAKETLEME (Packaging) reçetesi yok — mamul üretilemez.");
            if (!paketlemeBom.Outputs.Any(o => !o.IsDeleted))
                return Eksik("'" + paketlemeBom.BOMCode + "' paketleme reçetesinde çıktı (mamul) satırı yok.");
            paketBomId = paketlemeBom.Id;
            var cikisUrunIdleri = paketlemeBom.Outputs
                .Where(o => !o.IsDeleted).Select(o => o.ProductId).ToList();

            // Koli TANIMLI paketleme mamulleri (tanım var ≠ bu reçetede kullanılan).
            // Tanımı olmayan / ambalaj malzemesi eksik mamuller rapora not düşülür.
            var koliTanimliUrunler = await db.ProductPackageDefinitions.AsNoTracking()
                .Where(d => !d.IsDeleted && d.IsActive && cikisUrunIdleri.Contains(d.ProductId)
                            && d.PackageTypeUnit.UnitCode == "KOL"
                            && d.PackagingMaterialProductId != null)
                .Select(d => d.ProductId).Distinct().ToListAsync(ct);
            // Output products without a matching definition only produce a report note; generation
            // goes on.
            var koliTanimsizDemoUrunler = await db.Products.AsNoTracking()
                .Where(p => cikisUrunIdleri.Contains(p.Id) && !koliTanimliUrunler.Contains(p.Id))
                .Select(p => p.ProductCode).ToListAsync(ct);
            if (koliTanimsizDemoUrunler.Count > 0)
                rapor.Notlar.Add("Koli (KOL) tanımı/ambalaj malzemesi olmayan mamul: "
                                 + string.Join(", ", koliTanimsizDemoUrunler)
                                 + " — tamamlamada bu mamulün AMBALAJI DÜŞMEZ (servis sessizce atlar).");

            // Tablo yields the table name for PackagingOrderLine, and KolonVarMiAsync checks it in
            // the live database. A missing column ends the run before any write.
            var pkLineTable = Tablo(db, typeof(CYRIVIA.Domain.Entities.Production.PackagingOrderLine));
            if (!await KolonVarMiAsync(db, pkLineTable, "PackageDefinitionId", ct))
                return Eksik(
                    pkLineTable + ".PackageDefinitionId kolonu canlı veritabanında YOK — "
                    + "paketleme emri oluşturulamaz. Şema DDL'i uygulanmadan demo kurulamaz: "
                    + "masaüstünü güncel sürümle bir kez açıp yeniden deneyin.");

            // İş merkezi: Type=Packaging tercih (aktif yoksa null kalır, yalnız uyarılır).
            paketWcId = await db.WorkCenters
                .Where(w => w.IsActive && !w.IsDeleted && w.Type == WorkCenterType.Packaging)
                .OrderBy(w => w.Id)
                .Select(w => (int?)w.Id)
                .FirstOrDefaultAsync(ct);
            if (!paketWcId.HasValue)
                rapor.Notlar.Add("Paketleme tipli iş merkezi bulunamadı — paketleme emirlerinde "
                                 + "'İş Merkezi' boş kaldı; masaüstünden Tamamla demeden önce "
                                 + "Düzenle'den seçilmeli.");

            // ── KULLANICILAR ──
            var uretimKullanici = await db.Users
                .FirstOrDefaultAsync(u => u.Username == "uretim1" && !u.IsDeleted, ct);
            if (uretimKullanici == null)
                return Eksik("Operatör kullanıcı 'uretim1' bulunamadı.");
            operatorId = uretimKullanici.Id;
            operatorAd = uretimKullanici.FullName;
            var depoKullanici = await db.Users
                .FirstOrDefaultAsync(u => u.Username == "depo1" && !u.IsDeleted, ct);
            if (depoKullanici == null)
                return Eksik("Depo kullanıcısı 'depo1' bulunamadı.");
            depoKullaniciId = depoKullanici.Id;

            // ── VARDİYALAR (seed-time) ──
            vardiyalar = await db.ShiftDefinitions.Where(s => !s.IsDeleted && s.IsActive).ToDictionaryAsync(s => s.ShiftCode, s => s.Id, ct);
            // Every shift code used by production and packaging plans must exist. Because later
            // lookups index this dictionary directly, only the first missing code is reported.
            var gerekliVardiyalar = Planlar.Select(p => p.VardiyaKodu).Concat(PaketPlanlari.Select(p => p.VardiyaKodu));
            foreach (var k in gerekliVardiyalar.Distinct())
                if (!vardiyalar.ContainsKey(k))
                    return Eksik("Vardiya bulunamadı: " + k);

            // ── ANA DEPO BAYRAĞI (malzeme talebi "Ana Depo" tanımını zorunlu kılıyor);
            //     SİL bayrağı geri alır.
            if (!await db.Warehouses.AnyAsync(w => w.IsMainWarehouse && !w.IsDeleted, ct))
            {
                // anaDepo was loaded with tracking by this context, so SaveChangesAsync persists
                // the flag change.
                anaDepo.IsMainWarehouse = true;
                await db.SaveChangesAsync(ct);
                manifest.AnaDepo = anaDepo.Id;
                rapor.Notlar.Add("'" + anaDepo.WarehouseName + "' ANA DEPO olarak işaretlendi "
                                 + "(malzeme talebi bunu zorunlu kılıyor); SİL bu bayrağı geri alır.");
            }

            // Paketleme mamul hedefi: Mamul deposu (ana depo öncelikli); yoksa ana depo.
            mamulDepoId = await db.Warehouses.AsNoTracking()
                .Where(w => w.IsActive && !w.IsVirtual && w.WarehouseType == WarehouseType.Mamul)
                .OrderByDescending(w => w.IsMainWarehouse)
                .ThenBy(w => w.Id)
                .Select(w => w.Id)
                .FirstOrDefaultAsync(ct);
            // 0 means the query found no warehouse, so the main warehouse becomes the target for
            // finished goods.
            if (mamulDepoId == 0) mamulDepoId = anaDepoId;
            if (mamulDepoId != anaDepoId)
                rapor.Notlar.Add("Paketleme mamul hedefi '0001' DEĞİL: tamamlama kuralı (Mamul deposu, ana depo öncelikli) "
                                 + "başka bir depo seçiyor — kalemlere O depo yazıldı.");
        }
        catch (Exception ex)
        {
            // At this point the manifest holds at most the product Ids and the main-warehouse Id.
            return await DurAsync(manifest, "ön koşullar", ex, ct);
        }

        // Each stage is wrapped separately so the stage label passed to DurAsync names where the
        // failure occurred.
        try
        {
            // ── 1) STOK SAYIM FİŞİ — hammadde + ambalaj ilk giriş ──
            var sayim = await sayimService.CreateCountAsync(
                anaDepoId, "#DEMO-UE01 hammadde + ambalaj ilk giriş", StockCountType.Random,
                StockCountMode.Blind, StockCountFreezeMode.None, depoKullaniciId, true, StockCountScope.Genel, null, ct);
            if (!sayim.IsSuccess)
                throw new InvalidOperationException(sayim.ErrorMessage);
            sayimId = sayim.Data;
            manifest.Sayim.Add(sayimId);
            // The count Id is written to the manifest before any lines are added, so a later
            // failure still has it on record.
            await ManifestYazAsync(manifest, ct);

            await using (var db = await _contextFactory.CreateDbContextAsync(ct))
            {
                // Maps product code to Id for required and extra demo products so the count rows
                // below can be matched by code.
                var tumKodlar = DemoUrunKodlari.Concat(EkDemoUrunKodlari).ToArray();
                var urunIdleri = await db.Products
                    .Where(p => tumKodlar.Contains(p.ProductCode) && !p.IsDeleted)
                    .ToDictionaryAsync(p => p.ProductCode, p => p.Id, ct);

                // Rows whose product code has no product are skipped, which covers extra products
                // that do not exist.
                foreach (var (kod, ad, raf, miktar, lokKod) in SayimSatirlari)
                {
                    if (!urunIdleri.TryGetValue(kod, out var urun))
                        continue;
                    // A row with raf days gets an expiry that many days after today, for example
                    // 30 gives today + 30. Rows without raf get no expiry.
                    var sonTarih = raf.HasValue ? DateTime.Today.AddDays(raf.Value) : (DateTime?)null;
                    // The note joins Etiket, the quantity formatted with N0 and the location code.
                    var sonuc = await sayimService.SetCountedQuantityAsync(sayimId, null, urun, ad, miktar, sonTarih, "depo1", $"{Etiket} {miktar:N0} {lokKod}", null, ct);
                    if (!sonuc.IsSuccess)
                        throw new InvalidOperationException(sonuc.ErrorMessage);
                }
            }

            // The count must be marked complete before the adjustment is applied. Each step
            // rethrows on failure.
            var tamamla = await sayimService.MarkCompletedAsync(sayimId, ct);
            if (!tamamla.IsSuccess)
                throw new InvalidOperationException(tamamla.ErrorMessage);
            var uygula = await sayimService.ApplyStockCountAdjustmentAsync(sayimId, depoKullaniciId, false, ct);
            if (!uygula.IsSuccess)
                throw new InvalidOperationException(uygula.ErrorMessage);

            await using (var db = await _contextFactory.CreateDbContextAsync(ct))
            {
                // The lots the adjustment created are found by SourceType "StockCount" and this
                // count's Id. They are recorded in the manifest and counted in the report.
                var lotlar = await db.InventoryLots
                    .Where(l => l.SourceType == "StockCount" && l.SourceReferenceId == sayimId)
                    .Select(l => l.Id).ToListAsync(ct);
                manifest.Lot.AddRange(lotlar);
                rapor.LotSayisi = lotlar.Count;
                // FirstOrDefaultAsync leaves the count number null if no count row matches.
                rapor.SayimNumarasi = await db.StockCounts.Where(s => s.Id == sayimId).Select(s => s.CountNumber).FirstOrDefaultAsync(ct);
            }

            await ManifestYazAsync(manifest, ct);
        }
        catch (Exception ex)
        {
            return await DurAsync(manifest, "hammadde sayım fişi", ex, ct);
        }

        try
        {
            // ── 2) REÇETE PROSES ADIMLARI — yoksa demo adım seti eklenir ──
            await using (var db = await _contextFactory.CreateDbContextAsync(ct))
            {
                // Demo steps are added only when the recipe has none, so only Ids this run created
                // go into manifest.BomParam. An existing step set is left as it is.
                if (!await db.BOMProductionParameters.AnyAsync(p => p.BOMId == bomId && !p.IsDeleted, ct))
                {
                    var adimlar = DemoAdimlari();
                    foreach (var adim in adimlar)
                    {
                        adim.BOMId = bomId;
                        adim.IsActive = true;
                        adim.CreatedDate = DateTime.UtcNow;
                    }
                    db.BOMProductionParameters.AddRange(adimlar);
                    await db.SaveChangesAsync(ct);
                    // The Ids are read after SaveChangesAsync, when EF Core has filled in the
                    // generated keys.
                    manifest.BomParam.AddRange(adimlar.Select(a => a.Id));
                    await ManifestYazAsync(manifest, ct);
                }
                else
                {
                    rapor.Notlar.Add("Reçetede proses adımları zaten vardı — demo mevcut adım setini kullandı.");
                }
            }
        }
        catch (Exception ex)
        {
            return await DurAsync(manifest, "reçete proses adımları", ex, ct);
        }

        try
        {
            await using (var db = await _contextFactory.CreateDbContextAsync(ct))
            {
                // ── DEMO ÜRETİM HATTI ──
                var hat = await db.ProductionLines.FirstOrDefaultAsync(l => l.LineCode == HatKodu && !l.IsDeleted, ct);
                if (hat == null)
                {
                    hat = new CYRIVIA.Domain.Entities.Production.ProductionLine
                    {
                        LineCode = HatKodu, LineName = "Demo Yufka Hattı #DEMO-UE01", WarehouseId = uretimDepoId, Status = "IDLE",
                        IsActive = true, CreatedDate = DateTime.UtcNow
                    };
                    db.ProductionLines.Add(hat);
                    await db.SaveChangesAsync(ct);
                    manifest.Hat.Add(hat.Id);
                    await ManifestYazAsync(manifest, ct);
                }
                hatId = hat.Id;
            }
        }
        catch (Exception ex)
        {
            return await DurAsync(manifest, "demo üretim hattı", ex, ct);
        }

        try
        {
            // ── 3) ÜRETİM EMİRLERİ ──
            foreach (var plan in Planlar)
            {
                var planTarihi = PlanTarihi(plan);
                // Scales per-batch recipe quantities to the plan. Plan 500 with BatchSize 100
                // gives 5, so a 10.5 line becomes 52.5. A BatchSize of zero or less uses factor 1.
                var carpan = bomBatch > 0 ? plan.Miktar / bomBatch : 1m;
                // BOM'daki satırlar aynen oluşturulup batch ile ölçeklenir.
                var emirLines = adimSiralama
                    .Select(d => new CreateProductionOrderLineDto
                    {
                        ProductId = d.Bilesen,
                        LineType = 1,
                        PlannedQuantity = d.Miktar * carpan,
                        UnitId = d.BirimId,
                        BOMDetailId = d.BomDetayId
                    })
                    .ToList();
                // The last line is the output itself. Its LineType is 4 when ProductType is
                // "YariMamul" and 3 otherwise, and it has no BOMDetailId.
                emirLines.Add(new CreateProductionOrderLineDto
                {
                    ProductId = yarimamulId,
                    LineType = yarimamulTipi == "YariMamul" ? 4 : 3,
                    PlannedQuantity = plan.Miktar,
                    UnitId = yarimamulUnitId
                });

                // The order runs 8 hours from its plan date. The shift lookup cannot miss because
                // every plan's shift code was checked earlier.
                var emir = await emirService.CreateOrderAsync(new CreateProductionOrderDto
                {
                    OrderType = "STANDARD",
                    ProductId = yarimamulId,
                    BOMId = bomId,
                    PlannedQuantity = plan.Miktar,
                    UnitId = yarimamulUnitId,
                    ProductionLineId = hatId,
                    PlannedStartDate = planTarihi,
                    PlannedEndDate = planTarihi.AddHours(8),
                    Priority = 5,
                    Notes = Etiket,
                    ShiftId = vardiyalar[plan.VardiyaKodu],
                    IsPlanned = true,
                    Lines = emirLines
                }, ct);
                if (!emir.IsSuccess || emir.Data == null)
                    throw new InvalidOperationException(emir.ErrorMessage ?? "Emir oluşturulamadı.");
                var emirId = emir.Data.Id;
                // manifest.Po follows Planlar order. Later stages pair Planlar[i] with
                // manifest.Po[i] and depend on this.
                manifest.Po.Add(emirId);
                await ManifestYazAsync(manifest, ct);
                rapor.EmirSayisi++;

                // Both Released and InProgress targets are released first. Only InProgress is then
                // started, so other targets stay as created.
                if (plan.HedefDurum is ProductionStatus.Released or ProductionStatus.InProgress)
                {
                    var yayin = await emirService.ReleaseOrderAsync(emirId, ct);
                    if (!yayin.IsSuccess)
                        throw new InvalidOperationException(yayin.ErrorMessage);
                }
                if (plan.HedefDurum == ProductionStatus.InProgress)
                {
                    var baslat = await emirService.StartOrderAsync(emirId, ct);
                    if (!baslat.IsSuccess)
                        throw new InvalidOperationException(baslat.ErrorMessage);

                    // Reçete proses adımlarını ilerlet
                    await AdimlariIlerletAsync(manifest, rapor, emirId, plan, planTarihi, operatorId, operatorAd,
                                               vardiyalar[plan.VardiyaKodu], bomId, ct);
                    await ManifestYazAsync(manifest, ct);
                }
            }
        }
        catch (Exception ex)
        {
            return await DurAsync(manifest, "üretim emirleri", ex, ct);
        }

        try
        {
            // ── 4) MALZEME TALEPLERİ — hedef depo üretim hattından çözülür ──
            int talepHedefDepoId;
            // Takes the target warehouse from the production line and falls back to the production
            // warehouse when the resolver returns null.
            await using (var db = await _contextFactory.CreateDbContextAsync(ct))
                talepHedefDepoId = await CYRIVIA.Infrastructure.Helpers.ProductionWarehouseResolver
                    .ResolveTargetAsync(db, hatId, ct) ?? uretimDepoId;
            // uretimLokasyonId belongs to the production warehouse, so a location is set only when
            // that warehouse is the target.
            var talepHedefLokId = talepHedefDepoId == uretimDepoId
                ? uretimLokasyonId : (int?)null;

            // Bounded by both lengths so index i always pairs a plan with the order created for
            // it.
            for (var i = 0; i < Planlar.Length && i < manifest.Po.Count; i++)
            {
                var plan = Planlar[i];
                // Plans without TalepDurumu get no material request.
                if (plan.TalepDurumu == null) continue;
                var emirId = manifest.Po[i];
                List<CreateTransferDetailDto> detaylar;
                string emirNo;
                await using (var db = await _contextFactory.CreateDbContextAsync(ct))
                {
                    // Takes only lines whose LineType equals RawMaterialConsumption, compared as
                    // integers, in line-number order. Each requested quantity is the line's scaled
                    // planned quantity.
                    detaylar = await db.ProductionOrderLines.Where(l => l.ProductionOrderId == emirId && (int)l.LineType == (int)ProductionLineType.RawMaterialConsumption && !l.IsDeleted)
                        .OrderBy(l => l.LineNumber)
                        .Select(l => new CreateTransferDetailDto { ProductId = l.ProductId, UnitId = l.UnitId, RequestedQuantity = l.PlannedQuantity, Notes = Etiket })
                        .ToListAsync(ct);
                    emirNo = await db.ProductionOrders.Where(o => o.Id == emirId).Select(o => o.OrderNumber).FirstAsync(ct);
                }
                // An order without consumption lines gets no request.
                if (detaylar.Count == 0) continue;

                var talep = await transferService.CreateProductionRequestAsync(new CreateStockTransferDto
                {
                    TransferDate = DateTime.Now,
                    ToWarehouseId = talepHedefDepoId,
                    ToLocationId = talepHedefLokId,
                    TransferType = TransferType.ProductionRequest,
                    Description = "#DEMO-UE01 " + emirNo + " malzeme talebi",
                    Notes = Etiket,
                    CreatedById = operatorId,
                    ProductionOrderId = emirId,
                    Details = detaylar
                }, ct);
                if (!talep.IsSuccess || talep.Data == null)
                    throw new InvalidOperationException(talep.ErrorMessage ?? "Malzeme talebi oluşturulamadı.");
                var talepId = talep.Data.Id;
                manifest.Transfer.Add(talepId);
                await ManifestYazAsync(manifest, ct);
                rapor.TalepSayisi++;

                // Preparing and Prepared targets both start preparation. Prepared is then also
                // marked prepared, so the calls always go in this order.
                if (plan.TalepDurumu is TransferStatus.Preparing or TransferStatus.Prepared)
                {
                    var hazirlaBasladi = await transferService.StartPreparingAsync(talepId, depoKullaniciId, ct);
                    if (!hazirlaBasladi.IsSuccess)
                        throw new InvalidOperationException(hazirlaBasladi.ErrorMessage);
                }
                if (plan.TalepDurumu == TransferStatus.Prepared)
                {
                    var hazir = await transferService.MarkPreparedAsync(talepId, depoKullaniciId, ct);
                    if (!hazir.IsSuccess)
                        throw new InvalidOperationException(hazir.ErrorMessage);
                }
            }
        }
        catch (Exception ex)
        {
            return await DurAsync(manifest, "malzeme talepleri", ex, ct);
        }

        // Holds the orders that received a batch, in plan order. The packaging stage links to them
        // by position.
        var partiliEmirler = new List<int>();
        try
        {
            // ── 5) ÜRETİM PARTİSİ + ARA DEPOYA TESLİM ──
            for (var i = 0; i < Planlar.Length && i < manifest.Po.Count; i++)
            {
                var partiMiktari = Planlar[i].PartiMiktari;
                // Plans without PartiMiktari get no batch or handoff.
                if (!partiMiktari.HasValue) continue;
                var partiMiktar = partiMiktari.Value;
                var emirId = manifest.Po[i];

                // The batch is dated today, expires rafOmru days later (3 gives today + 3) and
                // sits at the production location.
                var partiYanit = await emirService.AddBatchAsync(emirId, new CreateProductionBatchDto
                {
                    ProductionOrderId = emirId,
                    ProductId = yarimamulId,
                    PlannedQuantity = partiMiktar,
                    UnitId = yarimamulUnitId,
                    ManufacturingDate = DateTime.Today,
                    ExpiryDate = DateTime.Today.AddDays(rafOmru),
                    WarehouseLocationId = uretimLokasyonId,
                    Notes = Etiket
                }, ct);
                if (!partiYanit.IsSuccess || partiYanit.Data == null)
                    throw new InvalidOperationException(partiYanit.ErrorMessage ?? "Parti oluşturulamadı.");
                var partiId = partiYanit.Data.Id;
                manifest.Batch.Add(partiId);
                partiliEmirler.Add(emirId);
                await ManifestYazAsync(manifest, ct);
                rapor.PartiSayisi++;

                // COMPLETED partiye üretilen miktar = sağlam miktar = parti miktarı
                // yazılır (fire yok); teslim bu sağlam miktar üzerinden yapılır.
                await using (var loppDb = await _contextFactory.CreateDbContextAsync(ct))
                {
                    var partiEnt = await loppDb.ProductionBatches.FirstAsync(b => b.Id == partiId, ct);
                    partiEnt.Status = "COMPLETED";
                    partiEnt.ProducedQuantity = partiMiktar;
                    partiEnt.GoodQuantity = partiMiktar;
                    partiEnt.ScrapQuantity = 0m;
                    partiEnt.QualityStatus = "Approved";
                    partiEnt.IsInventoryCreated = true;
                    partiEnt.ModifiedDate = DateTime.Now;
                    await loppDb.SaveChangesAsync(ct);
                }

                // The batch is handed to the production warehouse under the operator user's Id.
                var teslimYanit = await teslimService.CreateHandoffFromBatchAsync(partiId, uretimDepoId, operatorId, ct);
                if (!teslimYanit.IsSuccess || teslimYanit.Data == null)
                    throw new InvalidOperationException(teslimYanit.ErrorMessage ?? "Teslim kaydı oluşturulamadı.");
                var teslimId = teslimYanit.Data.Id;
                manifest.Handoff.Add(teslimId);
                await ManifestYazAsync(manifest, ct);
                rapor.TeslimSayisi++;

                // Birim maliyeti: teslim satırında UnitCost yoksa (null/0) ürünün
                // StandardCost'u yazılır.
                if (rafMaliyet.HasValue && rafMaliyet.Value > 0)
                {
                    await using var mDb = await _contextFactory.CreateDbContextAsync(ct);
                    var hand = await mDb.ProductionWarehouseHandoffs.FirstAsync(h => h.Id == teslimId, ct);
                    if (hand.UnitCost is null or 0m)
                    {
                        hand.UnitCost = rafMaliyet;
                        hand.ModifiedDate = DateTime.UtcNow;
                        await mDb.SaveChangesAsync(ct);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return await DurAsync(manifest, "parti + ara depoya teslim", ex, ct);
        }

        try
        {
            // ── 6) PAKETLEME EMİRLERİ — partili emirlerle sırayla bağlanır;
            // kalemlere mamul deposu, üretim ve son kullanma tarihi yazılır.
            for (var i = 0; i < PaketPlanlari.Length; i++)
            {
                var paket = PaketPlanlari[i];
                // Today plus GunOfseti days, Saat hours and Dakika minutes. For example 1, 9 and
                // 30 gives tomorrow at 09:30.
                var paketTarihi = DateTime.Today.AddDays(paket.GunOfseti).AddHours(paket.Saat).AddMinutes(paket.Dakika);
                // The i-th packaging plan links to the i-th batched order. Plans beyond the number
                // of batched orders get no source order.
                int? kaynakEmirId = i < partiliEmirler.Count ? partiliEmirler[i] : null;

                var pkCreate = await paketlemeService.CreateFromBomAsync(new CreatePackagingOrderFromBomDto
                {
                    BOMId = paketBomId,
                    SourceProductId = yarimamulId,
                    SourceQuantity = paket.KaynakMiktar,
                    SourceUnitId = yarimamulUnitId,
                    SourceWarehouseId = uretimDepoId,
                    ProductionOrderId = kaynakEmirId,
                    OrderDate = paketTarihi,
                    PlannedStartDate = paketTarihi,
                    PlannedEndDate = paketTarihi.AddHours(4),
                    ShiftId = vardiyalar[paket.VardiyaKodu],
                    ProductionLineId = hatId,
                    WorkCenterId = paketWcId,
                    Priority = 5,
                    Notes = Etiket,
                    Status = (int)paket.HedefDurum
                }, ct);
                if (!pkCreate.IsSuccess)
                    throw new InvalidOperationException(pkCreate.ErrorMessage ?? "Paketleme emri oluşturulamadı.");
                // Data is the new packaging order's Id itself, not an object.
                var paketId = pkCreate.Data;
                manifest.Pkt.Add(paketId);
                await ManifestYazAsync(manifest, ct);
                rapor.PaketlemeSayisi++;

                await using (var pkDb = await _contextFactory.CreateDbContextAsync(ct))
                {
                    // The lines are loaded with tracking so the changes below are saved by this
                    // context.
                    var lines = await pkDb.PackagingOrderLines
                        .Where(l => l.PackagingOrderId == paketId).ToListAsync(ct);
                    var lineHedefIdler = lines.Select(l => l.TargetProductId).Distinct().ToList();
                    var hedefShelf = await pkDb.Products.AsNoTracking()
                        .Where(p => lineHedefIdler.Contains(p.Id))
                        .ToDictionaryAsync(p => p.Id, p => p.ShelfLifeDays, ct);

                    foreach (var l in lines)
                    {
                        l.TargetWarehouseId = mamulDepoId;
                        l.ProductionDate = paketTarihi;
                        // Expiry is the plan date plus the target product's shelf life. A product
                        // with no ShelfLifeDays, or one missing from the dictionary, uses
                        // VarsayilanRafOmru. For example, shelf life 5 gives the plan date + 5
                        // days.
                        l.ExpiryDate = paketTarihi.AddDays(hedefShelf.GetValueOrDefault(l.TargetProductId) ?? VarsayilanRafOmru);
                        l.ModifiedDate = DateTime.Now;
                    }
                    rapor.PaketKalemSayisi += lines.Count;

                    // Tamamlanacak emirde başlama zamanı plan tarihine sabitlenir.
                    if (paket.HedefDurum == CYRIVIA.Domain.Entities.Production.PackagingOrderStatus.Completed)
                    {
                        var pkOrder = await pkDb.PackagingOrders.FirstAsync(o => o.Id == paketId, ct);
                        pkOrder.ActualStartTime = paketTarihi;
                        pkOrder.ModifiedDate = DateTime.Now;
                    }

                    await pkDb.SaveChangesAsync(ct);
                }
            }
        }
        catch (Exception ex)
        {
            return await DurAsync(manifest, "paketleme emirleri", ex, ct);
        }

        // A final write after all stages. The report summary is logged and returned as Success.
        await ManifestYazAsync(manifest, ct);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
            "Demo üretim zinciri kuruldu ({Etiket}): {Ozet}", Etiket, rapor.Ozet);
        return Result<DemoUretimRapor>.Success(rapor);
    }
}
