using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CYRIVIA.Infrastructure.Data;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20251223144522_AddBarcodeGenerationSystem")]
    public partial class AddBarcodeGenerationSystem : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
