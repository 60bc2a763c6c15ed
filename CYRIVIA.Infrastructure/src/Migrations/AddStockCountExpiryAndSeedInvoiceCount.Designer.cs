using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using CYRIVIA.Infrastructure.Data;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations;

/// <inheritdoc />
[DbContext(typeof(CyriviaDbContext))]
[Migration("20260216225122_AddStockCountExpiryAndSeedInvoiceCount")]
public partial class AddStockCountExpiryAndSeedInvoiceCount : Migration
{
}
