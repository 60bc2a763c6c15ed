/*
 * Fills the notification template table once with a fixed catalogue of in-app message templates,
 * as one part of the DbSeeder partial class, which shares the `_context` database context.
 * SeedNotificationTemplatesAsync first stops if any template row already exists. Otherwise it
 * reads the Id of an active in-app notification channel, builds every template in memory pointing
 * at that channel, and writes them all in a single save. The active in-app channel must already be
 * in the database before this runs. If it is missing, the lookup throws and nothing is written.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Notification;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Returns a Task that completes after either the early exit or the save, so a caller awaiting
    /// it knows the templates exist afterwards. It reads and writes only through the shared
    /// `_context`, so it runs on whatever connection and change tracker the rest of the seeder
    /// uses. Anything else still tracked in that context when this runs is saved together with the
    /// templates by the SaveChangesAsync at the end.
    /// </summary>
    private async Task SeedNotificationTemplatesAsync()
    {
        // This is an all-or-nothing guard keyed on the whole table. It only asks whether the table
        // holds any rows, not which codes are present. If even one template exists, nothing below
        // runs: missing codes are not added and existing rows are not updated. Editing a subject,
        // body or expiry in the list below therefore has no effect on a database that already
        // holds templates. Only an empty table gets the new values. Running the seeder twice on
        // the same database inserts the catalogue only once.
        if (await _context.NotificationTemplates.AnyAsync())
            return;

        // Progress output goes straight to the console rather than through a logger. It is printed
        // only when the table was empty, so its presence in startup output shows that this run
        // actually inserted templates.
        Console.WriteLine("[SEEDER] Seeding notification templates...");

        // FirstAsync throws InvalidOperationException when no row matches, so the notification
        // channels must be seeded before this method is called. Both conditions are required: an
        // in-app channel with IsActive false does not satisfy the query. The channel entity is
        // loaded and only its Id is kept. That single Id is then assigned to the ChannelId of
        // every template in the array below, tying the entire catalogue to one channel. Sending
        // templates through another channel type would need a different lookup here.
        var inAppChannelId = (await _context.NotificationChannels
            .FirstAsync(c => c.ChannelType == NotificationChannelType.InApp && c.IsActive)).Id;

        // The array is built entirely in memory and nothing touches the database until AddRange
        // and SaveChangesAsync below. Codes use a short category prefix matching the Category
        // value, such as SYS, ORD, PRD, INV, QUA, MNT, HR, FIN, CUS, SUP, ALR, REM, APR and RPT.
        // ExpiresInHours ranges from 4 for the temperature and HACCP alerts up to 168 for the
        // licence, certificate, contract and supplier-evaluation notices. The REM entries set
        // IsScheduled with standard five-field cron patterns: "0 18 * * *" is 18:00 daily, "0 9 *
        // * 1" is 09:00 on Mondays, and "0 9 1 * *" is 09:00 on day 1 of each month. The APR
        // entries add RequiresConfirmation plus an ActionUrl and ActionLabel.
        var templates = new[]
        {
            // =====================================================================
            // 1. SYSTEM
            // =====================================================================
            new NotificationTemplate
            {
                Code = "SYS.USER_LOGIN_FAILED",
                Name = "Basarisiz Giris Denemesi",
                Description = "Kullanici hesabina basarisiz giris denemesi yapildiginda tetiklenir",
                Category = NotificationCategory.System,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Basarisiz giris denemesi tespit edildi",
                Body = "{Username} kullanicisi icin {AttemptCount}. basarisiz giris denemesi tespit edildi. IP: {IpAddress}. Hesap guvenligini kontrol edin.",
                Variables = "{\"variables\": [\"Username\", \"AttemptCount\", \"IpAddress\"]}",
                TriggerEvent = "UserLoginFailed",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "SYS.SYSTEM_BACKUP",
                Name = "Sistem Yedekleme Bildirimi",
                Description = "Otomatik sistem yedeklemesi tamamlandiginda tetiklenir",
                Category = NotificationCategory.System,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Sistem yedeklemesi {Status}",
                Body = "{BackupDate} tarihli sistem yedeklemesi {Status}. Yedek boyutu: {BackupSize}. Konum: {BackupLocation}.",
                Variables = "{\"variables\": [\"BackupDate\", \"Status\", \"BackupSize\", \"BackupLocation\"]}",
                TriggerEvent = "SystemBackupCompleted",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "SYS.INTEGRATION_ERROR",
                Name = "Entegrasyon Hatasi",
                Description = "Dis sistem entegrasyonunda (Gartevia, e-Fatura vb.) hata olustiginda tetiklenir",
                Category = NotificationCategory.System,
                DefaultPriority = NotificationPriority.Critical,
                ChannelId = inAppChannelId,
                Subject = "{IntegrationName} entegrasyon hatasi",
                Body = "{IntegrationName} entegrasyonunda hata olustu. Hata: {ErrorMessage}. Son basarili senkronizasyon: {LastSyncDate}. Lutfen entegrasyon ayarlarini kontrol edin.",
                Variables = "{\"variables\": [\"IntegrationName\", \"ErrorMessage\", \"LastSyncDate\"]}",
                TriggerEvent = "IntegrationError",
                ExpiresInHours = 12,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "SYS.LICENSE_EXPIRY",
                Name = "Lisans Suresi Uyarisi",
                Description = "ERP yazilim lisansi suresinin dolmasina yakin uyari gonderir",
                Category = NotificationCategory.System,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Yazilim lisansi {DaysRemaining} gun icinde sona eriyor",
                Body = "ORNEKFIRMA ERP lisansinizin suresi {ExpiryDate} tarihinde sona erecektir. Kalan gun: {DaysRemaining}. Lisans yenilemesi icin sistem yoneticisiyle iletisime gecin.",
                Variables = "{\"variables\": [\"ExpiryDate\", \"DaysRemaining\"]}",
                TriggerEvent = "LicenseExpiring",
                ExpiresInHours = 168,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 2. ORDERS
            // =====================================================================
            new NotificationTemplate
            {
                Code = "ORD.SALES_ORDER_CREATED",
                Name = "Yeni Satis Siparisi",
                Description = "Yeni satis siparisi olusturuldugunda tetiklenir",
                Category = NotificationCategory.Orders,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Yeni siparis: {OrderNumber}",
                Body = "{CustomerName} firmasindan yeni satis siparisi olusturuldu. Siparis No: {OrderNumber}, Tutar: {TotalAmount} TL, Teslim Tarihi: {DeliveryDate}. Siparis detaylarini inceleyip onaylayiniz.",
                Variables = "{\"variables\": [\"OrderNumber\", \"CustomerName\", \"TotalAmount\", \"DeliveryDate\"]}",
                TriggerEvent = "SalesOrderCreated",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "ORD.ORDER_CONFIRMED",
                Name = "Siparis Onaylandi",
                Description = "Satis siparisi onaylandiginda tetiklenir",
                Category = NotificationCategory.Orders,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Siparis onaylandi: {OrderNumber}",
                Body = "{OrderNumber} numarali siparis onaylandi. Musteri: {CustomerName}, Tutar: {TotalAmount} TL. Uretim planlamasi baslatilabilir.",
                Variables = "{\"variables\": [\"OrderNumber\", \"CustomerName\", \"TotalAmount\"]}",
                TriggerEvent = "SalesOrderConfirmed",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "ORD.ORDER_DELAYED",
                Name = "Siparis Gecikme Uyarisi",
                Description = "Siparis teslim tarihine yaklastiginda veya geciktiginde tetiklenir",
                Category = NotificationCategory.Orders,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Siparis gecikme riski: {OrderNumber}",
                Body = "{OrderNumber} numarali siparisin teslim tarihine {DaysRemaining} gun kaldi. Musteri: {CustomerName}, Talep edilen tarih: {DeliveryDate}. Uretim ve sevkiyat durumunu kontrol ediniz.",
                Variables = "{\"variables\": [\"OrderNumber\", \"CustomerName\", \"DeliveryDate\", \"DaysRemaining\"]}",
                TriggerEvent = "SalesOrderDelayRisk",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "ORD.PURCHASE_ORDER_CREATED",
                Name = "Yeni Satin Alma Siparisi",
                Description = "Yeni satin alma siparisi olusturuldugunda tetiklenir",
                Category = NotificationCategory.Orders,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Satin alma siparisi olusturuldu: {OrderNumber}",
                Body = "{SupplierName} tedarikcisine yeni satin alma siparisi olusturuldu. Siparis No: {OrderNumber}, Tutar: {TotalAmount} TL. Beklenen teslim: {ExpectedDate}.",
                Variables = "{\"variables\": [\"OrderNumber\", \"SupplierName\", \"TotalAmount\", \"ExpectedDate\"]}",
                TriggerEvent = "PurchaseOrderCreated",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "ORD.PURCHASE_ORDER_RECEIVED",
                Name = "Mal Kabul Tamamlandi",
                Description = "Satin alma siparisine ait mal kabul isleminin tamamlanmasinda tetiklenir",
                Category = NotificationCategory.Orders,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Mal kabul: {OrderNumber}",
                Body = "{SupplierName} tedarikcisinden {OrderNumber} numarali siparise ait mal kabul tamamlandi. Kabul edilen: {ReceivedQuantity} {UnitName}. Kalite kontrol sureci baslatildi.",
                Variables = "{\"variables\": [\"OrderNumber\", \"SupplierName\", \"ReceivedQuantity\", \"UnitName\"]}",
                TriggerEvent = "GoodsReceiptCompleted",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 3. PRODUCTION
            // =====================================================================
            new NotificationTemplate
            {
                Code = "PRD.ORDER_CREATED",
                Name = "Uretim Emri Olusturuldu",
                Description = "Yeni uretim emri olusturuldugunda tetiklenir (yufka, kadayif, gullac vb.)",
                Category = NotificationCategory.Production,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Yeni uretim emri: {OrderNumber}",
                Body = "{ProductName} icin yeni uretim emri olusturuldu. Emri No: {OrderNumber}, Miktar: {Quantity} {UnitName}, Hat: {LineName}. Planlanan baslangic: {PlannedStart}.",
                Variables = "{\"variables\": [\"OrderNumber\", \"ProductName\", \"Quantity\", \"UnitName\", \"LineName\", \"PlannedStart\"]}",
                TriggerEvent = "ProductionOrderCreated",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "PRD.ORDER_STARTED",
                Name = "Uretim Basladi",
                Description = "Uretim emri baslatildiginda tetiklenir",
                Category = NotificationCategory.Production,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Uretim basladi: {OrderNumber}",
                Body = "{ProductName} uretimi basladi. Emri No: {OrderNumber}, Hat: {LineName}, Parti No: {LotNumber}. Tahmini tamamlanma: {EstimatedEnd}.",
                Variables = "{\"variables\": [\"OrderNumber\", \"ProductName\", \"LineName\", \"LotNumber\", \"EstimatedEnd\"]}",
                TriggerEvent = "ProductionOrderStarted",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "PRD.ORDER_COMPLETED",
                Name = "Uretim Tamamlandi",
                Description = "Uretim emri tamamlandiginda tetiklenir - verimlilik ve fire bilgisi icerir",
                Category = NotificationCategory.Production,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Uretim tamamlandi: {OrderNumber}",
                Body = "{ProductName} uretimi tamamlandi. Emri No: {OrderNumber}, Uretilen: {ProducedQuantity} {UnitName}, Verimlilik: %{YieldPercentage}, Fire: %{ScrapPercentage}. LOT: {LotNumber}.",
                Variables = "{\"variables\": [\"OrderNumber\", \"ProductName\", \"ProducedQuantity\", \"UnitName\", \"YieldPercentage\", \"ScrapPercentage\", \"LotNumber\"]}",
                TriggerEvent = "ProductionOrderCompleted",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "PRD.YIELD_LOW",
                Name = "Dusuk Verimlilik Uyarisi",
                Description = "Uretim verimliligi beklenen degerin altina dustugunde tetiklenir",
                Category = NotificationCategory.Production,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Dusuk verimlilik: {OrderNumber} - %{YieldPercentage}",
                Body = "{ProductName} uretiminde verimlilik beklenenin altinda. Emri: {OrderNumber}, Gerceklesen: %{YieldPercentage}, Beklenen: %{ExpectedYield}. Hat: {LineName}. Uretim parametrelerini kontrol ediniz.",
                Variables = "{\"variables\": [\"OrderNumber\", \"ProductName\", \"YieldPercentage\", \"ExpectedYield\", \"LineName\"]}",
                TriggerEvent = "ProductionYieldLow",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "PRD.LINE_STOPPED",
                Name = "Uretim Hatti Durdu",
                Description = "Uretim hatti beklenmedik sekilde durdugunda tetiklenir",
                Category = NotificationCategory.Production,
                DefaultPriority = NotificationPriority.Critical,
                ChannelId = inAppChannelId,
                Subject = "Uretim hatti durdu: {LineName}",
                Body = "{LineName} uretim hatti beklenmedik sekilde durdu. Sebep: {StopReason}. Duran uretim emri: {OrderNumber}, Urun: {ProductName}. Acil mudahale gerekli.",
                Variables = "{\"variables\": [\"LineName\", \"StopReason\", \"OrderNumber\", \"ProductName\"]}",
                TriggerEvent = "ProductionLineStopped",
                ExpiresInHours = 8,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "PRD.RAW_MATERIAL_SHORT",
                Name = "Hammadde Yetersizligi",
                Description = "Uretim emri icin gerekli hammadde stokta yetersiz oldugunda tetiklenir (un, seker, yag vb.)",
                Category = NotificationCategory.Production,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Hammadde yetersiz: {MaterialName}",
                Body = "{OrderNumber} numarali uretim emri icin {MaterialName} hammaddesi yetersiz. Mevcut: {AvailableQty} {UnitName}, Gerekli: {RequiredQty} {UnitName}. Satin alma talebi olusturun.",
                Variables = "{\"variables\": [\"OrderNumber\", \"MaterialName\", \"AvailableQty\", \"RequiredQty\", \"UnitName\"]}",
                TriggerEvent = "RawMaterialShortage",
                ExpiresInHours = 12,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 4. INVENTORY
            // =====================================================================
            new NotificationTemplate
            {
                Code = "INV.STOCK_LOW",
                Name = "Dusuk Stok Uyarisi",
                Description = "Urun stoku minimum seviyenin altina dustugunde tetiklenir",
                Category = NotificationCategory.Inventory,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Minimum stok altinda: {ProductName}",
                Body = "{ProductName} stok seviyesi minimum stok limitinin altina dustu. Mevcut: {CurrentStock} {UnitName}, Minimum: {MinStock} {UnitName}, Depo: {WarehouseName}. Satin alma siparisi olusturmaniz onerilir.",
                Variables = "{\"variables\": [\"ProductName\", \"CurrentStock\", \"MinStock\", \"UnitName\", \"WarehouseName\"]}",
                TriggerEvent = "StockBelowMinimum",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "INV.EXPIRY_WARNING",
                Name = "Son Kullanma Tarihi Uyarisi",
                Description = "Urun son kullanma tarihine 30 gun kala tetiklenir - FEFO prensibine gore oncelikli sevk",
                Category = NotificationCategory.Inventory,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "SKT yaklasan urun: {ProductName}",
                Body = "{ProductName} (LOT: {LotNumber}) son kullanma tarihine {DaysRemaining} gun kaldi. SKT: {ExpiryDate}, Miktar: {Quantity} {UnitName}, Depo: {WarehouseName}. FEFO prensibiyle oncelikli sevk ediniz.",
                Variables = "{\"variables\": [\"ProductName\", \"LotNumber\", \"ExpiryDate\", \"DaysRemaining\", \"Quantity\", \"UnitName\", \"WarehouseName\"]}",
                TriggerEvent = "LotExpiryWarning",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "INV.EXPIRY_CRITICAL",
                Name = "Kritik SKT Uyarisi",
                Description = "Urun son kullanma tarihine 7 gun veya daha az kala tetiklenir - imha veya indirimli satis karari",
                Category = NotificationCategory.Inventory,
                DefaultPriority = NotificationPriority.Critical,
                ChannelId = inAppChannelId,
                Subject = "ACIL SKT: {ProductName} - {DaysRemaining} gun kaldi",
                Body = "KRITIK: {ProductName} (LOT: {LotNumber}) son kullanma tarihine {DaysRemaining} gun kaldi! SKT: {ExpiryDate}, Miktar: {Quantity} {UnitName}. Imha veya indirimli satis karari alinmalidir.",
                Variables = "{\"variables\": [\"ProductName\", \"LotNumber\", \"ExpiryDate\", \"DaysRemaining\", \"Quantity\", \"UnitName\"]}",
                TriggerEvent = "LotExpiryCritical",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "INV.STOCK_COUNT_VARIANCE",
                Name = "Sayim Fark Bildirimi",
                Description = "Stok sayiminda sistem ile fiziksel miktar arasinda fark tespit edildiginde tetiklenir",
                Category = NotificationCategory.Inventory,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Stok sayim farki tespit edildi: {CountNumber}",
                Body = "{CountNumber} numarali stok sayiminda fark tespit edildi. Depo: {WarehouseName}, Farkli kalem sayisi: {VarianceCount}, Toplam fark tutari: {VarianceAmount} TL. Sayim sonuclarini onaylayiniz.",
                Variables = "{\"variables\": [\"CountNumber\", \"WarehouseName\", \"VarianceCount\", \"VarianceAmount\"]}",
                TriggerEvent = "StockCountVariance",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "INV.TRANSFER_COMPLETED",
                Name = "Depo Transferi Tamamlandi",
                Description = "Depolar arasi stok transferi tamamlandiginda tetiklenir",
                Category = NotificationCategory.Inventory,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Transfer tamamlandi: {TransferNumber}",
                Body = "{TransferNumber} numarali depo transferi tamamlandi. {SourceWarehouse} -> {TargetWarehouse}, Urun: {ProductName}, Miktar: {Quantity} {UnitName}.",
                Variables = "{\"variables\": [\"TransferNumber\", \"SourceWarehouse\", \"TargetWarehouse\", \"ProductName\", \"Quantity\", \"UnitName\"]}",
                TriggerEvent = "StockTransferCompleted",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "INV.QUARANTINE_ALERT",
                Name = "Karantina Stok Uyarisi",
                Description = "Urun kalite sorunu nedeniyle karantinaya alindiginda tetiklenir",
                Category = NotificationCategory.Inventory,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Karantinaya alinan urun: {ProductName}",
                Body = "{ProductName} (LOT: {LotNumber}) karantinaya alindi. Miktar: {Quantity} {UnitName}, Sebep: {Reason}. Kalite kontrol incelemesi bekleniyor.",
                Variables = "{\"variables\": [\"ProductName\", \"LotNumber\", \"Quantity\", \"UnitName\", \"Reason\"]}",
                TriggerEvent = "StockQuarantined",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 5. QUALITY
            // =====================================================================
            new NotificationTemplate
            {
                Code = "QUA.INSPECTION_COMPLETED",
                Name = "Kalite Kontrol Tamamlandi",
                Description = "Kalite muayenesi tamamlandiginda tetiklenir (giris, proses veya mamul muayenesi)",
                Category = NotificationCategory.Quality,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Muayene tamamlandi: {InspectionNumber}",
                Body = "{ProductName} kalite muayenesi tamamlandi. Muayene No: {InspectionNumber}, Sonuc: {Result}, LOT: {LotNumber}. Tip: {InspectionType}.",
                Variables = "{\"variables\": [\"InspectionNumber\", \"ProductName\", \"Result\", \"LotNumber\", \"InspectionType\"]}",
                TriggerEvent = "QualityInspectionCompleted",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "QUA.INSPECTION_FAILED",
                Name = "Kalite Kontrol RED",
                Description = "Urun kalite kontrolden gecemediginde tetiklenir - urun karantinaya alinmalidir",
                Category = NotificationCategory.Quality,
                DefaultPriority = NotificationPriority.Critical,
                ChannelId = inAppChannelId,
                Subject = "Kalite RED: {ProductName} - {InspectionNumber}",
                Body = "DIKKAT: {ProductName} (LOT: {LotNumber}) kalite kontrolden GECEMEDI. Muayene No: {InspectionNumber}, Red sebebi: {FailureReason}. Uygunsuzluk raporu olusturuldu. Urun karantinaya alinmalidir.",
                Variables = "{\"variables\": [\"InspectionNumber\", \"ProductName\", \"LotNumber\", \"FailureReason\"]}",
                TriggerEvent = "QualityInspectionFailed",
                ExpiresInHours = 12,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "QUA.NC_CREATED",
                Name = "Uygunsuzluk Raporu Olusturuldu",
                Description = "Yeni uygunsuzluk raporu (Non-Conformance) olusturuldugunda tetiklenir",
                Category = NotificationCategory.Quality,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Yeni uygunsuzluk: {NCNumber}",
                Body = "Yeni uygunsuzluk raporu olusturuldu. No: {NCNumber}, Kaynak: {SourceType}, Urun: {ProductName}, Etkilenen miktar: {AffectedQuantity} {UnitName}. Duzeltici faaliyet planlanmalidir.",
                Variables = "{\"variables\": [\"NCNumber\", \"SourceType\", \"ProductName\", \"AffectedQuantity\", \"UnitName\"]}",
                TriggerEvent = "NonConformanceCreated",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "QUA.HACCP_DEVIATION",
                Name = "HACCP Sapma Bildirimi",
                Description = "HACCP kritik kontrol noktasinda sapma tespit edildiginde tetiklenir - FSSC 22000 gerekliligi",
                Category = NotificationCategory.Quality,
                DefaultPriority = NotificationPriority.Critical,
                ChannelId = inAppChannelId,
                Subject = "HACCP sapma tespit edildi: {ControlPoint}",
                Body = "KRITIK: {ControlPoint} kontrol noktasinda HACCP sapmasi tespit edildi. Olculen deger: {MeasuredValue}, Limit: {CriticalLimit}, Uretim hatti: {LineName}. Duzeltici islem DERHAL baslatilmalidir.",
                Variables = "{\"variables\": [\"ControlPoint\", \"MeasuredValue\", \"CriticalLimit\", \"LineName\"]}",
                TriggerEvent = "HACCPDeviation",
                ExpiresInHours = 4,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "QUA.CERTIFICATE_EXPIRY",
                Name = "Sertifika Suresi Uyarisi",
                Description = "ISO 9001, ISO 22000, FSSC 22000, TSE sertifika suresi dolmadan once uyari gonderir",
                Category = NotificationCategory.Quality,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Sertifika suresi dolacak: {CertificateName}",
                Body = "{CertificateName} sertifikasinin suresi {ExpiryDate} tarihinde doluyor. Kalan gun: {DaysRemaining}. Sertifika: {CertificateType} (ISO 22000, FSSC 22000, TSE vb.). Yenileme surecini baslatin.",
                Variables = "{\"variables\": [\"CertificateName\", \"CertificateType\", \"ExpiryDate\", \"DaysRemaining\"]}",
                TriggerEvent = "CertificateExpiring",
                ExpiresInHours = 168,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "QUA.ALLERGEN_RISK",
                Name = "Alerjen Risk Uyarisi",
                Description = "Alerjen capraz bulasma riski tespit edildiginde tetiklenir - 14 AB alerjeni takibi",
                Category = NotificationCategory.Quality,
                DefaultPriority = NotificationPriority.Critical,
                ChannelId = inAppChannelId,
                Subject = "Alerjen riski: {ProductName} - {AllergenName}",
                Body = "{ProductName} uretiminde alerjen capraz bulasma riski tespit edildi. Alerjen: {AllergenName}, Hat: {LineName}. Temizlik protokolu uygulanmalidir. Uretim oncesi hat temizlik onayi aliniz.",
                Variables = "{\"variables\": [\"ProductName\", \"AllergenName\", \"LineName\"]}",
                TriggerEvent = "AllergenCrossContamination",
                ExpiresInHours = 8,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 6. MAINTENANCE
            // =====================================================================
            new NotificationTemplate
            {
                Code = "MNT.PREVENTIVE_DUE",
                Name = "Onleyici Bakim Zamani",
                Description = "Ekipman icin planlanan onleyici bakim zamani geldiginde tetiklenir",
                Category = NotificationCategory.Maintenance,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Planlanan bakim: {EquipmentName}",
                Body = "{EquipmentName} icin planlanan onleyici bakim zamani geldi. Is Emri: {WorkOrderNumber}, Bakim tipi: {MaintenanceType}, Son bakim: {LastMaintenanceDate}. Bakim planlayiniz.",
                Variables = "{\"variables\": [\"EquipmentName\", \"WorkOrderNumber\", \"MaintenanceType\", \"LastMaintenanceDate\"]}",
                TriggerEvent = "PreventiveMaintenanceDue",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "MNT.EQUIPMENT_BREAKDOWN",
                Name = "Ekipman Arizasi",
                Description = "Uretim ekipmaninda ariza tespit edildiginde tetiklenir - acil bakim gerektirir",
                Category = NotificationCategory.Maintenance,
                DefaultPriority = NotificationPriority.Critical,
                ChannelId = inAppChannelId,
                Subject = "Acil ariza: {EquipmentName}",
                Body = "{EquipmentName} ekipmaninda ariza tespit edildi! Konum: {Location}, Ariza aciklamasi: {Description}. Uretim hatti: {LineName}. Acil bakim ekibi gorevlendirilmelidir.",
                Variables = "{\"variables\": [\"EquipmentName\", \"Location\", \"Description\", \"LineName\"]}",
                TriggerEvent = "EquipmentBreakdown",
                ExpiresInHours = 8,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "MNT.WORK_ORDER_COMPLETED",
                Name = "Bakim Is Emri Tamamlandi",
                Description = "Bakim is emri tamamlandiginda tetiklenir - ekipman uretime hazir",
                Category = NotificationCategory.Maintenance,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Bakim tamamlandi: {WorkOrderNumber}",
                Body = "{WorkOrderNumber} numarali bakim is emri tamamlandi. Ekipman: {EquipmentName}, Sure: {Duration} saat, Yapilan islem: {WorkDescription}. Ekipman uretime hazir.",
                Variables = "{\"variables\": [\"WorkOrderNumber\", \"EquipmentName\", \"Duration\", \"WorkDescription\"]}",
                TriggerEvent = "MaintenanceWorkOrderCompleted",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "MNT.SPARE_PART_LOW",
                Name = "Yedek Parca Stok Uyarisi",
                Description = "Yedek parca stoku minimum seviyenin altina dustugunde tetiklenir",
                Category = NotificationCategory.Maintenance,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Yedek parca azaldi: {PartName}",
                Body = "{PartName} yedek parcasi minimum stok seviyesinin altinda. Mevcut: {CurrentStock}, Minimum: {MinStock}. Ilgili ekipman: {EquipmentName}. Satin alma talebi olusturun.",
                Variables = "{\"variables\": [\"PartName\", \"CurrentStock\", \"MinStock\", \"EquipmentName\"]}",
                TriggerEvent = "SparePartLowStock",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 7. HR
            // =====================================================================
            new NotificationTemplate
            {
                Code = "HR.LEAVE_REQUEST",
                Name = "Izin Talebi",
                Description = "Personel yeni izin talebi olusturuldugunda yoneticiye bildirim gonderir",
                Category = NotificationCategory.HR,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Yeni izin talebi: {EmployeeName}",
                Body = "{EmployeeName} ({Department}) yeni izin talebi olusturdu. Izin tipi: {LeaveType}, Tarih: {StartDate} - {EndDate} ({DayCount} gun). Onay bekleniyor.",
                Variables = "{\"variables\": [\"EmployeeName\", \"Department\", \"LeaveType\", \"StartDate\", \"EndDate\", \"DayCount\"]}",
                TriggerEvent = "LeaveRequestCreated",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "HR.LEAVE_APPROVED",
                Name = "Izin Onaylandi",
                Description = "Izin talebi onaylandiginda personele bildirim gonderir",
                Category = NotificationCategory.HR,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Izin talebiniz onaylandi",
                Body = "{EmployeeName}, {StartDate} - {EndDate} tarihleri arasindaki {LeaveType} izin talebiniz onaylandi. Onaylayan: {ApprovedBy}. Iyi tatiller!",
                Variables = "{\"variables\": [\"EmployeeName\", \"StartDate\", \"EndDate\", \"LeaveType\", \"ApprovedBy\"]}",
                TriggerEvent = "LeaveRequestApproved",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "HR.CONTRACT_EXPIRY",
                Name = "Sozlesme Bitis Uyarisi",
                Description = "Personel is sozlesmesi suresinin dolmasina yakin uyari gonderir",
                Category = NotificationCategory.HR,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Sozlesme sona erecek: {EmployeeName}",
                Body = "{EmployeeName} ({Department}) personelinin is sozlesmesi {ExpiryDate} tarihinde sona erecektir. Kalan gun: {DaysRemaining}. Sozlesme yenileme veya islem baslatiniz.",
                Variables = "{\"variables\": [\"EmployeeName\", \"Department\", \"ExpiryDate\", \"DaysRemaining\"]}",
                TriggerEvent = "EmployeeContractExpiring",
                ExpiresInHours = 168,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "HR.HEALTH_CHECK_DUE",
                Name = "Saglik Kontrolu Zamani",
                Description = "Gida uretim personelinin periyodik saglik kontrolu zamani geldiginde tetiklenir (TSE/ISO 22000)",
                Category = NotificationCategory.HR,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Periyodik saglik kontrolu: {EmployeeName}",
                Body = "{EmployeeName} ({Department}) personelinin periyodik saglik kontrolu zamani geldi. Son kontrol: {LastCheckDate}. Gida uretim personeli icin saglik raporu zorunludur (TSE/ISO 22000).",
                Variables = "{\"variables\": [\"EmployeeName\", \"Department\", \"LastCheckDate\"]}",
                TriggerEvent = "HealthCheckDue",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 8. FINANCE
            // =====================================================================
            new NotificationTemplate
            {
                Code = "FIN.PAYMENT_RECEIVED",
                Name = "Tahsilat Alindi",
                Description = "Musteriden tahsilat alindiginda tetiklenir",
                Category = NotificationCategory.Finance,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Tahsilat: {ReceiptNumber} - {Amount} TL",
                Body = "{CustomerName} firmasindan {Amount} TL tahsilat alindi. Makbuz No: {ReceiptNumber}, Odeme yontemi: {PaymentMethod}. Fatura No: {InvoiceNumber}.",
                Variables = "{\"variables\": [\"ReceiptNumber\", \"CustomerName\", \"Amount\", \"PaymentMethod\", \"InvoiceNumber\"]}",
                TriggerEvent = "PaymentReceived",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "FIN.PAYMENT_OVERDUE",
                Name = "Vadesi Gecmis Odeme",
                Description = "Musteri odemesi vadeyi astiginda tetiklenir - tahsilat takibi baslatilmalidir",
                Category = NotificationCategory.Finance,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Vadesi gecmis alacak: {CustomerName}",
                Body = "{CustomerName} firmasinin {Amount} TL tutarindaki odemesi {DaysOverdue} gundur vadesi gecmis. Fatura No: {InvoiceNumber}, Vade tarihi: {DueDate}. Tahsilat takibi baslatiniz.",
                Variables = "{\"variables\": [\"CustomerName\", \"Amount\", \"DaysOverdue\", \"InvoiceNumber\", \"DueDate\"]}",
                TriggerEvent = "PaymentOverdue",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "FIN.INVOICE_CREATED",
                Name = "Fatura Olusturuldu",
                Description = "Yeni satis faturasi olusturuldugunda tetiklenir",
                Category = NotificationCategory.Finance,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Yeni fatura: {InvoiceNumber}",
                Body = "{CustomerName} adina yeni satis faturasi olusturuldu. Fatura No: {InvoiceNumber}, Tutar: {TotalAmount} TL, KDV: {TaxAmount} TL. e-Fatura gonderimi bekleniyor.",
                Variables = "{\"variables\": [\"InvoiceNumber\", \"CustomerName\", \"TotalAmount\", \"TaxAmount\"]}",
                TriggerEvent = "SalesInvoiceCreated",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "FIN.CHECK_MATURITY",
                Name = "Cek Vade Uyarisi",
                Description = "Alinan cekin vadesinin dolmasina yakin uyari gonderir",
                Category = NotificationCategory.Finance,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Cek vadesi yaklasti: {CheckNumber}",
                Body = "{CheckNumber} numarali cekin vadesi {MaturityDate} tarihinde doluyor ({DaysRemaining} gun kaldi). Tutar: {Amount} TL, Kesideci: {DrawerName}. Bankaya ibraz icin hazirlayiniz.",
                Variables = "{\"variables\": [\"CheckNumber\", \"MaturityDate\", \"DaysRemaining\", \"Amount\", \"DrawerName\"]}",
                TriggerEvent = "CheckMaturityApproaching",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 9. CUSTOMERS
            // =====================================================================
            new NotificationTemplate
            {
                Code = "CUS.COMPLAINT_RECEIVED",
                Name = "Musteri Sikayeti",
                Description = "Musteriden sikayet/iade talebi alindiginda tetiklenir",
                Category = NotificationCategory.Customers,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Musteri sikayeti: {CustomerName}",
                Body = "{CustomerName} firmasindan yeni musteri sikayeti alindi. Konu: {Subject}, Urun: {ProductName}, LOT: {LotNumber}. Sikayet numarasi: {ComplaintNumber}. 48 saat icinde yanit verilmelidir.",
                Variables = "{\"variables\": [\"CustomerName\", \"Subject\", \"ProductName\", \"LotNumber\", \"ComplaintNumber\"]}",
                TriggerEvent = "CustomerComplaintReceived",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "CUS.CREDIT_LIMIT_WARNING",
                Name = "Kredi Limiti Uyarisi",
                Description = "Musteri kredi limiti kullanim orani esik degerini astiginda tetiklenir",
                Category = NotificationCategory.Customers,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Kredi limiti asimi: {CustomerName}",
                Body = "{CustomerName} firmasinin kredi limiti %{UsagePercentage} doluluga ulasti. Limit: {CreditLimit} TL, Kullanilan: {UsedAmount} TL, Kalan: {RemainingAmount} TL. Yeni siparis oncesi onay gerekebilir.",
                Variables = "{\"variables\": [\"CustomerName\", \"UsagePercentage\", \"CreditLimit\", \"UsedAmount\", \"RemainingAmount\"]}",
                TriggerEvent = "CreditLimitWarning",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "CUS.NEW_CUSTOMER",
                Name = "Yeni Musteri Kaydi",
                Description = "Yeni musteri kaydi olusturuldugunda tetiklenir",
                Category = NotificationCategory.Customers,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Yeni musteri: {CustomerName}",
                Body = "Yeni musteri kaydi olusturuldu: {CustomerName}. Vergi No: {TaxNumber}, Sehir: {City}, Temsilci: {SalesRepName}. Musteri tanimlama surecini tamamlayiniz.",
                Variables = "{\"variables\": [\"CustomerName\", \"TaxNumber\", \"City\", \"SalesRepName\"]}",
                TriggerEvent = "CustomerCreated",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 10. SUPPLIERS
            // =====================================================================
            new NotificationTemplate
            {
                Code = "SUP.EVALUATION_DUE",
                Name = "Tedarikci Degerlendirme",
                Description = "Tedarikci periyodik degerlendirme zamani geldiginde tetiklenir",
                Category = NotificationCategory.Suppliers,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Tedarikci degerlendirmesi: {SupplierName}",
                Body = "{SupplierName} tedarikcisinin periyodik degerlendirme zamani geldi. Son degerlendirme: {LastEvalDate}, Mevcut puan: {CurrentRating}. Kalite, teslimat ve fiyat kriterlerini guncelleyiniz.",
                Variables = "{\"variables\": [\"SupplierName\", \"LastEvalDate\", \"CurrentRating\"]}",
                TriggerEvent = "SupplierEvaluationDue",
                ExpiresInHours = 168,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "SUP.DELIVERY_DELAYED",
                Name = "Tedarikci Teslimat Gecikmesi",
                Description = "Tedarikci siparis teslimatinda gecikme oldugunda tetiklenir",
                Category = NotificationCategory.Suppliers,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Teslimat gecikmesi: {SupplierName}",
                Body = "{SupplierName} tedarikcisinin {OrderNumber} numarali siparis teslimatinda gecikme var. Beklenen: {ExpectedDate}, Gecikme: {DelayDays} gun. Alternatif tedarik seceneklerini degerlendiriniz.",
                Variables = "{\"variables\": [\"SupplierName\", \"OrderNumber\", \"ExpectedDate\", \"DelayDays\"]}",
                TriggerEvent = "SupplierDeliveryDelayed",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "SUP.DOCUMENT_EXPIRY",
                Name = "Tedarikci Belge Suresi",
                Description = "Tedarikci belgesi (sertifika, lisans vb.) suresinin dolmasina yakin uyari gonderir",
                Category = NotificationCategory.Suppliers,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Tedarikci belgesi suresi dolacak: {SupplierName}",
                Body = "{SupplierName} tedarikcisinin {DocumentType} belgesinin suresi {ExpiryDate} tarihinde doluyor ({DaysRemaining} gun). Gida tedarikcileri icin guncel belgeler zorunludur (ISO 22000). Belge yenilemesini talep ediniz.",
                Variables = "{\"variables\": [\"SupplierName\", \"DocumentType\", \"ExpiryDate\", \"DaysRemaining\"]}",
                TriggerEvent = "SupplierDocumentExpiring",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 11. ALERTS
            // =====================================================================
            new NotificationTemplate
            {
                Code = "ALR.TEMPERATURE_DEVIATION",
                Name = "Sicaklik Sapma Alarmi",
                Description = "Depo veya soguk oda sicakligi izin verilen aralik disina ciktiginda tetiklenir - gida guvenligi",
                Category = NotificationCategory.Alerts,
                DefaultPriority = NotificationPriority.Critical,
                ChannelId = inAppChannelId,
                Subject = "Sicaklik sapmasi: {WarehouseName}",
                Body = "KRITIK: {WarehouseName} deposunda sicaklik sapmasi tespit edildi! Olculen: {CurrentTemp}C, Limit: {MinTemp}-{MaxTemp}C. Etkilenen urunler risk altinda. Sogutma sistemini kontrol edin. Gida guvenligi protokolunu uygulayiniz.",
                Variables = "{\"variables\": [\"WarehouseName\", \"CurrentTemp\", \"MinTemp\", \"MaxTemp\"]}",
                TriggerEvent = "TemperatureDeviation",
                ExpiresInHours = 4,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "ALR.PEST_CONTROL_DUE",
                Name = "Hasere Kontrol Zamani",
                Description = "Fabrika alaninda periyodik hasere kontrol zamani geldiginde tetiklenir (ISO 22000 / FSSC 22000)",
                Category = NotificationCategory.Alerts,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Periyodik hasere kontrolu",
                Body = "Fabrika alani icin periyodik hasere kontrolu zamani geldi. Son kontrol: {LastControlDate}, Bir sonraki: {NextControlDate}. Gida uretim tesislerinde duzenli hasere kontrolu zorunludur (ISO 22000 / FSSC 22000).",
                Variables = "{\"variables\": [\"LastControlDate\", \"NextControlDate\"]}",
                TriggerEvent = "PestControlDue",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "ALR.WATER_QUALITY",
                Name = "Su Kalitesi Uyarisi",
                Description = "Fabrika su kalite testi sonucu geldiginde tetiklenir - gida uretiminde su kalitesi kritik",
                Category = NotificationCategory.Alerts,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Su kalite testi sonucu: {TestResult}",
                Body = "Fabrika su kalite testi sonucu: {TestResult}. Test tarihi: {TestDate}, pH: {PhValue}, Klor: {ChlorineLevel} mg/L. {AlertMessage}. Gida uretiminde kullanilan suyun kalitesi kritik oneme sahiptir.",
                Variables = "{\"variables\": [\"TestResult\", \"TestDate\", \"PhValue\", \"ChlorineLevel\", \"AlertMessage\"]}",
                TriggerEvent = "WaterQualityResult",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 12. REMINDERS
            // =====================================================================
            new NotificationTemplate
            {
                Code = "REM.DAILY_PRODUCTION",
                Name = "Gunluk Uretim Ozeti",
                Description = "Her gun sonunda otomatik uretim ozet raporu gonderir",
                Category = NotificationCategory.Reminders,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Gunluk uretim raporu - {ReportDate}",
                Body = "{ReportDate} tarihli gunluk uretim ozeti: Toplam uretim: {TotalProduced} adet, Tamamlanan is emri: {CompletedOrders}, Aktif hat: {ActiveLines}/{TotalLines}, Genel verimlilik: %{OverallYield}. Detaylar icin raporlar modulune bakiniz.",
                Variables = "{\"variables\": [\"ReportDate\", \"TotalProduced\", \"CompletedOrders\", \"ActiveLines\", \"TotalLines\", \"OverallYield\"]}",
                TriggerEvent = "DailyProductionSummary",
                IsScheduled = true,
                RecurrenceType = RecurrenceType.Daily,
                RecurrencePattern = "0 18 * * *",
                ExpiresInHours = 24,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "REM.WEEKLY_QUALITY",
                Name = "Haftalik Kalite Raporu",
                Description = "Her hafta Pazartesi gunu otomatik kalite ozet raporu gonderir",
                Category = NotificationCategory.Reminders,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Haftalik kalite raporu - KW{WeekNumber}",
                Body = "{WeekNumber}. hafta kalite ozeti: Toplam muayene: {TotalInspections}, Gecen: {PassCount}, Kalan: {FailCount}, Basari orani: %{PassRate}. Uygunsuzluk: {NCCount} adet. HACCP sapma: {HACCPDeviations}.",
                Variables = "{\"variables\": [\"WeekNumber\", \"TotalInspections\", \"PassCount\", \"FailCount\", \"PassRate\", \"NCCount\", \"HACCPDeviations\"]}",
                TriggerEvent = "WeeklyQualityReport",
                IsScheduled = true,
                RecurrenceType = RecurrenceType.Weekly,
                RecurrencePattern = "0 9 * * 1",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "REM.MONTHLY_INVENTORY",
                Name = "Aylik Stok Raporu Hatirlatmasi",
                Description = "Her ayin ilk is gununde stok durumu raporu hatirlatmasi gonderir",
                Category = NotificationCategory.Reminders,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Aylik stok raporu zamani - {Month}",
                Body = "{Month} ayi icin stok raporu hazirlama zamani geldi. Son kullanma tarihi yaklasan urunleri, minimum stok altindaki kalemleri ve karantina stoklarini gozden geciriniz.",
                Variables = "{\"variables\": [\"Month\"]}",
                TriggerEvent = "MonthlyInventoryReminder",
                IsScheduled = true,
                RecurrenceType = RecurrenceType.Monthly,
                RecurrencePattern = "0 9 1 * *",
                ExpiresInHours = 48,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 13. APPROVALS
            // =====================================================================
            new NotificationTemplate
            {
                Code = "APR.PURCHASE_APPROVAL",
                Name = "Satin Alma Onay Talebi",
                Description = "Satin alma siparisi belirli tutarin uzerindeyse yonetici onayi gerektirir",
                Category = NotificationCategory.Approvals,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Onay bekliyor: Satin alma {OrderNumber}",
                Body = "{OrderNumber} numarali satin alma siparisi onayinizi bekliyor. Tedarikci: {SupplierName}, Tutar: {TotalAmount} TL, Kalem sayisi: {ItemCount}. Siparis detaylarini inceleyip onay veriniz.",
                Variables = "{\"variables\": [\"OrderNumber\", \"SupplierName\", \"TotalAmount\", \"ItemCount\"]}",
                TriggerEvent = "PurchaseOrderApprovalRequired",
                RequiresConfirmation = true,
                ExpiresInHours = 48,
                ActionUrl = "/purchasing/orders/{OrderNumber}",
                ActionLabel = "Siparisi Incele",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "APR.PRICE_CHANGE",
                Name = "Fiyat Degisikligi Onayi",
                Description = "Fiyat listesinde degisiklik yapildiginda yonetici onayi gerektirir",
                Category = NotificationCategory.Approvals,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Fiyat degisikligi onayi: {ProductName}",
                Body = "{ProductName} icin fiyat degisikligi talebi olusturuldu. Mevcut fiyat: {OldPrice} TL, Yeni fiyat: {NewPrice} TL, Degisim: %{ChangePercentage}. Fiyat listesi: {PriceListName}. Onayiniz bekleniyor.",
                Variables = "{\"variables\": [\"ProductName\", \"OldPrice\", \"NewPrice\", \"ChangePercentage\", \"PriceListName\"]}",
                TriggerEvent = "PriceChangeApprovalRequired",
                RequiresConfirmation = true,
                ExpiresInHours = 24,
                ActionUrl = "/mdm/price-lists",
                ActionLabel = "Fiyat Listesini Incele",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "APR.STOCK_DISPOSAL",
                Name = "Stok Imha Onayi",
                Description = "Son kullanma tarihi gecmis veya kalite uygunsuz urunlerin imhasi icin onay gerektirir",
                Category = NotificationCategory.Approvals,
                DefaultPriority = NotificationPriority.High,
                ChannelId = inAppChannelId,
                Subject = "Imha onayi: {ProductName} - {Quantity} {UnitName}",
                Body = "{ProductName} (LOT: {LotNumber}) icin stok imha talebi olusturuldu. Miktar: {Quantity} {UnitName}, Imha sebebi: {Reason}. SKT: {ExpiryDate}. Imha islemini onaylayiniz.",
                Variables = "{\"variables\": [\"ProductName\", \"LotNumber\", \"Quantity\", \"UnitName\", \"Reason\", \"ExpiryDate\"]}",
                TriggerEvent = "StockDisposalApprovalRequired",
                RequiresConfirmation = true,
                ExpiresInHours = 24,
                ActionUrl = "/warehouse/inventory",
                ActionLabel = "Stok Detayini Incele",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "APR.DELIVERY_NOTE",
                Name = "Irsaliye Onay Talebi",
                Description = "Sevk irsaliyesi olusturuldugunda yonetici onayi gerektirir",
                Category = NotificationCategory.Approvals,
                DefaultPriority = NotificationPriority.Normal,
                ChannelId = inAppChannelId,
                Subject = "Irsaliye onayi: {DeliveryNoteNumber}",
                Body = "{DeliveryNoteNumber} numarali sevk irsaliyesi onay bekliyor. Musteri: {CustomerName}, Kalem sayisi: {ItemCount}, Toplam miktar: {TotalQuantity}. Sevk bilgilerini kontrol edip onaylayiniz.",
                Variables = "{\"variables\": [\"DeliveryNoteNumber\", \"CustomerName\", \"ItemCount\", \"TotalQuantity\"]}",
                TriggerEvent = "DeliveryNoteApprovalRequired",
                RequiresConfirmation = true,
                ExpiresInHours = 24,
                ActionUrl = "/sales/delivery-notes/{DeliveryNoteNumber}",
                ActionLabel = "Irsaliyeyi Incele",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },

            // =====================================================================
            // 14. REPORTS
            // =====================================================================
            new NotificationTemplate
            {
                Code = "RPT.EXPORT_READY",
                Name = "Rapor Hazir",
                Description = "Kullanicinin talep ettigi rapor disa aktarim icin hazir oldugunda tetiklenir",
                Category = NotificationCategory.Reports,
                DefaultPriority = NotificationPriority.Low,
                ChannelId = inAppChannelId,
                Subject = "Rapor hazir: {ReportName}",
                Body = "Talep ettiginiz {ReportName} raporu hazir. Olusturma tarihi: {CreatedDate}, Format: {Format}, Boyut: {FileSize}. Raporlar modulunden indirebilirsiniz.",
                Variables = "{\"variables\": [\"ReportName\", \"CreatedDate\", \"Format\", \"FileSize\"]}",
                TriggerEvent = "ReportExportReady",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationTemplate
            {
                Code = "RPT.SCHEDULED_REPORT",
                Name = "Zamanlanmis Rapor",
                Description = "Zamanlanmis rapor otomatik olusturuldugunda tetiklenir",
                Category = NotificationCategory.Reports,
                DefaultPriority = NotificationPriority.Low,
                ChannelId = inAppChannelId,
                Subject = "Zamanlanmis rapor: {ReportName} - {ReportDate}",
                Body = "{ReportDate} tarihli {ReportName} raporu otomatik olarak olusturuldu. Rapor ozeti: {Summary}. Detaylar icin raporlar modulune bakiniz.",
                Variables = "{\"variables\": [\"ReportName\", \"ReportDate\", \"Summary\"]}",
                TriggerEvent = "ScheduledReportGenerated",
                ExpiresInHours = 72,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            }
        };

        // AddRange only marks every template as Added in the change tracker. No SQL is sent at
        // this point, and generated keys are not assigned by the database yet.
        _context.NotificationTemplates.AddRange(templates);
        // All templates are inserted by this one call. On a relational provider, EF Core wraps
        // SaveChanges in a transaction by default, so a failure on any row leaves none of them
        // stored. The table then stays empty, and the guard at the top lets the next run try the
        // whole catalogue again instead of skipping a half-filled table.
        await _context.SaveChangesAsync();
        // The reported count comes from the in-memory array length, not from a database query.
        // With the list as written it prints 57: 4 system, 5 order, 6 each for production,
        // inventory and quality, 4 each for maintenance, HR and finance, 3 each for customers,
        // suppliers, alerts and reminders, 4 approvals and 2 reports. Adding or removing an entry
        // changes this number automatically.
        Console.WriteLine($"[SEEDER] {templates.Length} notification templates seeded");
    }
}
