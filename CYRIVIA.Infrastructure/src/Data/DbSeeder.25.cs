namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
}
