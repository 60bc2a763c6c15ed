#nullable disable

using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260320074057_AddEDocumentImportFields")]
    public partial class AddEDocumentImportFields : Migration
    {
    }
}
