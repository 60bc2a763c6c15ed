#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260227225236_AddMultiOrderDeliveryNoteSupport")]
    public partial class AddMultiOrderDeliveryNoteSupport : Migration
    {
    }
}
