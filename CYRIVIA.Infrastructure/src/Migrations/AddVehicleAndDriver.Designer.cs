#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CYRIVIA.Infrastructure.Data.CyriviaDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260221205648_AddVehicleAndDriver")]
    public partial class AddVehicleAndDriver : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
