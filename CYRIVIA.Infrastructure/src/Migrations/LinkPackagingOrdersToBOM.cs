using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <summary>
    /// Link existing PackagingOrders to Packaging BOMs.
    /// - Backfill BOMId by matching SourceProductId to bom.ProductId
    /// - Convert SourceProductId to actual raw material (BOMDetails.ComponentProductId)
    /// </summary>
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260228084220_LinkPackagingOrdersToBOM")]
    public partial class LinkPackagingOrdersToBOM : Migration
    {
        /// <summary>
        /// Order matters: step 1 must set BOMId before step 2, which only rewrites orders whose
        /// SourceProductId still equals the BOM's ProductId; a rerun skips converted rows, since
        /// their SourceProductId no longer matches. Step 2 joins on BOMId with no BOMType or
        /// IsActive filter, so a BOMId set before this migration is also converted if its product
        /// matches. A BOM with no BOMDetails rows leaves the order linked but unconverted. Step 2b
        /// then links orders already holding a raw material; when a component appears in several
        /// active packaging BOMs, the highest BOM Id wins. In step 1, if several active packaging
        /// BOMs share one ProductId, SQL Server picks one of them without a defined order. Down is
        /// not an exact inverse: it also rewrites rows step 2b linked and rows linked before this
        /// migration, and it clears every BOMId.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Step 1: Backfill BOMId for packaging orders where SourceProductId matches an active packaging BOM's ProductId
            migrationBuilder.Sql(@"
                UPDATE po
                SET po.BOMId = bom.Id
                FROM dbo.PackagingOrders po
                INNER JOIN Production.BillOfMaterials bom
                    ON bom.ProductId = po.SourceProductId
                    AND bom.BOMType = 'Packaging'
                    AND bom.IsActive = 1
                WHERE po.BOMId IS NULL
            ");

            // Step 2: Convert SourceProductId from BOM product to first BOMDetails component
            // Only for orders that now have a BOMId AND whose SourceProductId equals the BOM's ProductId
            // Uses ItemSequence ordering to pick the primary raw material
            migrationBuilder.Sql(@"
                UPDATE po
                SET po.SourceProductId = bd.ComponentProductId
                FROM dbo.PackagingOrders po
                INNER JOIN Production.BillOfMaterials bom ON bom.Id = po.BOMId
                INNER JOIN (
                    SELECT BOMId, ComponentProductId
                    FROM (
                        SELECT BOMId, ComponentProductId,
                               ROW_NUMBER() OVER (PARTITION BY BOMId ORDER BY ItemSequence) AS rn
                        FROM Production.BOMDetails
                    ) ranked
                    WHERE rn = 1
                ) bd ON bd.BOMId = bom.Id
                WHERE po.BOMId IS NOT NULL
                    AND po.SourceProductId = bom.ProductId
            ");

            // Step 2b: Handle PackagingOrders where SourceProductId is already the raw material
            // but BOMId was not yet set.
            // Match po.SourceProductId against BOMDetails.ComponentProductId to find the BOM.
            migrationBuilder.Sql(@"
                UPDATE po
                SET po.BOMId = matched.BOMId
                FROM dbo.PackagingOrders po
                INNER JOIN (
                    SELECT bd.ComponentProductId, bd.BOMId,
                           ROW_NUMBER() OVER (PARTITION BY bd.ComponentProductId ORDER BY bom.Id DESC) as rn
                    FROM Production.BOMDetails bd
                    INNER JOIN Production.BillOfMaterials bom ON bom.Id = bd.BOMId
                    WHERE bom.BOMType = 'Packaging' AND bom.IsActive = 1
                ) matched ON matched.ComponentProductId = po.SourceProductId AND matched.rn = 1
                WHERE po.BOMId IS NULL
            ");
        }

        /// <summary>
        /// Rollback: Revert SourceProductId back to BOM's ProductId and clear BOMId.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restore SourceProductId to the BOM's output ProductId
            migrationBuilder.Sql(@"
                UPDATE po
                SET po.SourceProductId = bom.ProductId
                FROM dbo.PackagingOrders po
                INNER JOIN Production.BillOfMaterials bom ON bom.Id = po.BOMId
                WHERE po.BOMId IS NOT NULL
            ");

            // Clear the BOMId column
            migrationBuilder.Sql(@"
                UPDATE dbo.PackagingOrders
                SET BOMId = NULL
                WHERE BOMId IS NOT NULL
            ");
        }
    }
}
