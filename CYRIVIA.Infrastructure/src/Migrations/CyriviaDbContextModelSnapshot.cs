using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using CYRIVIA.Infrastructure.Data;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    partial class CyriviaDbContextModelSnapshot : ModelSnapshot
    {
    }
}
