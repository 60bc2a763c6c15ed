using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations;

[DbContext(typeof(CyriviaDbContext))]
[Migration("20260320170019_AddPurchaseInvoiceEInvoiceStatus")]
public partial class AddPurchaseInvoiceEInvoiceStatus : Migration
{
}
