#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddMultiOrderDeliveryNoteSupport : Migration
    {
    }
}
