/*
 * Extends the production schema. Up adds columns to shift definitions, production orders,
 * production groups and bills of materials, and moves the BOMOutputs table into the Production
 * schema. It replaces the ProductionGroups default-BOM foreign key on DefaultBOMId with one on a
 * new DefaultBOMId1 column, and links each bill of materials to an optional production group. It
 * then runs raw SQL that fills the new shift columns and sets blank BOMType values to 'Standard'.
 * Down drops constraints and indexes before the columns they use, and restores the DefaultBOMId
 * index and key.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260224123306_AddProductionModuleEnhancements")]
    public partial class AddProductionModuleEnhancements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old default-BOM key and then its index are removed here, but the DefaultBOMId
            // column itself stays; the same link to BillOfMaterials is rebuilt further down on
            // DefaultBOMId1.
            migrationBuilder.DropForeignKey(
                name: "FK_ProductionGroups_BillOfMaterials_DefaultBOMId",
                schema: "dbo",
                table: "ProductionGroups");

            migrationBuilder.DropIndex(
                name: "IX_ProductionGroups_DefaultBOMId",
                schema: "dbo",
                table: "ProductionGroups");

            // Giving the same table name with a new schema moves BOMOutputs from dbo into
            // Production rather than creating a second table; Down moves it back.
            migrationBuilder.RenameTable(
                name: "BOMOutputs",
                schema: "dbo",
                newName: "BOMOutputs",
                newSchema: "Production");

            // Existing shift rows get 0 here; the seed SQL later in Up sets 30 on every shift it
            // matches by code or name, and its fallback pass replaces 0 with 30 but keeps any
            // nonzero value.
            migrationBuilder.AddColumn<int>(
                name: "BreakDurationMinutes",
                schema: "HR",
                table: "ShiftDefinitions",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Description stays null unless the seed matches the shift; the three named UPDATEs
            // run in order, so a row matching several patterns, such as ShiftCode 'SABAH' with a
            // name containing 'Gece', ends with the 'C' values.
            migrationBuilder.AddColumn<string>(
                name: "Description",
                schema: "HR",
                table: "ShiftDefinitions",
                type: "nvarchar(max)",
                nullable: true);

            // The empty-string default is what the seed's fallback pass looks for: shifts still
            // holding '' after the named UPDATEs are numbered by Id and lettered from that number,
            // so the second such row gets 'B' and a fourth gets CHAR(64 + 4), which is 'D'.
            migrationBuilder.AddColumn<string>(
                name: "ShiftLetter",
                schema: "HR",
                table: "ShiftDefinitions",
                type: "nvarchar(1)",
                maxLength: 1,
                nullable: false,
                defaultValue: "");

            // Every existing shift starts at 0; the seed sets 1, 2 or 3 for the named shifts and
            // the row number for shifts handled by the fallback pass.
            migrationBuilder.AddColumn<int>(
                name: "SortOrder",
                schema: "HR",
                table: "ShiftDefinitions",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "IsPlanned",
                schema: "Production",
                table: "ProductionOrders",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Both order columns are safe to add to populated tables: IsPlanned defaults to false,
            // and LotNumber is nullable with a non-unique index, so missing or repeated lot
            // numbers are accepted.
            migrationBuilder.AddColumn<string>(
                name: "LotNumber",
                schema: "Production",
                table: "ProductionOrders",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            // Every group starts with DefaultBOMId1 null; this migration does not copy existing
            // DefaultBOMId values into it.
            migrationBuilder.AddColumn<int>(
                name: "DefaultBOMId1",
                schema: "dbo",
                table: "ProductionGroups",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ShortCode",
                schema: "dbo",
                table: "ProductionGroups",
                type: "nvarchar(5)",
                maxLength: 5,
                nullable: true);

            // decimal(18,4) keeps four places after the point and up to 14 before it, so a rate
            // such as 0.0125 is stored exactly.
            migrationBuilder.AddColumn<decimal>(
                name: "EvaporationRate",
                schema: "Production",
                table: "BillOfMaterials",
                type: "decimal(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Notes",
                schema: "Production",
                table: "BillOfMaterials",
                type: "nvarchar(500)",
                maxLength: 500,
                nullable: true);

            // Nullable so existing bills of materials need no group; through the SetNull key
            // below, deleting a group clears this column on its bills of materials instead of
            // deleting them.
            migrationBuilder.AddColumn<int>(
                name: "ProductionGroupId",
                schema: "Production",
                table: "BillOfMaterials",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProductionOrders_LotNumber",
                schema: "Production",
                table: "ProductionOrders",
                column: "LotNumber");

            migrationBuilder.CreateIndex(
                name: "IX_ProductionGroups_DefaultBOMId1",
                schema: "dbo",
                table: "ProductionGroups",
                column: "DefaultBOMId1");

            // The filter leaves rows with a null ShortCode out of the unique index, so any number
            // of groups can have no code while non-null codes must all differ.
            migrationBuilder.CreateIndex(
                name: "IX_ProductionGroups_ShortCode",
                schema: "dbo",
                table: "ProductionGroups",
                column: "ShortCode",
                unique: true,
                filter: "[ShortCode] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_BillOfMaterials_ProductionGroupId",
                schema: "Production",
                table: "BillOfMaterials",
                column: "ProductionGroupId");

            migrationBuilder.AddForeignKey(
                name: "FK_BillOfMaterials_ProductionGroups_ProductionGroupId",
                schema: "Production",
                table: "BillOfMaterials",
                column: "ProductionGroupId",
                principalSchema: "dbo",
                principalTable: "ProductionGroups",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // With no onDelete given, EF uses NoAction, so the database refuses to delete a bill
            // of materials that some group still names in DefaultBOMId1.
            migrationBuilder.AddForeignKey(
                name: "FK_ProductionGroups_BillOfMaterials_DefaultBOMId1",
                schema: "dbo",
                table: "ProductionGroups",
                column: "DefaultBOMId1",
                principalSchema: "Production",
                principalTable: "BillOfMaterials",
                principalColumn: "Id");

            // ═══════════════════════════════════════════════════════════
            //  SEED: Vardiya Tanımları (ShiftLetter, SortOrder, BreakDuration)
            // ═══════════════════════════════════════════════════════════
            migrationBuilder.Sql(@"
                -- Sabah vardiyası
                UPDATE HR.ShiftDefinitions
                SET ShiftLetter = 'A', SortOrder = 1, BreakDurationMinutes = 30,
                    Description = N'Sabah Vardiyası (07:30-15:30)'
                WHERE ShiftCode = 'SABAH' OR ShiftName LIKE N'%Sabah%' OR ShiftName LIKE N'%sabah%';

                -- Akşam vardiyası
                UPDATE HR.ShiftDefinitions
                SET ShiftLetter = 'B', SortOrder = 2, BreakDurationMinutes = 30,
                    Description = N'Akşam Vardiyası (15:30-23:30)'
                WHERE ShiftCode = 'AKSAM' OR ShiftName LIKE N'%Ak%am%' OR ShiftName LIKE N'%aksam%';

                -- Gece vardiyası
                UPDATE HR.ShiftDefinitions
                SET ShiftLetter = 'C', SortOrder = 3, BreakDurationMinutes = 30,
                    Description = N'Gece Vardiyası (23:30-07:30)'
                WHERE ShiftCode = 'GECE' OR ShiftName LIKE N'%Gece%' OR ShiftName LIKE N'%gece%';

                -- Eğer hiç ShiftLetter atanmadıysa, sırayla ata
                ;WITH Unassigned AS (
                    SELECT Id, ROW_NUMBER() OVER (ORDER BY Id) AS RowNum
                    FROM HR.ShiftDefinitions
                    WHERE ShiftLetter = ''
                )
                UPDATE s
                SET s.ShiftLetter = CASE u.RowNum WHEN 1 THEN 'A' WHEN 2 THEN 'B' WHEN 3 THEN 'C' ELSE CHAR(64 + u.RowNum) END,
                    s.SortOrder = u.RowNum,
                    s.BreakDurationMinutes = CASE WHEN s.BreakDurationMinutes = 0 THEN 30 ELSE s.BreakDurationMinutes END
                FROM HR.ShiftDefinitions s
                INNER JOIN Unassigned u ON s.Id = u.Id;

                -- BOMType null/boş olan mevcut reçeteleri 'Standard' olarak güncelle
                UPDATE Production.BillOfMaterials
                SET BOMType = 'Standard'
                WHERE BOMType IS NULL OR BOMType = '';
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both new foreign keys go first, because SQL Server will not drop a column that a
            // constraint or index still references.
            migrationBuilder.DropForeignKey(
                name: "FK_BillOfMaterials_ProductionGroups_ProductionGroupId",
                schema: "Production",
                table: "BillOfMaterials");

            migrationBuilder.DropForeignKey(
                name: "FK_ProductionGroups_BillOfMaterials_DefaultBOMId1",
                schema: "dbo",
                table: "ProductionGroups");

            // These indexes are dropped before their columns for the same reason.
            migrationBuilder.DropIndex(
                name: "IX_ProductionOrders_LotNumber",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropIndex(
                name: "IX_ProductionGroups_DefaultBOMId1",
                schema: "dbo",
                table: "ProductionGroups");

            migrationBuilder.DropIndex(
                name: "IX_ProductionGroups_ShortCode",
                schema: "dbo",
                table: "ProductionGroups");

            migrationBuilder.DropIndex(
                name: "IX_BillOfMaterials_ProductionGroupId",
                schema: "Production",
                table: "BillOfMaterials");

            // Dropping these columns also discards the seeded letters, sort orders, break times
            // and descriptions; BOMType values that Up set to 'Standard' are not reverted.
            migrationBuilder.DropColumn(
                name: "BreakDurationMinutes",
                schema: "HR",
                table: "ShiftDefinitions");

            migrationBuilder.DropColumn(
                name: "Description",
                schema: "HR",
                table: "ShiftDefinitions");

            migrationBuilder.DropColumn(
                name: "ShiftLetter",
                schema: "HR",
                table: "ShiftDefinitions");

            migrationBuilder.DropColumn(
                name: "SortOrder",
                schema: "HR",
                table: "ShiftDefinitions");

            migrationBuilder.DropColumn(
                name: "IsPlanned",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "LotNumber",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "DefaultBOMId1",
                schema: "dbo",
                table: "ProductionGroups");

            migrationBuilder.DropColumn(
                name: "ShortCode",
                schema: "dbo",
                table: "ProductionGroups");

            migrationBuilder.DropColumn(
                name: "EvaporationRate",
                schema: "Production",
                table: "BillOfMaterials");

            migrationBuilder.DropColumn(
                name: "Notes",
                schema: "Production",
                table: "BillOfMaterials");

            migrationBuilder.DropColumn(
                name: "ProductionGroupId",
                schema: "Production",
                table: "BillOfMaterials");

            // Moves BOMOutputs back to dbo, undoing the schema transfer done in Up.
            migrationBuilder.RenameTable(
                name: "BOMOutputs",
                schema: "Production",
                newName: "BOMOutputs",
                newSchema: "dbo");

            // The index and key on DefaultBOMId are recreated only after DefaultBOMId1 and its key
            // are gone; adding the key requires existing DefaultBOMId values to still point at
            // valid BillOfMaterials rows.
            migrationBuilder.CreateIndex(
                name: "IX_ProductionGroups_DefaultBOMId",
                schema: "dbo",
                table: "ProductionGroups",
                column: "DefaultBOMId");

            migrationBuilder.AddForeignKey(
                name: "FK_ProductionGroups_BillOfMaterials_DefaultBOMId",
                schema: "dbo",
                table: "ProductionGroups",
                column: "DefaultBOMId",
                principalSchema: "Production",
                principalTable: "BillOfMaterials",
                principalColumn: "Id");
        }
    }
}
