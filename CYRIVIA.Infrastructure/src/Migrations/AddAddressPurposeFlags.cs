/*
 * EF Core migration that adds two non-null purpose flags to MDM.Addresses and fills them from each
 * row's existing AddressType text. Down drops both columns.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260324195544_AddAddressPurposeFlags")]
    public partial class AddAddressPurposeFlags : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false gives existing rows a value, so any row whose AddressType
            // matches none of the codes in the Sql step keeps both flags false.
            migrationBuilder.AddColumn<bool>(
                name: "IsBillingAddress",
                schema: "MDM",
                table: "Addresses",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // This column must exist before the Sql step below, which updates both flags. For
            // example, a 'DEPO' row ends with both flags set to 1, and a 'FATURA' row gets only
            // IsBillingAddress.
            migrationBuilder.AddColumn<bool>(
                name: "IsShippingAddress",
                schema: "MDM",
                table: "Addresses",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Mevcut adresler için AddressType'e göre flag'leri doldur
            migrationBuilder.Sql(@"
                UPDATE MDM.Addresses SET IsBillingAddress = 1 WHERE AddressType = 'FATURA';
                UPDATE MDM.Addresses SET IsShippingAddress = 1 WHERE AddressType = 'SEVKIYAT';
                UPDATE MDM.Addresses SET IsBillingAddress = 1, IsShippingAddress = 1
                    WHERE AddressType IN ('DEPO', 'MERKEZ', 'SUBE');
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any flag edits made after Up are lost here. Running Up again rebuilds the flags only
            // from AddressType.
            migrationBuilder.DropColumn(
                name: "IsBillingAddress",
                schema: "MDM",
                table: "Addresses");

            migrationBuilder.DropColumn(
                name: "IsShippingAddress",
                schema: "MDM",
                table: "Addresses");
        }
    }
}
