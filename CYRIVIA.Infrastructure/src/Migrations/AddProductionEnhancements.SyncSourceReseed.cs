/*
 * Replaces the two seeded SyncSources rows. Up deletes the rows under their earlier Ids and
 * inserts rows under the Ids the context now seeds, keeping the same names, source types and base
 * URLs but with new timestamps. Down reverses this exactly: it removes the new Ids and restores
 * the earlier rows with their earlier timestamps, so running Up and then Down leaves the table as
 * it was.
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
    [Migration("20251208014548_AddProductionEnhancements")]
    public partial class AddProductionEnhancements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Deletes by primary key only, so other columns of the earlier row play no part in
            // matching.
            migrationBuilder.DeleteData(
                table: "SyncSources",
                keyColumn: "Id",
                keyValue: new Guid("0505e164-826f-41ac-9a51-72b1be557381"));

            migrationBuilder.DeleteData(
                table: "SyncSources",
                keyColumn: "Id",
                keyValue: new Guid("fcc1094f-57b6-4eaa-8eac-a6dd3af89d5f"));

            // Each values row must follow the column array in order, fourteen entries per row;
            // here AuthenticationType, ConfigurationJson, CreatedBy, LastSyncAt, PartnerId and
            // UpdatedBy are all inserted as null.
            migrationBuilder.InsertData(
                table: "SyncSources",
                columns: new[] { "Id", "AuthenticationType", "BaseUrl", "ConfigurationJson", "CreatedAt", "CreatedBy", "Description", "IsActive", "LastSyncAt", "Name", "PartnerId", "SourceType", "UpdatedAt", "UpdatedBy" },
                values: new object[,]
                {
                    { new Guid("3266e3d0-86d7-42a2-92f1-4e9baf29ec34"), null, "https://api.servicetrace.com", null, new DateTime(2025, 12, 8, 1, 45, 48, 315, DateTimeKind.Utc).AddTicks(4547), null, "Service Trace for personel detail information", true, null, "Service Trace", null, "ServiceTrace", new DateTime(2025, 12, 8, 1, 45, 48, 315, DateTimeKind.Utc).AddTicks(4547), null },
                    { new Guid("552f6bea-9b32-4da9-b1ed-022b2ff9f442"), null, "https://login.microsoftonline.com", null, new DateTime(2025, 12, 8, 1, 45, 48, 315, DateTimeKind.Utc).AddTicks(4503), null, "Microsoft Azure Active Directory for esnek çalışan", true, null, "Azure", null, "Azure", new DateTime(2025, 12, 8, 1, 45, 48, 315, DateTimeKind.Utc).AddTicks(4506), null }
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first removes the two rows Up inserted, using the Ids seeded in the context.
            migrationBuilder.DeleteData(
                table: "SyncSources",
                keyColumn: "Id",
                keyValue: new Guid("3266e3d0-86d7-42a2-92f1-4e9baf29ec34"));

            migrationBuilder.DeleteData(
                table: "SyncSources",
                keyColumn: "Id",
                keyValue: new Guid("552f6bea-9b32-4da9-b1ed-022b2ff9f442"));

            // Reinserts the earlier rows with their earlier Ids and timestamps, using the same
            // column order as Up, so keys and values line up as they did before Up ran.
            migrationBuilder.InsertData(
                table: "SyncSources",
                columns: new[] { "Id", "AuthenticationType", "BaseUrl", "ConfigurationJson", "CreatedAt", "CreatedBy", "Description", "IsActive", "LastSyncAt", "Name", "PartnerId", "SourceType", "UpdatedAt", "UpdatedBy" },
                values: new object[,]
                {
                    { new Guid("0505e164-826f-41ac-9a51-72b1be557381"), null, "https://login.microsoftonline.com", null, new DateTime(2025, 12, 8, 1, 40, 27, 246, DateTimeKind.Utc).AddTicks(9494), null, "Microsoft Azure Active Directory for esnek çalışan", true, null, "Azure", null, "Azure", new DateTime(2025, 12, 8, 1, 40, 27, 246, DateTimeKind.Utc).AddTicks(9497), null },
                    { new Guid("fcc1094f-57b6-4eaa-8eac-a6dd3af89d5f"), null, "https://api.servicetrace.com", null, new DateTime(2025, 12, 8, 1, 40, 27, 246, DateTimeKind.Utc).AddTicks(9547), null, "Service Trace for personel detail information", true, null, "Service Trace", null, "ServiceTrace", new DateTime(2025, 12, 8, 1, 40, 27, 246, DateTimeKind.Utc).AddTicks(9547), null }
                });
        }
    }
}
