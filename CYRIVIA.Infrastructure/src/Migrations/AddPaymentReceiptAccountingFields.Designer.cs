#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CYRIVIA.Infrastructure.Data.CyriviaDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260309011526_AddPaymentReceiptAccountingFields")]
    public partial class AddPaymentReceiptAccountingFields : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
