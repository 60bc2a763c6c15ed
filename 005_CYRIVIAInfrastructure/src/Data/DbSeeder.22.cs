using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.System;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Seeds base data for the CYRIVIA ERP system
/// </summary>
public partial class DbSeeder
{
    /// <summary>
    /// This seeds permissions, then the MANAGER and VIEWER roles, then the missing grants for
    /// ADMIN, MANAGER and VIEWER, and finally the role templates. Each step depends on the rows
    /// saved by the steps before it, so the order must be kept. Every step adds only what is
    /// absent, so the method can run again on a populated database.
    /// </summary>
    public async Task SeedBaseDataAsync()
    {
        // Step 1: Seed permissions FIRST (before roles, so role-permission mappings can reference them)
        var permissions = new List<(string Code, string Name, string Module, string Risk)>
        {
            // System / Administration
            ("SYS.USERS.VIEW", "Kullanicilar Goruntule", "SYS", "LOW"),
            ("SYS.USERS.CREATE", "Kullanici Olustur", "SYS", "HIGH"),
            ("SYS.USERS.EDIT", "Kullanici Duzenle", "SYS", "HIGH"),
            ("SYS.USERS.DELETE", "Kullanici Sil", "SYS", "CRITICAL"),
            ("SYS.ROLES.VIEW", "Roller Goruntule", "SYS", "LOW"),
            ("SYS.ROLES.MANAGE", "Rol Yonet", "SYS", "CRITICAL"),
            ("SYS.PERMISSIONS.VIEW", "Izinler Goruntule", "SYS", "LOW"),
            ("SYS.PERMISSIONS.MANAGE", "Izin Yonet", "SYS", "CRITICAL"),
            ("SYS.SETTINGS.VIEW", "Sistem Ayarlari Goruntule", "SYS", "LOW"),
            ("SYS.SETTINGS.EDIT", "Sistem Ayarlari Duzenle", "SYS", "HIGH"),
            ("SYS.COMPANIES.VIEW", "Firma Goruntule", "SYS", "LOW"),
            ("SYS.COMPANIES.MANAGE", "Firma Yonet", "SYS", "HIGH"),
            ("SYS.BRANCHES.VIEW", "Sube Goruntule", "SYS", "LOW"),
            ("SYS.BRANCHES.MANAGE", "Sube Yonet", "SYS", "HIGH"),
            ("SYS.AUDIT.VIEW", "Denetim Logu Goruntule", "SYS", "LOW"),
            ("SYS.CODESEQ.VIEW", "Numerator Goruntule", "SYS", "LOW"),
            ("SYS.CODESEQ.MANAGE", "Numerator Yonet", "SYS", "HIGH"),
            ("SYS.DOCTYPES.VIEW", "Belge Tipleri Goruntule", "SYS", "LOW"),
            ("SYS.DOCTYPES.MANAGE", "Belge Tipleri Yonet", "SYS", "MEDIUM"),
            ("SYS.MIGRATION.VIEW", "Veri Aktarimi Goruntule", "SYS", "LOW"),
            ("SYS.MIGRATION.MANAGE", "Veri Aktarimi Yonet", "SYS", "CRITICAL"),
            ("SYS.MENUS.VIEW", "Menu Yonetimi Goruntule", "SYS", "MEDIUM"),
            ("SYS.CLIENTS.VIEW", "Client Bilgisayarlar Goruntule", "SYS", "LOW"),

            // MDM — Master Data Management
            ("MDM.PRODUCTS.VIEW", "Urunler Goruntule", "MDM", "LOW"),
            ("MDM.PRODUCTS.CREATE", "Urun Olustur", "MDM", "MEDIUM"),
            ("MDM.PRODUCTS.EDIT", "Urun Duzenle", "MDM", "MEDIUM"),
            ("MDM.PRODUCTS.DELETE", "Urun Sil", "MDM", "HIGH"),
            ("MDM.CATEGORIES.VIEW", "Kategoriler Goruntule", "MDM", "LOW"),
            ("MDM.CATEGORIES.MANAGE", "Kategori Yonet", "MDM", "MEDIUM"),
            ("MDM.UNITS.VIEW", "Birimler Goruntule", "MDM", "LOW"),
            ("MDM.UNITS.MANAGE", "Birim Yonet", "MDM", "MEDIUM"),
            ("MDM.BRANDS.VIEW", "Markalar Goruntule", "MDM", "LOW"),
            ("MDM.BRANDS.MANAGE", "Marka Yonet", "MDM", "MEDIUM"),
            ("MDM.CURRENCIES.VIEW", "Dovizler Goruntule", "MDM", "LOW"),
            ("MDM.CURRENCIES.MANAGE", "Doviz Yonet", "MDM", "MEDIUM"),
            ("MDM.TAXES.VIEW", "Vergiler Goruntule", "MDM", "LOW"),
            ("MDM.TAXES.MANAGE", "Vergi Yonet", "MDM", "MEDIUM"),
            ("MDM.PARTNERS.VIEW", "Is Ortaklari Goruntule", "MDM", "LOW"),
            ("MDM.PARTNERS.MANAGE", "Is Ortagi Yonet", "MDM", "MEDIUM"),
            ("MDM.PRICELISTS.VIEW", "Fiyat Listeleri Goruntule", "MDM", "LOW"),
            ("MDM.PRICELISTS.MANAGE", "Fiyat Listesi Yonet", "MDM", "HIGH"),
            ("MDM.BARCODES.VIEW", "Barkodlar Goruntule", "MDM", "LOW"),
            ("MDM.BARCODES.MANAGE", "Barkod Yonet", "MDM", "MEDIUM"),
            ("MDM.GEOGRAPHY.VIEW", "Ulke/Sehir/Ilce Goruntule", "MDM", "LOW"),
            ("MDM.GEOGRAPHY.MANAGE", "Ulke/Sehir/Ilce Yonet", "MDM", "MEDIUM"),
            ("MDM.PAYMENTTERMS.VIEW", "Odeme Sartlari Goruntule", "MDM", "LOW"),
            ("MDM.PAYMENTTERMS.MANAGE", "Odeme Sartlari Yonet", "MDM", "MEDIUM"),
            ("MDM.ACCGROUPS.VIEW", "Muhasebe Gruplari Goruntule", "MDM", "LOW"),
            ("MDM.ACCGROUPS.MANAGE", "Muhasebe Gruplari Yonet", "MDM", "MEDIUM"),
            ("MDM.LEDGER.VIEW", "Hesap Plani Goruntule", "MDM", "LOW"),
            ("MDM.LEDGER.MANAGE", "Hesap Plani Yonet", "MDM", "HIGH"),

            // CUST — Customer Management
            ("CUST.CUSTOMERS.VIEW", "Musteriler Goruntule", "CUST", "LOW"),
            ("CUST.CUSTOMERS.CREATE", "Musteri Olustur", "CUST", "MEDIUM"),
            ("CUST.CUSTOMERS.EDIT", "Musteri Duzenle", "CUST", "MEDIUM"),
            ("CUST.CUSTOMERS.DELETE", "Musteri Sil", "CUST", "HIGH"),
            ("CUST.CONTACTS.VIEW", "Musteri Kisi Goruntule", "CUST", "LOW"),
            ("CUST.CONTACTS.MANAGE", "Musteri Kisi Yonet", "CUST", "MEDIUM"),
            ("CUST.CREDIT.VIEW", "Musteri Kredi Goruntule", "CUST", "LOW"),
            ("CUST.CREDIT.MANAGE", "Musteri Kredi Yonet", "CUST", "HIGH"),
            ("CUST.ADDRESSES.VIEW", "Musteri Adres Goruntule", "CUST", "LOW"),
            ("CUST.ADDRESSES.MANAGE", "Musteri Adres Yonet", "CUST", "MEDIUM"),
            ("CUST.EINVOICE.VIEW", "Musteri E-Fatura Goruntule", "CUST", "LOW"),
            ("CUST.EINVOICE.MANAGE", "Musteri E-Fatura Yonet", "CUST", "MEDIUM"),
            ("CUST.NOTES.VIEW", "Musteri Not Goruntule", "CUST", "LOW"),
            ("CUST.NOTES.MANAGE", "Musteri Not Yonet", "CUST", "LOW"),
            ("CUST.PRODUCTLISTS.VIEW", "Musteri Urun Listesi Goruntule", "CUST", "LOW"),
            ("CUST.PRODUCTLISTS.MANAGE", "Musteri Urun Listesi Yonet", "CUST", "MEDIUM"),
            ("CUST.BRANCHES.VIEW", "Musteri Sube Goruntule", "CUST", "LOW"),
            ("CUST.BRANCHES.MANAGE", "Musteri Sube Yonet", "CUST", "MEDIUM"),

            // CRM — Customer Relationship Management
            ("CRM.LEADS.VIEW", "Adaylar Goruntule", "CRM", "LOW"),
            ("CRM.LEADS.MANAGE", "Aday Yonet", "CRM", "MEDIUM"),
            ("CRM.OPPORTUNITIES.VIEW", "Firsatlar Goruntule", "CRM", "LOW"),
            ("CRM.OPPORTUNITIES.MANAGE", "Firsat Yonet", "CRM", "MEDIUM"),
            ("CRM.CAMPAIGNS.VIEW", "Kampanyalar Goruntule", "CRM", "LOW"),
            ("CRM.CAMPAIGNS.MANAGE", "Kampanya Yonet", "CRM", "MEDIUM"),
            ("CRM.ACTIVITIES.VIEW", "Aktiviteler Goruntule", "CRM", "LOW"),
            ("CRM.ACTIVITIES.MANAGE", "Aktivite Yonet", "CRM", "LOW"),

            // PROJ — Project Management
            ("PROJ.PROJECTS.VIEW", "Projeler Goruntule", "PROJ", "LOW"),
            ("PROJ.PROJECTS.MANAGE", "Proje Yonet", "PROJ", "MEDIUM"),
            ("PROJ.TASKS.VIEW", "Gorevler Goruntule", "PROJ", "LOW"),
            ("PROJ.TASKS.MANAGE", "Gorev Yonet", "PROJ", "MEDIUM"),

            // SUPP — Supplier Management
            ("SUPP.SUPPLIERS.VIEW", "Tedarikciler Goruntule", "SUPP", "LOW"),
            ("SUPP.SUPPLIERS.CREATE", "Tedarikci Olustur", "SUPP", "MEDIUM"),
            ("SUPP.SUPPLIERS.EDIT", "Tedarikci Duzenle", "SUPP", "MEDIUM"),
            ("SUPP.SUPPLIERS.DELETE", "Tedarikci Sil", "SUPP", "HIGH"),
            ("SUPP.EVALUATIONS.VIEW", "Tedarikci Degerlendirme Goruntule", "SUPP", "LOW"),
            ("SUPP.EVALUATIONS.MANAGE", "Tedarikci Degerlendirme Yonet", "SUPP", "MEDIUM"),
            ("SUPP.CONTACTS.VIEW", "Tedarikci Kisi Goruntule", "SUPP", "LOW"),
            ("SUPP.CONTACTS.MANAGE", "Tedarikci Kisi Yonet", "SUPP", "MEDIUM"),

            // HR — Human Resources
            ("HR.EMPLOYEES.VIEW", "Personel Goruntule", "HR", "LOW"),
            ("HR.EMPLOYEES.CREATE", "Personel Olustur", "HR", "HIGH"),
            ("HR.EMPLOYEES.EDIT", "Personel Duzenle", "HR", "HIGH"),
            ("HR.EMPLOYEES.DELETE", "Personel Sil", "HR", "CRITICAL"),
            ("HR.DEPARTMENTS.VIEW", "Departman Goruntule", "HR", "LOW"),
            ("HR.DEPARTMENTS.MANAGE", "Departman Yonet", "HR", "MEDIUM"),
            ("HR.POSITIONS.VIEW", "Pozisyon Goruntule", "HR", "LOW"),
            ("HR.POSITIONS.MANAGE", "Pozisyon Yonet", "HR", "MEDIUM"),
            ("HR.ATTENDANCE.VIEW", "Devamlilik Goruntule", "HR", "LOW"),
            ("HR.ATTENDANCE.MANAGE", "Devamlilik Yonet", "HR", "MEDIUM"),
            ("HR.PAYROLL.VIEW", "Bordro Goruntule", "HR", "HIGH"),
            ("HR.PAYROLL.MANAGE", "Bordro Yonet", "HR", "CRITICAL"),
            ("HR.LEAVE.VIEW", "Izin Goruntule", "HR", "LOW"),
            ("HR.LEAVE.MANAGE", "Izin Yonet", "HR", "MEDIUM"),
            ("HR.SHIFTS.VIEW", "Vardiya Goruntule", "HR", "LOW"),
            ("HR.SHIFTS.MANAGE", "Vardiya Yonet", "HR", "MEDIUM"),
            ("HR.PDKS.VIEW", "PDKS Puantaj Goruntule", "HR", "LOW"),
            ("HR.PDKS.EXPORT", "PDKS Puantaj Excel Export", "HR", "MEDIUM"),
            ("HR.PDKS.MANAGE", "PDKS Yonetim", "HR", "HIGH"),
            ("HR.PDKS.SYNC", "PDKS Senkronizasyon", "HR", "MEDIUM"),
            ("HR.SGK.VIEW", "SGK Uyumluluk Goruntule", "HR", "MEDIUM"),
            ("HR.SGK.EXPORT", "SGK Rapor Export", "HR", "HIGH"),

            // WH — Warehouse Management
            ("WH.WAREHOUSES.VIEW", "Depolar Goruntule", "WH", "LOW"),
            ("WH.WAREHOUSES.MANAGE", "Depo Yonet", "WH", "HIGH"),
            ("WH.LOCATIONS.VIEW", "Depo Lokasyonlari Goruntule", "WH", "LOW"),
            ("WH.LOCATIONS.MANAGE", "Depo Lokasyonu Yonet", "WH", "MEDIUM"),
            ("WH.INVENTORY.VIEW", "Stok Goruntule", "WH", "LOW"),
            ("WH.LOTS.VIEW", "Lot Goruntule", "WH", "LOW"),
            ("WH.LOTS.MANAGE", "Lot Yonet", "WH", "MEDIUM"),
            ("WH.TRANSFERS.VIEW", "Stok Transfer Goruntule", "WH", "LOW"),
            ("WH.TRANSFERS.CREATE", "Stok Transfer Olustur", "WH", "MEDIUM"),
            ("WH.TRANSFERS.RECEIVE", "Depo Transferi Teslim Al", "WH", "MEDIUM"),
            ("WH.COUNTS.VIEW", "Sayim Goruntule", "WH", "LOW"),
            ("WH.COUNTS.CREATE", "Sayim Olustur", "WH", "MEDIUM"),
            ("WH.COUNTS.APPROVE", "Sayim Tolerans Onayi (Supervizor)", "WH", "HIGH"),
            ("WH.TRANSACTIONS.VIEW", "Stok Hareket Goruntule", "WH", "LOW"),
            ("WH.TRANSACTIONS.CREATE", "Stok Hareket Olustur", "WH", "MEDIUM"),
            ("WH.SHELFLIFE.VIEW", "Raf Omru Goruntule", "WH", "LOW"),
            ("WH.BARCODE.VIEW", "Barkod Islemleri Goruntule", "WH", "LOW"),
            ("WH.BARCODE.MANAGE", "Barkod Islemleri Yonet", "WH", "MEDIUM"),
            ("WH.PRODRECEIVE.VIEW", "Uretimden Teslim Goruntule", "WH", "LOW"),
            ("WH.PRODRECEIVE.MANAGE", "Uretimden Teslim Yonet", "WH", "MEDIUM"),
            ("WH.RECEIPTS.CONDITION", "Mal Kabul Durum Tespiti", "WH", "MEDIUM"),
            ("WH.DISPOSAL.APPROVE", "Imha Onayi", "WH", "HIGH"),

            // PURCH — Purchasing
            ("PURCH.ORDERS.VIEW", "Satin Alma Siparisleri Goruntule", "PURCH", "LOW"),
            ("PURCH.ORDERS.CREATE", "Satin Alma Siparisi Olustur", "PURCH", "MEDIUM"),
            ("PURCH.ORDERS.EDIT", "Satin Alma Siparisi Duzenle", "PURCH", "MEDIUM"),
            ("PURCH.ORDERS.DELETE", "Satin Alma Siparisi Sil", "PURCH", "HIGH"),
            ("PURCH.REQUISITIONS.VIEW", "Satin Alma Talepleri Goruntule", "PURCH", "LOW"),
            ("PURCH.REQUISITIONS.CREATE", "Satin Alma Talebi Olustur", "PURCH", "MEDIUM"),
            ("PURCH.RECEIPTS.VIEW", "Mal Kabul Goruntule", "PURCH", "LOW"),
            ("PURCH.RECEIPTS.CREATE", "Mal Kabul Olustur", "PURCH", "MEDIUM"),
            ("PURCH.INVOICES.VIEW", "Alis Faturalari Goruntule", "PURCH", "LOW"),
            ("PURCH.INVOICES.CREATE", "Alis Faturasi Olustur", "PURCH", "HIGH"),

            // SALES — Sales
            ("SALES.ORDERS.VIEW", "Satis Siparisleri Goruntule", "SALES", "LOW"),
            ("SALES.ORDERS.CREATE", "Satis Siparisi Olustur", "SALES", "MEDIUM"),
            ("SALES.ORDERS.EDIT", "Satis Siparisi Duzenle", "SALES", "MEDIUM"),
            ("SALES.ORDERS.DELETE", "Satis Siparisi Sil", "SALES", "HIGH"),
            ("SALES.QUOTATIONS.VIEW", "Teklifler Goruntule", "SALES", "LOW"),
            ("SALES.QUOTATIONS.MANAGE", "Teklif Yonet", "SALES", "MEDIUM"),
            ("SALES.INVOICES.VIEW", "Satis Faturalari Goruntule", "SALES", "LOW"),
            ("SALES.INVOICES.CREATE", "Satis Faturasi Olustur", "SALES", "HIGH"),
            ("SALES.DISPATCH.VIEW", "Cikis Listeleri Goruntule", "SALES", "LOW"),
            ("SALES.DISPATCH.CREATE", "Cikis Listesi Olustur", "SALES", "MEDIUM"),
            ("SALES.DISPATCH.PREPARE", "Cikis Listesi Hazirla", "SALES", "MEDIUM"),
            ("SALES.DELIVERIES.VIEW", "Irsaliyeler Goruntule", "SALES", "LOW"),
            ("SALES.DELIVERIES.CREATE", "Irsaliye Olustur", "SALES", "MEDIUM"),
            ("SALES.DISCOUNTS.VIEW", "Iskontolar Goruntule", "SALES", "LOW"),
            ("SALES.DISCOUNTS.MANAGE", "Iskonto Yonet", "SALES", "HIGH"),

            // LOG — Logistics
            ("LOG.VEHICLES.VIEW", "Araclar Goruntule", "LOG", "LOW"),
            ("LOG.VEHICLES.MANAGE", "Arac Yonet", "LOG", "MEDIUM"),
            ("LOG.DRIVERS.VIEW", "Soforler Goruntule", "LOG", "LOW"),
            ("LOG.DRIVERS.MANAGE", "Sofor Yonet", "LOG", "MEDIUM"),

            // PROD — Production
            ("PROD.ORDERS.VIEW", "Uretim Emirleri Goruntule", "PROD", "LOW"),
            ("PROD.ORDERS.CREATE", "Uretim Emri Olustur", "PROD", "MEDIUM"),
            ("PROD.ORDERS.EDIT", "Uretim Emri Duzenle", "PROD", "MEDIUM"),
            ("PROD.ORDERS.COMPLETE", "Uretim Emri Tamamla", "PROD", "HIGH"),
            ("PROD.MATREQ.MANAGE", "Uretim Malzeme Talebi Yonet", "PROD", "MEDIUM"),
            ("PROD.BATCHES.VIEW", "Uretim Partileri Goruntule", "PROD", "LOW"),
            ("PROD.BATCHES.MANAGE", "Uretim Partisi Yonet", "PROD", "MEDIUM"),
            ("PROD.LINES.VIEW", "Uretim Hatlari Goruntule", "PROD", "LOW"),
            ("PROD.LINES.MANAGE", "Uretim Hatti Yonet", "PROD", "MEDIUM"),
            ("PROD.BOM.VIEW", "Recete Goruntule", "PROD", "LOW"),
            ("PROD.BOM.MANAGE", "Recete Yonet", "PROD", "HIGH"),
            ("PROD.PLANS.VIEW", "Uretim Planlari Goruntule", "PROD", "LOW"),
            ("PROD.PLANS.MANAGE", "Uretim Plani Yonet", "PROD", "MEDIUM"),
            ("PROD.WORKCENTERS.VIEW", "Is Merkezleri Goruntule", "PROD", "LOW"),
            ("PROD.WORKCENTERS.MANAGE", "Is Merkezi Yonet", "PROD", "MEDIUM"),
            ("PROD.ROUTINGS.VIEW", "Rotalar Goruntule", "PROD", "LOW"),
            ("PROD.ROUTINGS.MANAGE", "Rota Yonet", "PROD", "MEDIUM"),
            ("PROD.OEE.VIEW", "OEE Goruntule", "PROD", "LOW"),
            ("PROD.OEE.MANAGE", "OEE Kaydi Yonet", "PROD", "MEDIUM"),
            ("PROD.GROUPS.VIEW", "Uretim Gruplari Goruntule", "PROD", "LOW"),
            ("PROD.GROUPS.MANAGE", "Uretim Grubu Yonet", "PROD", "MEDIUM"),
            ("PROD.PACKAGING.VIEW", "Ambalaj Emirleri Goruntule", "PROD", "LOW"),
            ("PROD.PACKAGING.MANAGE", "Ambalaj Emri Yonet", "PROD", "MEDIUM"),
            ("PROD.PACKAGING.EXECUTE", "Paketleme Yurutme", "PROD", "MEDIUM"),
            ("PROD.STEPS.EXECUTE", "Uretim Adimi Yurut", "PROD", "MEDIUM"),

            // QC — Quality Control
            ("QC.INSPECTIONS.VIEW", "Muayeneler Goruntule", "QC", "LOW"),
            ("QC.INSPECTIONS.CREATE", "Muayene Olustur", "QC", "MEDIUM"),
            ("QC.NONCONFORMANCE.VIEW", "Uygunsuzluklar Goruntule", "QC", "LOW"),
            ("QC.NONCONFORMANCE.MANAGE", "Uygunsuzluk Yonet", "QC", "MEDIUM"),
            ("QC.CAPA.VIEW", "CAPA Goruntule", "QC", "LOW"),
            ("QC.CAPA.MANAGE", "CAPA Yonet", "QC", "MEDIUM"),
            ("QC.ORDERS.VIEW", "Muayene Emirleri Goruntule", "QC", "LOW"),
            ("QC.ORDERS.CREATE", "Muayene Emri Olustur", "QC", "MEDIUM"),
            ("QC.PLANS.VIEW", "Kalite Planlari Goruntule", "QC", "LOW"),
            ("QC.PLANS.MANAGE", "Kalite Plani Yonet", "QC", "MEDIUM"),
            ("QC.CALLS.VIEW", "Kalite Cagrilari Goruntule", "QC", "LOW"),
            ("QC.CERTIFICATES.VIEW", "Sertifikalar Goruntule", "QC", "LOW"),
            ("QC.CERTIFICATES.MANAGE", "Sertifika Yonet", "QC", "MEDIUM"),

            // MNT — Maintenance
            ("MNT.EQUIPMENT.VIEW", "Ekipmanlar Goruntule", "MNT", "LOW"),
            ("MNT.EQUIPMENT.MANAGE", "Ekipman Yonet", "MNT", "MEDIUM"),
            ("MNT.WORKORDERS.VIEW", "Bakim Is Emirleri Goruntule", "MNT", "LOW"),
            ("MNT.WORKORDERS.CREATE", "Bakim Is Emri Olustur", "MNT", "MEDIUM"),
            ("MNT.PLANS.VIEW", "Bakim Planlari Goruntule", "MNT", "LOW"),
            ("MNT.PLANS.MANAGE", "Bakim Plani Yonet", "MNT", "MEDIUM"),

            // FIN — Finance
            ("FIN.BANK.VIEW", "Banka Hesaplari Goruntule", "FIN", "LOW"),
            ("FIN.BANK.MANAGE", "Banka Hesabi Yonet", "FIN", "HIGH"),
            ("FIN.CHECKS.VIEW", "Cekler Goruntule", "FIN", "LOW"),
            ("FIN.CHECKS.MANAGE", "Cek Yonet", "FIN", "HIGH"),
            ("FIN.CASH.VIEW", "Nakit Akisi Goruntule", "FIN", "LOW"),
            ("FIN.CASH.MANAGE", "Nakit Akisi Yonet", "FIN", "HIGH"),
            ("FIN.CUSTTRANS.VIEW", "Musteri Hesap Hareketi Goruntule", "FIN", "LOW"),
            ("FIN.CUSTTRANS.MANAGE", "Musteri Hesap Hareketi Yonet", "FIN", "HIGH"),
            ("FIN.SUPPTRANS.VIEW", "Tedarikci Hesap Hareketi Goruntule", "FIN", "LOW"),
            ("FIN.SUPPTRANS.MANAGE", "Tedarikci Hesap Hareketi Yonet", "FIN", "HIGH"),
            ("FIN.CHARTACC.VIEW", "Hesap Plani Goruntule", "FIN", "LOW"),
            ("FIN.CHARTACC.MANAGE", "Hesap Plani Yonet", "FIN", "HIGH"),
            ("FIN.JOURNAL.VIEW", "Yevmiye Fisleri Goruntule", "FIN", "LOW"),
            ("FIN.JOURNAL.CREATE", "Yevmiye Fisi Olustur", "FIN", "HIGH"),
            ("FIN.COSTCENTER.VIEW", "Masraf Merkezleri Goruntule", "FIN", "LOW"),
            ("FIN.COSTCENTER.MANAGE", "Masraf Merkezi Yonet", "FIN", "HIGH"),
            ("FIN.CASHREGISTER.VIEW", "Kasa Goruntule", "FIN", "LOW"),
            ("FIN.CASHREGISTER.MANAGE", "Kasa Yonet", "FIN", "HIGH"),
            ("FIN.RECEIPTS.VIEW", "Tahsilat/Tediye Goruntule", "FIN", "LOW"),
            ("FIN.RECEIPTS.MANAGE", "Tahsilat/Tediye Yonet", "FIN", "HIGH"),
            ("FIN.TRANSFERS.VIEW", "Virman Goruntule", "FIN", "LOW"),
            ("FIN.TRANSFERS.MANAGE", "Virman Yonet", "FIN", "HIGH"),
            ("FIN.BANKTRANS.VIEW", "Banka Hareketleri Goruntule", "FIN", "LOW"),
            ("FIN.BANKTRANS.MANAGE", "Banka Hareketi Yonet", "FIN", "HIGH"),
            ("FIN.EXPENSE.VIEW", "Gider Fisleri Goruntule", "FIN", "LOW"),
            ("FIN.EXPENSE.CREATE", "Gider Fisi Olustur", "FIN", "MEDIUM"),

            // ACC — Accounting / Muhasebe
            ("ACC.LEDGER.VIEW", "Kebir Hesaplari Goruntule", "ACC", "LOW"),
            ("ACC.LEDGER.MANAGE", "Kebir Hesabi Yonet", "ACC", "HIGH"),
            ("ACC.TRANSACTIONS.VIEW", "Hesap Hareketleri Goruntule", "ACC", "LOW"),
            ("ACC.TRANSACTIONS.CREATE", "Hesap Hareketi Olustur", "ACC", "HIGH"),
            ("ACC.TRIALBALANCE.VIEW", "Mizan Goruntule", "ACC", "LOW"),
            ("ACC.INCOMESTATEMENT.VIEW", "Gelir Tablosu Goruntule", "ACC", "LOW"),
            ("ACC.BALANCESHEET.VIEW", "Bilanco Goruntule", "ACC", "LOW"),
            ("ACC.AGING.VIEW", "Cari Yaslandirma Goruntule", "ACC", "LOW"),
            ("ACC.VAT.VIEW", "KDV Ozeti Goruntule", "ACC", "LOW"),
            ("ACC.PERIODS.VIEW", "Muhasebe Donemleri Goruntule", "ACC", "LOW"),
            ("ACC.PERIODS.MANAGE", "Muhasebe Donemi Yonet", "ACC", "HIGH"),

            // DOC — Document Management
            ("DOC.DOCUMENTS.VIEW", "Dokumanlar Goruntule", "DOC", "LOW"),
            ("DOC.DOCUMENTS.CREATE", "Dokuman Olustur", "DOC", "LOW"),
            ("DOC.DOCUMENTS.MANAGE", "Dokuman Yonet", "DOC", "MEDIUM"),
            ("DOC.CATEGORIES.VIEW", "Dokuman Kategorileri Goruntule", "DOC", "LOW"),
            ("DOC.CATEGORIES.MANAGE", "Dokuman Kategorisi Yonet", "DOC", "MEDIUM"),
            ("DOC.TEMPLATES.VIEW", "Dokuman Sablonlari Goruntule", "DOC", "LOW"),
            ("DOC.TEMPLATES.MANAGE", "Dokuman Sablonu Yonet", "DOC", "MEDIUM"),

            // NOTIF — Notifications
            ("NOTIF.VIEW", "Bildirimler Goruntule", "NOTIF", "LOW"),

            // RPT — Reports
            ("RPT.INVENTORY.VIEW", "Stok Raporlari Goruntule", "RPT", "LOW"),
            ("RPT.SALES.VIEW", "Satis Raporlari Goruntule", "RPT", "LOW"),
            ("RPT.PRODUCTION.VIEW", "Uretim Raporlari Goruntule", "RPT", "LOW"),
            ("RPT.FINANCE.VIEW", "Finans Raporlari Goruntule", "RPT", "LOW"),
            ("RPT.EXECUTIVE.VIEW", "Yonetim Paneli Goruntule", "RPT", "MEDIUM"),

            // INT — Integration
            ("INT.SYSTEMS.VIEW", "Dis Sistemler Goruntule", "INT", "LOW"),
            ("INT.SYSTEMS.MANAGE", "Dis Sistem Yonet", "INT", "HIGH"),
            ("INT.SYNC.VIEW", "Senkronizasyon Goruntule", "INT", "LOW"),
            ("INT.SYNC.MANAGE", "Senkronizasyon Yonet", "INT", "HIGH"),
            ("INT.EINVOICE.VIEW", "E-Fatura Goruntule", "INT", "LOW"),
            ("INT.EINVOICE.CREATE", "E-Fatura Olustur", "INT", "HIGH"),
            ("INT.EDELIVERY.VIEW", "E-Irsaliye Goruntule", "INT", "LOW"),
            ("INT.EDELIVERY.CREATE", "E-Irsaliye Olustur", "INT", "HIGH"),
            ("INT.APILOGS.VIEW", "API Loglari Goruntule", "INT", "LOW"),
            ("INT.INTEGRATOR.VIEW", "Entegrator Ayarlari Goruntule", "INT", "LOW"),
            ("INT.INTEGRATOR.MANAGE", "Entegrator Ayarlari Yonet", "INT", "HIGH"),
        };

        // Only the codes are loaded, because the check below needs nothing else. Existing
        // permissions are never updated, so a name or risk change in the list does not reach rows
        // that are already stored.
        var existing = await _context.Permissions.Select(p => p.PermissionCode).ToListAsync();
        // Matching ignores case, so a stored "sys.users.view" counts as present and no second row
        // is added for SYS.USERS.VIEW.
        var existingSet = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

        var newPerms = new List<Permission>();
        foreach (var (code, name, module, risk) in permissions)
        {
            // Each code is added only when missing, so running the seeder again adds only codes
            // that are new since the last run.
            if (!existingSet.Contains(code))
            {
                newPerms.Add(new Permission
                {
                    PermissionCode = code,
                    PermissionName = name,
                    ModuleName = module,
                    Description = name + " izni",
                    RiskLevel = risk,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }
        // The count is logged so that a run which added nothing stays silent.
        if (newPerms.Count > 0)
        {
            _context.Permissions.AddRange(newPerms);
            // Permissions are saved before the roles and grants so that the reload at step 3 sees
            // them with ids. Nothing is saved when the list is empty.
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {newPerms.Count} new permissions created");
        }

        // Step 2: Ensure MANAGER role exists
        var managerRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "MANAGER");
        // The role is looked up by exact code. An existing MANAGER role is left as is, including
        // its level and description.
        if (managerRole == null)
        {
            managerRole = new Role
            {
                RoleCode = "MANAGER",
                RoleName = "Yonetici",
                RoleDescription = "Departman yoneticisi - goruntuleyebilir, olusturabilir, duzenleyebilir",
                RoleLevel = 75,
                IsSystemRole = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            _context.Roles.Add(managerRole);
            // The save gives the new role its database id, which the manager grant loop uses to
            // build keys and foreign keys.
            await _context.SaveChangesAsync();
            Console.WriteLine("[SEEDER] MANAGER role created");
        }

        // Step 2b: Ensure VIEWER role exists
        var viewerRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "VIEWER");
        if (viewerRole == null)
        {
            viewerRole = new Role
            {
                RoleCode = "VIEWER",
                RoleName = "Izleyici",
                RoleDescription = "Salt okunur erisim - sadece goruntuleyebilir",
                RoleLevel = 10,
                IsSystemRole = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            _context.Roles.Add(viewerRole);
            // The role is saved here for the same reason, so that its id is set before the viewer
            // grants at step 5.
            await _context.SaveChangesAsync();
            Console.WriteLine("[SEEDER] VIEWER role created");
        }

        // Step 3: Give ALL permissions to ADMIN role
        var allPermissions = await _context.Permissions.ToListAsync();
        var existingRolePerms = await _context.RolePermissions
            .Select(rp => new { rp.RoleId, rp.PermissionId })
            .ToListAsync();

        // Existing role-permission pairs are keyed as "RoleId_PermissionId", for example "3_42".
        // The set is a snapshot taken once, before any role grants below. Rows added for one role
        // are not added to it, which is harmless because each role only checks keys with its own
        // id. Re-running the seeder skips every pair that already exists, so existing grants are
        // never altered.
        var existingSet2 = new HashSet<string>(
            existingRolePerms.Select(x => $"{x.RoleId}_{x.PermissionId}")
        );

        // If the ADMIN role exists, add its missing permissions
        var adminRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "ADMIN");
        // ADMIN is never created here. When no role with that code exists, the admin grants are
        // skipped entirely.
        if (adminRole != null)
        {
            // Grants are collected first and written in one batch per role.
            var missingForAdmin = new List<RolePermission>();
            foreach (var perm in allPermissions)
            {
                // Admin gets every right on each permission it lacks. Permissions it already holds
                // keep their stored flags.
                if (!existingSet2.Contains($"{adminRole.Id}_{perm.Id}"))
                {
                    missingForAdmin.Add(new RolePermission
                    {
                        RoleId = adminRole.Id,
                        PermissionId = perm.Id,
                        CanCreate = true,
                        CanRead = true,
                        CanUpdate = true,
                        CanDelete = true,
                        CanApprove = true,
                        CanExport = true,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });
                }
            }
            // Each role's grants are saved separately, so a failure in a later step leaves the
            // earlier grants committed.
            if (missingForAdmin.Count > 0)
            {
                _context.RolePermissions.AddRange(missingForAdmin);
                await _context.SaveChangesAsync();
                Console.WriteLine($"[SEEDER] {missingForAdmin.Count} permissions assigned to ADMIN");
            }
        }

        // Step 4: Give MANAGER role permissions (read and export on all, no delete)
        var missingForManager = new List<RolePermission>();
        foreach (var perm in allPermissions)
        {
            // Only missing pairs are built, so flags edited on existing manager grants survive a
            // re-run.
            if (!existingSet2.Contains($"{managerRole.Id}_{perm.Id}"))
            {
                var code = perm.PermissionCode;
                bool canRead = true;
                // A code gets create and update rights when it contains ".CREATE", ".EDIT" or
                // ".MANAGE". Codes ending in ".VIEW" are also set to true here, but the block
                // below clears them again. The net rule is that .VIEW codes never get create or
                // update. For example, SYS.ROLES.MANAGE gets create and update, while
                // PURCH.ORDERS.DELETE gets neither.
                bool canCreate = code.Contains(".CREATE") || code.Contains(".MANAGE") || code.EndsWith(".VIEW");
                bool canUpdate = code.Contains(".EDIT") || code.Contains(".MANAGE") || code.EndsWith(".VIEW");
                // Managers never get delete, not even on .DELETE or .MANAGE codes.
                // PURCH.ORDERS.DELETE ends up as read, export and approve only.
                bool canDelete = false;
                // Approve depends only on the module prefix, not the action. SALES.ORDERS.VIEW and
                // PROD.ORDERS.DELETE both get approve, while FIN.JOURNAL.CREATE does not.
                bool canApprove = code.StartsWith("PURCH.") || code.StartsWith("SALES.") || code.StartsWith("PROD.");
                bool canExport = true;

                // VIEW permissions stay read-only
                if (code.EndsWith(".VIEW"))
                {
                    // This overrides the ".VIEW" terms above, so removing this block would give
                    // managers create and update rights on every view permission.
                    canCreate = false;
                    canUpdate = false;
                }

                missingForManager.Add(new RolePermission
                {
                    RoleId = managerRole.Id,
                    PermissionId = perm.Id,
                    CanCreate = canCreate,
                    CanRead = canRead,
                    CanUpdate = canUpdate,
                    CanDelete = canDelete,
                    CanApprove = canApprove,
                    CanExport = canExport,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }
        // Grants are saved only when something is missing, which keeps a re-run without changes
        // free of writes.
        if (missingForManager.Count > 0)
        {
            _context.RolePermissions.AddRange(missingForManager);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {missingForManager.Count} permissions assigned to MANAGER");
        }

        // Step 5: Give VIEWER role read-only access to all permissions (export only on VIEW)
        var missingForViewer = new List<RolePermission>();
        foreach (var perm in allPermissions)
        {
            // viewerRole is non-null at this point because the block above either found the role
            // or created it.
            if (!existingSet2.Contains($"{viewerRole!.Id}_{perm.Id}"))
            {
                // Viewers get read access on every permission and no write or approve rights.
                // Export is granted only on codes ending in ".VIEW", so FIN.BANK.VIEW can be
                // exported but FIN.BANK.MANAGE cannot.
                missingForViewer.Add(new RolePermission
                {
                    RoleId = viewerRole!.Id,
                    PermissionId = perm.Id,
                    CanCreate = false,
                    CanRead = true,
                    CanUpdate = false,
                    CanDelete = false,
                    CanApprove = false,
                    CanExport = perm.PermissionCode.EndsWith(".VIEW"),
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }
        if (missingForViewer.Count > 0)
        {
            _context.RolePermissions.AddRange(missingForViewer);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {missingForViewer.Count} permissions assigned to VIEWER");
        }

        // Step 6: Run comprehensive role templates seeder
        await SeedComprehensiveRolesAsync();
    }
}
