using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    using DynMigration = Microsoft.EntityFrameworkCore.Migrations.Migration;
    using DynMigrationAttribute = Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute;
    using DynDbContextAttribute = Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute;

    /// <inheritdoc />
    [DynDbContextAttribute(typeof(Data.CyriviaDbContext))]
    [DynMigrationAttribute("20260316191610_AddBankEntity")]
    public partial class AddBankEntity : DynMigration
    {
    }
}
