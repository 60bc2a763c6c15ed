using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CYRIVIA.Infrastructure.Data;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <summary>
    /// Adds ProductList entity and CustomerProductAssignment many-to-many table.
    /// </summary>
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251207200500_AddProductListsAndCustomerProductAssignments")]
    public partial class AddProductListsAndCustomerProductAssignments : Migration
    {
    }
}
