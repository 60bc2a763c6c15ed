using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations;

/// <inheritdoc />
[DbContext(typeof(CyriviaDbContext))]
[Migration("20251217184324_AddProductionManagementEntities")]
public partial class AddProductionManagementEntities : Migration
{
    /// <summary>
    /// EF Core creates migrations by reflection, so this class needs a public parameterless
    /// constructor; it has no setup of its own.
    /// </summary>
    public AddProductionManagementEntities()
    {
    }
}
