/*
 * Keeps the Permissions table and the ADMIN role's grants in step with a fixed in-code list of
 * permission codes, each carrying a display name, a module and a risk level. EnsureAsync first
 * reads every stored code, inserts only the codes the table lacks and saves them. It then looks up
 * the ADMIN role and, if that role exists, grants it every permission id it does not yet hold,
 * with all six action flags set. The two phases must run in this order, because the grant phase
 * queries the database for permission ids and sees only rows that were already saved. The method
 * returns a short Turkish summary of how many rows each phase added.
 */
using CYRIVIA.Domain.Entities.System;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// İzin garantileri: programın bildiği her izin kodu Permissions tablosunda bulunur ve ADMIN rolü
/// hepsine tam yetkiyle sahiptir. İdempotent — yalnız EKSİK satırlar eklenir, var olanlara
/// dokunulmaz. Her açılışta çalışır.
/// </summary>
public static class PermissionSeedService
{
    /// <summary>
    /// Matched by plain equality against Roles.RoleCode when looking up the role to grant. It is
    /// also inserted verbatim into the returned summary, so renaming it changes both the role that
    /// gets full rights and the text callers see.
    /// </summary>
    private const string YoneticiRolKodu = "ADMIN";

    /// <summary>The permission codes the program knows, with their names, modules and risk levels.</summary>
    internal static readonly List<(string Code, string Name, string Module, string Risk)> TemelIzinler = new()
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
            ("SYS.SERVER.VIEW", "Sunucu Yonetimi Goruntule", "SYS", "HIGH"),
            ("SYS.ADDRESS.RESOLVE", "Adres Cozumleme", "SYS", "MEDIUM"),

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
            ("MDM.GS1.MANAGE", "GS1 Barkod Onekleri Yonet", "MDM", "MEDIUM"),
            ("MDM.GEOGRAPHY.VIEW", "Ulke/Sehir/Ilce Goruntule", "MDM", "LOW"),
            ("MDM.GEOGRAPHY.MANAGE", "Ulke/Sehir/Ilce Yonet", "MDM", "MEDIUM"),
            ("MDM.PAYMENTTERMS.VIEW", "Odeme Sartlari Goruntule", "MDM", "LOW"),
            ("MDM.PAYMENTTERMS.MANAGE", "Odeme Sartlari Yonet", "MDM", "MEDIUM"),
            ("MDM.ACCGROUPS.VIEW", "Muhasebe Gruplari Goruntule", "MDM", "LOW"),
            ("MDM.ACCGROUPS.MANAGE", "Muhasebe Gruplari Yonet", "MDM", "MEDIUM"),
            ("MDM.LEDGER.VIEW", "Hesap Plani Goruntule", "MDM", "LOW"),
            ("MDM.LEDGER.MANAGE", "Hesap Plani Yonet", "MDM", "HIGH"),
            ("MDM.BANKS.VIEW", "Bankalar Goruntule", "MDM", "LOW"),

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
            ("HR.SHIFTS.SCHEDULE", "Vardiya Planlama", "HR", "MEDIUM"),
            ("HR.HOLIDAYS.MANAGE", "Resmi Tatiller Yonet", "HR", "MEDIUM"),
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
            ("PURCH.QUOTATIONS.VIEW", "Satin Alma Teklifleri Goruntule", "PURCH", "LOW"),

