/*
 * Adds a nullable datetime2 ExpiryDate column to Warehouse.StockCountDetails, then seeds one stock
 * count for warehouse 1 with thirteen detail lines through raw SQL. The column is added first
 * because the detail insert lists ExpiryDate among its columns. The header's new identity is read
 * with SCOPE_IDENTITY right after its insert and reused as StockCountId on every detail row, so
 * both inserts must stay in the same batch and in this order. Each line has SystemQuantity 0 with
 * CountedQuantity equal to Variance, so the counted stock shows entirely as surplus against an
 * empty book figure. One product merges two invoice lines, 84 plus 210, into 294. All lines use
 * UnitId 1 and get a lot number built from the prefix, the count date and the product code.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <summary>
    /// Fatura verilerinden gelen stoklarin StockCount icerisine alinmasi.
    /// Tarih: 15.01.2026, Kaynak: 3 fatura
    /// 13 farkli urun, toplam 840 adet (0096'da 294 adet)
    /// + ExpiryDate (SKT) alani eklenmistir.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CYRIVIA.Infrastructure.Data.CyriviaDbContext))]
    [Migration("20260216225122_AddStockCountExpiryAndSeedInvoiceCount")]
    public partial class AddStockCountExpiryAndSeedInvoiceCount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1) StockCountDetails tablosuna ExpiryDate kolonu ekle
            migrationBuilder.AddColumn<DateTime>(
                name: "ExpiryDate",
                schema: "Warehouse",
                table: "StockCountDetails",
                type: "datetime2",
                nullable: true);

            // 2) Fatura verilerinden StockCount + StockCountDetail olustur
            migrationBuilder.Sql(@"
-- StockCount olustur (FABRIKA DEPO, WarehouseId=1)
INSERT INTO [Warehouse].[StockCounts]
    (CountNumber, CountDate, WarehouseId, WarehouseLocationId, [Description], [Status], StartedDate, CompletedDate, ApprovedBy, ApprovedDate, Notes, IsActive, IsDeleted, CreatedDate)
VALUES
    (N'SC20260115-NOVA', '2026-01-15', 1, NULL,
     N'NOVA2013 fatura verileri ile baslangic envanter sayimi (S3123438, S3123437, S3123436)',
     0, NULL, NULL, NULL, NULL,
     N'3 faturadan 13 urun: Kadayif, Sekerpare, Kemalpasa, Gullac, Yufka cesitleri',
     1, 0, GETUTCDATE());

DECLARE @CountId INT = SCOPE_IDENTITY();

-- 13 urun icin StockCountDetail kayitlari
-- Fatura S3123438: 1099 (150 KG)
-- Fatura S3123437: 0034(48), 0041(48), 0062(24), 0076(12), 0096(84), 0492(24), 0508(24), 1084(24), 1085(24), 4933(84), M0077(24)
-- Fatura S3123436: 0096(210), 1071(60)
-- NOT: 0096 iki faturada var, toplam 294

INSERT INTO [Warehouse].[StockCountDetails]
    (StockCountId, LineNumber, ProductId, InventoryLotId, LotNumber, UnitId, SystemQuantity, CountedQuantity, Variance, CountedBy, CountedDate, IsAdjusted, ExpiryDate, Notes, IsActive, IsDeleted, CreatedDate)
VALUES
    (@CountId,  1,   5, NULL, N'LOT-20260115-0034', 1, 0,  48,  48, NULL, NULL, 0, NULL, N'NOVA FINDIKLI SEKERPARE 250 G — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId,  2,   6, NULL, N'LOT-20260115-0041', 1, 0,  48,  48, NULL, NULL, 0, NULL, N'NOVA SADE SEKERPARE 250 G — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId,  3,   8, NULL, N'LOT-20260115-0062', 1, 0,  24,  24, NULL, NULL, 0, NULL, N'NOVA KEMALPASA TATLISI EKO BOY — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId,  4,  12, NULL, N'LOT-20260115-0076', 1, 0,  12,  12, NULL, NULL, 0, NULL, N'NOVA GULLAC 100 GR — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId,  5,  22, NULL, N'LOT-20260115-0096', 1, 0, 294, 294, NULL, NULL, 0, NULL, N'NOVA KEMALPASA PK 140 G — Fatura S3123437(84) + S3123436(210)', 1, 0, GETUTCDATE()),
    (@CountId,  6,  72, NULL, N'LOT-20260115-0492', 1, 0,  24,  24, NULL, NULL, 0, NULL, N'NOVA SARMA KADAYIF 350 G — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId,  7,  73, NULL, N'LOT-20260115-0508', 1, 0,  24,  24, NULL, NULL, 0, NULL, N'NOVA LOKMA KADAYIF 350 G — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId,  8, 120, NULL, N'LOT-20260115-1071', 1, 0,  60,  60, NULL, NULL, 0, NULL, N'NOVA UCGEN YUFKA 360 GR — Fatura S3123436', 1, 0, GETUTCDATE()),
    (@CountId,  9, 127, NULL, N'LOT-20260115-1084', 1, 0,  24,  24, NULL, NULL, 0, NULL, N'NOVA FINCAN KADAYIF 300 G — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId, 10, 128, NULL, N'LOT-20260115-1085', 1, 0,  24,  24, NULL, NULL, 0, NULL, N'NOVA EL BURMA KADAYIF 250 GRAM — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId, 11, 129, NULL, N'LOT-20260115-1099', 1, 0, 150, 150, NULL, NULL, 0, NULL, N'NOVA DOKME KURU KADAYIF 3 KG — Fatura S3123438 (150 KG)', 1, 0, GETUTCDATE()),
    (@CountId, 12, 171, NULL, N'LOT-20260115-4933', 1, 0,  84,  84, NULL, NULL, 0, NULL, N'NOVA PEYNIR TATLISI 140 G — Fatura S3123437', 1, 0, GETUTCDATE()),
    (@CountId, 13, 424, NULL, N'LOT-20260115-M0077', 1, 0,  24,  24, NULL, NULL, 0, NULL, N'NOVA MUHALLEBILIK KADAYIF 500 GR — Fatura S3123437', 1, 0, GETUTCDATE());
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the ExpiryDate column is dropped here. The count header and the thirteen detail
            // rows inserted by Up stay in the tables. Any expiry values stored in that column
            // after the migration ran are lost when it is dropped.
            migrationBuilder.DropColumn(
                name: "ExpiryDate",
                schema: "Warehouse",
                table: "StockCountDetails");
        }
    }
}
