using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260216220333_AddWarehouseAddressFields")]
    public partial class AddWarehouseAddressFields : Migration
    {
    }
}
