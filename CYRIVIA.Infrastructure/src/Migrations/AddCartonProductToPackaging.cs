/*
 * Adds an optional link from each packaging row in dbo.ProductPackagings to a carton product in
 * MDM.Products. Up adds the nullable column, indexes it, then adds the foreign key; Down removes
 * these in the reverse order.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260225014307_AddCartonProductToPackaging")]
    public partial class AddCartonProductToPackaging : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing packaging rows stay valid with no carton product set.
            migrationBuilder.AddColumn<int>(
                name: "CartonProductId",
                schema: "dbo",
                table: "ProductPackagings",
                type: "int",
                nullable: true);

            // Index on the new foreign key column, used for lookups and joins from packaging to
            // its carton product.
            migrationBuilder.CreateIndex(
                name: "IX_ProductPackagings_CartonProductId",
                schema: "dbo",
                table: "ProductPackagings",
                column: "CartonProductId");

            // Restrict blocks deleting a product while any packaging row still names it as its
            // carton.
            migrationBuilder.AddForeignKey(
                name: "FK_ProductPackagings_Products_CartonProductId",
                schema: "dbo",
                table: "ProductPackagings",
                column: "CartonProductId",
                principalSchema: "MDM",
                principalTable: "Products",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first, then the index, because the column can't be dropped while
            // either still refers to it.
            migrationBuilder.DropForeignKey(
                name: "FK_ProductPackagings_Products_CartonProductId",
                schema: "dbo",
                table: "ProductPackagings");

            migrationBuilder.DropIndex(
                name: "IX_ProductPackagings_CartonProductId",
                schema: "dbo",
                table: "ProductPackagings");

            migrationBuilder.DropColumn(
                name: "CartonProductId",
                schema: "dbo",
                table: "ProductPackagings");
        }
    }
}
