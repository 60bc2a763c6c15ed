using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable SA1205 // Partial elements should declare an access modifier

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Data.CyriviaDbContext))]
    [Migration("20260227155644_RemoveFixedPriceColumn")]
    public partial class RemoveFixedPriceColumn : Migration
    {
    }
}
