using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable MA0048 // File name must match class name
namespace CYRIVIA.Infrastructure.Migrations;

/// <inheritdoc />
[DbContext(typeof(CyriviaDbContext))]
[Migration("20260216031219_AddEInvoiceFields")]
public partial class AddEInvoiceFields : Migration
{
}