            // SALES — Sales
            ("SALES.ORDERS.VIEW", "Satis Siparisleri Goruntule", "SALES", "LOW"),
            ("SALES.ORDERS.CREATE", "Satis Siparisi Olustur", "SALES", "MEDIUM"),
            ("SALES.ORDERS.EDIT", "Satis Siparisi Duzenle", "SALES", "MEDIUM"),
            ("SALES.ORDERS.DELETE", "Satis Siparisi Sil", "SALES", "HIGH"),
            ("SALES.QUOTATIONS.VIEW", "Teklifler Goruntule", "SALES", "LOW"),
            ("SALES.QUOTATIONS.MANAGE", "Teklif Yonet", "SALES", "MEDIUM"),
            ("SALES.QUOTATIONS.CREATE", "Teklif Olustur", "SALES", "MEDIUM"),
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
            ("PROD.ORDERS.MANAGE", "Uretim Emri Yonet", "PROD", "MEDIUM"),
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
            ("QC.RECALL.VIEW", "Geri Cagirma Goruntule", "QC", "MEDIUM"),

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
            ("ACC.STATEMENT.VIEW", "Hesap Ekstresi Goruntule", "ACC", "LOW"),
            ("ACC.SUBLEDGER.VIEW", "Yardimci Defter Goruntule", "ACC", "LOW"),
            ("ACC.RECON.VIEW", "Mutabakat Kontrolleri Goruntule", "ACC", "LOW"),
            ("ACC.JOURNALAUDIT.VIEW", "Yevmiye Denetimi Goruntule", "ACC", "LOW"),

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
            ("NOTIF.MANAGE.VIEW", "Bildirim Yonetimi Goruntule", "NOTIF", "MEDIUM"),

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

