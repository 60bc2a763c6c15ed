using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure
{
    public static class DependencyInjection
    {
        /// <summary>
        /// Registers the data layer and the infrastructure services that the desktop takes from the
        /// container without registering them itself. The provider comes from Database:Provider and
        /// the connection string from ConnectionStrings:DefaultConnection. Returns the same
        /// collection so calls can be chained.
        /// </summary>
        public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
        {
            var connectionString = configuration.GetConnectionString("DefaultConnection")
                ?? throw new InvalidOperationException("ConnectionStrings:DefaultConnection is not set.");
            var provider = configuration.SecilenSaglayici();

            // The factory is a singleton; each consumer creates and disposes its own context.
            services.AddDbContextFactory<CyriviaDbContext>(options => options.UseCyriviaDb(connectionString, provider));
            // Services that take the context itself get one per scope, made by the same factory.
            services.AddScoped(sp => sp.GetRequiredService<IDbContextFactory<CyriviaDbContext>>().CreateDbContext());

            services.AddSingleton<ISistemAyarDeposu, SistemAyarDeposu>();

            return services;
        }
    }
}
