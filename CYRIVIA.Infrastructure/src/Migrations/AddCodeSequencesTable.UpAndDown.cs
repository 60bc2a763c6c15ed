/*
 * Entity Framework Core migration that adds a nullable QuyTrinhXuLyDeXuat column to two approval
 * tables and creates a CodeSequences table of named counters. Each counter row has a current
 * value, a format string, a prefix and a description. Up seeds five counters starting at zero.
 * Down reverses this by dropping the table and then both columns.
 */
using System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251208103049_AddCodeSequencesTable")]
    public partial class AddCodeSequencesTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows in DuyetDexuatMuasuas need no value when it
            // is added.
            migrationBuilder.AddColumn<string>(
                name: "QuyTrinhXuLyDeXuat",
                table: "DuyetDexuatMuasuas",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true,
                comment: "quy_trinh_xu_ly_de_xuat");

            // This uses the same definition as the previous column, applied to
            // DuyetDexuatDieuchuyens, and Down drops both columns.
            migrationBuilder.AddColumn<string>(
                name: "QuyTrinhXuLyDeXuat",
                table: "DuyetDexuatDieuchuyens",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true,
                comment: "quy_trinh_xu_ly_de_xuat");

            // CurrentValue defaults to 0 and LastIncrement defaults to the server time from
            // GETDATE() when an insert leaves them out. RowVersion is a SQL Server rowversion
            // column, which the server changes on every update of the row.
            migrationBuilder.CreateTable(
                name: "CodeSequences",
                columns: table => new
                {
                    SequenceName = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false, comment: "sequence_name"),
                    CurrentValue = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L, comment: "current_value"),
                    Format = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, comment: "format"),
                    Prefix = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, comment: "prefix"),
                    LastIncrement = table.Column<DateTime>(type: "datetime2(6)", nullable: false, defaultValueSql: "GETDATE()", comment: "last_increment"),
                    Description = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true, comment: "description"),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false, comment: "rowversion")
                },
                constraints: table =>
                {
                    // SequenceName is the primary key, so each counter name can appear only once,
                    // and seeding a duplicate name would fail.
                    table.PrimaryKey("PK_CodeSequences", x => x.SequenceName);
                },
                comment: "bang sequence");

            // The seed rows leave out LastIncrement and RowVersion, so the database fills them
            // from the GETDATE() default and the rowversion mechanism.
            migrationBuilder.InsertData(
                table: "CodeSequences",
                columns: new[] { "SequenceName", "CurrentValue", "Description", "Format", "Prefix" },
                values: new object[,]
                {
                    { "DeXuatMuaHang", 0L, "Sequence cho mã đề xuất mua hàng (DXMH)", "DXMH-YYYYMMDD-XXXXX", "DXMH" },
                    { "DeXuatMuaSua", 0L, "Sequence cho mã đề xuất mua sửa chữa (DXMS)", "DXMS-YYYYMMDD-XXXXX", "DXMS" },
                    { "DeXuatDieuChuyen", 0L, "Sequence cho mã đề xuất điều chuyển (DXDC)", "DXDC-YYYYMMDD-XXXXX", "DXDC" },
                    { "YeuCauXuatDung", 0L, "Sequence cho mã yêu cầu xuất dùng (YCXD)", "YCXD-YYYYMMDD-XXXXX", "YCXD" },
                    { "QuyTrinhXuLy", 0L, "Sequence cho mã quy trình xử lý (QTXL)", "QTXL-YYYYMMDD-XXXXX", "QTXL" }
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes every counter's current value, so counts restart
            // from the seed if Up runs again.
            migrationBuilder.DropTable(
                name: "CodeSequences");

            // Dropping this column deletes any values stored in it.
            migrationBuilder.DropColumn(
                name: "QuyTrinhXuLyDeXuat",
                table: "DuyetDexuatMuasuas");

            migrationBuilder.DropColumn(
                name: "QuyTrinhXuLyDeXuat",
                table: "DuyetDexuatDieuchuyens");
        }
    }
}
