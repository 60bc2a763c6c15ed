using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable SA1205 // Partial elements should declare an access modifier

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class RemoveFixedPriceColumn : Migration
    {
    }
}
