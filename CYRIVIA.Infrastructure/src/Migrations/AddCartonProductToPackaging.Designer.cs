using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260225014307_AddCartonProductToPackaging")]
    public partial class AddCartonProductToPackaging : Migration
    {
    }
}
