using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace CYRIVIA.Infrastructure.Data;

public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<CyriviaDbContext>
{
    public CyriviaDbContext CreateDbContext(string[] args)
    {
        // The path is relative to the working directory, so the tooling must run from a folder
        // beside CYRIVIA.Desktop; a missing appsettings.json throws.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(Path.Combine(Directory.GetCurrentDirectory(), "../CYRIVIA.Desktop"))
            .AddJsonFile("appsettings.json", optional: false)
            .Build();

        var optionsBuilder = new DbContextOptionsBuilder<CyriviaDbContext>();
        var connectionString = configuration.GetConnectionString("DefaultConnection");

        optionsBuilder.UseCyriviaDb(connectionString, configuration.SecilenSaglayici());

        return new CyriviaDbContext(optionsBuilder.Options);
    }
}