    /// <summary>
    /// Takes a context owned by the caller and returns a summary string instead of throwing on
    /// "nothing to do". Work is split across up to two SaveChangesAsync calls with no explicit
    /// transaction around them. If the grant save fails, the new permission rows stay saved, and a
    /// later run adds only the missing grants, because both phases skip what already exists. The
    /// token is passed to every query and save, so cancellation can stop the run between the two
    /// phases.
    /// </summary>
    public static async Task<string> EnsureAsync(CyriviaDbContext ctx, CancellationToken ct = default)
    {
        // One UTC timestamp is taken for the whole run. Every permission and every grant created
        // by the same call therefore shares the same CreatedDate, which makes one run's rows easy
        // to pick out together.
        var simdi = DateTime.UtcNow;

        // Silinmiş/pasif satırların kodu da dolu sayılır; aynı kod ikinci kez eklenmez.
        var mevcut = new HashSet<string>(await ctx.Permissions.IgnoreQueryFilters()
            .Select(p => p.PermissionCode).ToListAsync(ct), StringComparer.OrdinalIgnoreCase);
        // Holds only the rows actually being added in this run. Its Count drives both the decision
        // to save and the "+N izin" part of the result.
        var yeniIzinler = new List<Permission>();
        // Walks the list in declaration order, so new rows are queued in the same order as they
        // appear in TemelIzinler. The tuple is deconstructed into its four parts for the entity
        // initialiser below.
        foreach (var (code, name, module, risk) in TemelIzinler)
        {
            // HashSet.Add returns false when the code is already present. Because the set compares
            // with OrdinalIgnoreCase, a stored "sys.users.view" blocks "SYS.USERS.VIEW". Because
            // each accepted code is added to the same set, a code listed twice in TemelIzinler is
            // queued only once. Example: if the table holds 300 of the listed codes, only the
            // remaining ones pass this check and reach the list.
            if (!mevcut.Add(code)) continue;
            // Description is built from the name plus a fixed Turkish suffix, e.g. "Urun Sil"
            // becomes "Urun Sil izni". Every new row starts active. Rows that already exist are
            // never reread or updated here, so later edits to a name or risk level in TemelIzinler
            // do not reach stored rows.
            yeniIzinler.Add(new Permission
            {
                PermissionCode = code,
                PermissionName = name,
                ModuleName = module,
                Description = name + " izni",
                RiskLevel = risk,
                IsActive = true,
                CreatedDate = simdi
            });
        }
        // Skipping the save when nothing is new keeps an up-to-date database free of a pointless
        // round trip. In that case the summary part for permissions is omitted.
        if (yeniIzinler.Count > 0)
        {
            // AddRange queues all new rows in one call; nothing reaches the database until the
            // save below.
            ctx.Permissions.AddRange(yeniIzinler);
            // This save must happen before the id query further down. An EF Core query reads from
            // the database, and rows that are only queued in the change tracker would not appear
            // in it, so ADMIN would miss grants for this run's new permissions until the next
            // start.
            await ctx.SaveChangesAsync(ct);
        }

        // ADMIN rolü yoksa (boş kurulum) yalnız izinler garanti edilir.
        var yetkiSayisi = 0;
        // Projecting to a nullable int makes FirstOrDefaultAsync return null when no role matches,
        // instead of 0, which could be mistaken for a real id. AsNoTracking is used because only
        // the id is needed. If several roles share the code, only the first row returned is used.
        var yonetici = await ctx.Roles.AsNoTracking()
            .Where(r => r.RoleCode == YoneticiRolKodu)
            .Select(r => (int?)r.Id).FirstOrDefaultAsync(ct);
        // With no ADMIN role, the grant phase is skipped entirely and yetkiSayisi stays 0. The
        // result then reports at most the permission count.
        if (yonetici.HasValue)
        {
            // IgnoreQueryFilters makes every existing grant row for this role count as held,
            // whether or not the context's filters would hide it. Such a row blocks a new grant
            // for the same permission and is left exactly as it is; this phase only inserts, never
            // changes flags or reactivates.
            var sahip = (await ctx.RolePermissions.IgnoreQueryFilters()
                .Where(rp => rp.RoleId == yonetici.Value)
                .Select(rp => rp.PermissionId).ToListAsync(ct)).ToHashSet();
            // Unlike the two queries above, this one keeps the context's query filters on
            // Permissions. So only permissions visible through those filters receive a grant,
            // whereas codes hidden by them still count as present when deciding what to insert.
            var izinIdleri = await ctx.Permissions.Select(p => p.Id).ToListAsync(ct);
            // Filtering in memory against the HashSet keeps the check cheap for each id. Example:
            // with 310 visible permission ids and 300 already granted to ADMIN, the loop body runs
            // 10 times.
            foreach (var izinId in izinIdleri.Where(id => !sahip.Contains(id)))
            {
                // Every new grant sets Create, Read, Update, Delete, Approve and Export all to
                // true, whatever the permission's risk level or whether the action applies to it.
                // This gives ADMIN full rights on each permission it receives here.
                ctx.RolePermissions.Add(new RolePermission
                {
                    RoleId = yonetici.Value,
                    PermissionId = izinId,
                    CanCreate = true, CanRead = true, CanUpdate = true,
                    CanDelete = true, CanApprove = true, CanExport = true,
                    IsActive = true,
                    CreatedDate = simdi
                });
                // Counts queued grants so the save below can be skipped when there are none, and
                // so the summary can report the number.
                yetkiSayisi++;
            }
            // Saves only the grants queued in this phase, since the permission rows were already
            // saved above. With no missing grants, no second round trip is made.
            if (yetkiSayisi > 0) await ctx.SaveChangesAsync(ct);
        }

        // Collects the non-empty parts of the summary, so a phase that changed nothing contributes
        // no text.
        var parcalar = new List<string>();
        // Reports the number of permission rows inserted in this run, e.g. "+3 izin" when three
        // codes were new.
        if (yeniIzinler.Count > 0) parcalar.Add($"+{yeniIzinler.Count} izin");
        // Reports grants added to ADMIN. On a first start with an existing ADMIN role, this can
        // equal the number of visible permission ids.
        if (yetkiSayisi > 0) parcalar.Add($"+{yetkiSayisi} {YoneticiRolKodu} yetkisi");
        // When neither phase changed anything, the fixed text "değişiklik yok" is returned.
        // Otherwise the parts are joined with a middle dot. Example: after adding three new codes
        // to TemelIzinler on a database where ADMIN already held every older permission, the
        // result is "+3 izin · +3 ADMIN yetkisi".
        return parcalar.Count == 0 ? "değişiklik yok" : string.Join(" · ", parcalar);
    }
}
