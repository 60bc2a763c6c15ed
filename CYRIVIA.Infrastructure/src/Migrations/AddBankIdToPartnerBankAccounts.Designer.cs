using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CYRIVIA.Infrastructure.Data;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260317004756_AddBankIdToPartnerBankAccounts")]
    public partial class AddBankIdToPartnerBankAccounts : Migration
    {
    }
}
