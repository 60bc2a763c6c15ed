using CYRIVIA.Application.DTOs.Migration;
using Microsoft.Data.SqlClient;
using Xunit;

namespace CYRIVIA.Tests.Migration;

/// <summary>Legacy (VALRETOR) migration rules that run without the legacy SQL Server.</summary>
public class MigrationTests
{
    [Fact]
    public void Connection_settings_use_windows_or_sql_login()
    {
        var settings = new ValretorConnectionSettings { Server = "127.0.0.1,1", Database = "VALRETOR2013", Username = "sa", Password = "x" };

        var windows = new SqlConnectionStringBuilder(settings.GetConnectionString());
        Assert.True(windows.IntegratedSecurity);
        Assert.Equal("", windows.UserID);
        Assert.Equal(("127.0.0.1,1", "VALRETOR2013"), (windows.DataSource, windows.InitialCatalog));

        settings.IntegratedSecurity = false;
        var sqlLogin = new SqlConnectionStringBuilder(settings.GetConnectionString());
        Assert.False(sqlLogin.IntegratedSecurity);
        Assert.Equal(("sa", "x"), (sqlLogin.UserID, sqlLogin.Password));
    }
}
