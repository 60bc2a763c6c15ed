using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251223190223_AddCurrencyToPriceListItem")]
    partial class AddCurrencyToPriceListItem
    {
    }
}
