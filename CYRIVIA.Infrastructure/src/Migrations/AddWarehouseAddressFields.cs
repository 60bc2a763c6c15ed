/*
 * An Entity Framework Core migration that adds four optional text columns (Address, City,
 * Description, District) to the MDM.Warehouses table and then inserts nine warehouse rows that
 * fill them. Up adds the columns first because the raw SQL insert names them. Down drops the same
 * four columns.
 */
using System.Linq.Expressions;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260216220333_AddWarehouseAddressFields")]
    public partial class AddWarehouseAddressFields : Migration
    {
        /// <summary>
        /// Runs its steps in order: the four column additions, then the insert.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every new column is nullable, so existing warehouse rows get NULL and need no
            // default. The seed rows can also leave Address, District or City empty, as codes
            // 0003, 0008 and 0009 do.
            migrationBuilder.AddColumn<string>(
                name: "Address",
                schema: "MDM",
                table: "Warehouses",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "City",
                schema: "MDM",
                table: "Warehouses",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Description",
                schema: "MDM",
                table: "Warehouses",
                type: "nvarchar(max)",
                nullable: true);

            // This must come before the insert below. The insert writes District along with
            // Address, City and Description, and it would fail if any of those columns were
            // missing. It also needs the table's other listed columns, such as WarehouseCode and
            // IsActive, to already exist.
            migrationBuilder.AddColumn<string>(
                name: "District",
                schema: "MDM",
                table: "Warehouses",
                type: "nvarchar(max)",
                nullable: true);

            // Seed warehouse data
            migrationBuilder.Sql(@"
INSERT INTO MDM.Warehouses (WarehouseCode, WarehouseName, WarehouseType, IsTemperatureControlled, Address, District, City, [Description], IsActive, IsDeleted, CreatedDate)
VALUES
(N'0001', N'FABRIKA DEPO', N'FINISHED', 0, N'Örnek Yolu 1.Km. No:1', N'Örnekköy', N'Ankara', N'Ana üretim deposu', 1, 0, GETUTCDATE()),
(N'0002', N'TOPTAN DEPO', N'FINISHED', 0, N'Örnek Sitesi 1.Blok No:2', N'Örnekmahalle', N'Ankara', N'Toptan satış deposu', 1, 0, GETUTCDATE()),
(N'0003', N'FABRIKA STAND', N'FINISHED', 0, N'Fabrika', NULL, N'Ankara', N'Fabrika satış standı', 1, 0, GETUTCDATE()),
(N'0004', N'SOĞUK ZİNCİR DEPO', N'COLD', 1, N'Örnek Mah. No:3', N'Örnekilçe', N'Ankara', N'Soğuk zincir lojistik deposu (Epsilon Lojistik)', 1, 0, GETUTCDATE()),
(N'0005', N'MERSİN DEPO', N'TRANSIT', 0, N'Örnek Mah. Örnek Cad. No:4', N'Örnekilçe', N'Mersin', N'Mersin dağıtım deposu', 1, 0, GETUTCDATE()),
(N'0006', N'ALFA HAMMADDE', N'RAW', 0, N'Örnek Mah. Örnek Sok. No:5', N'Örnekilçe', N'İstanbul', N'Hammadde deposu (Alfa Hammadde)', 1, 0, GETUTCDATE()),
(N'0007', N'BETA DEPO', N'FINISHED', 0, N'Örnek Organize Sanayi', N'Örnekköy', N'Ankara', N'Depolama/dağıtım', 1, 0, GETUTCDATE()),
(N'0008', N'GAMA EKİPMAN', N'RAW', 0, NULL, NULL, NULL, N'Makine/ekipman deposu', 1, 0, GETUTCDATE()),
(N'0009', N'DELTA DEPO 2', N'FINISHED', 0, NULL, NULL, NULL, N'İkinci depo', 1, 0, GETUTCDATE());
");
        }

        /// <summary>
        /// Reverses Up's schema change only. The nine inserted rows stay in the table and lose just
        /// their address and description values.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drop order does not matter, since the four columns are independent of each
            // other.
            migrationBuilder.DropColumn(
                name: "Address",
                schema: "MDM",
                table: "Warehouses");

            migrationBuilder.DropColumn(
                name: "City",
                schema: "MDM",
                table: "Warehouses");

            migrationBuilder.DropColumn(
                name: "Description",
                schema: "MDM",
                table: "Warehouses");

            migrationBuilder.DropColumn(
                name: "District",
                schema: "MDM",
                table: "Warehouses");
        }
    }
}
