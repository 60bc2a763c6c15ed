namespace CYRIVIA.Infrastructure.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CYRIVIA.Infrastructure.Data;

[DbContext(typeof(CyriviaDbContext))]
[Migration("20251207100303_AddCustomerDiscountExclusionTable")]
public partial class AddCustomerDiscountExclusionTable : Migration
{
    /// <summary>
    /// EF Core creates migrations through a public parameterless constructor, so this must keep
    /// taking no arguments.
    /// </summary>
    public AddCustomerDiscountExclusionTable()
    {
    }
}
