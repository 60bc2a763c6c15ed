/*
 * Removes the FixedPrice column from Customer.CustomerDiscounts after first deleting the rows that
 * carry a positive fixed price; reverting re-adds the column empty.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::CYRIVIA.Infrastructure.Data.CyriviaDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260227155644_RemoveFixedPriceColumn")]
    public partial class RemoveFixedPriceColumn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Must run before the drop, while FixedPrice still exists; rows with null or zero
            // FixedPrice are kept.
            migrationBuilder.Sql("DELETE FROM [Customer].[CustomerDiscounts] WHERE [FixedPrice] IS NOT NULL AND [FixedPrice] > 0");
            
            migrationBuilder.DropColumn(name: "FixedPrice", schema: "Customer", table: "CustomerDiscounts");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every existing row gets null here; rows deleted by Up are not restored.
            migrationBuilder.AddColumn<decimal>(name: "FixedPrice", schema: "Customer", table: "CustomerDiscounts", type: "decimal(18,4)", precision: 18, scale: 4, nullable: true);
        }
    }
}
