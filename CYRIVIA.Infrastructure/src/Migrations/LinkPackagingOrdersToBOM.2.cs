using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class LinkPackagingOrdersToBOM : Migration
    {
    }
}
