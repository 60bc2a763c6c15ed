/*
 * Registers the mobile warehouse, receiving, quality-control, stock-transfer and production
 * services in the dependency injection container, all with scoped lifetime, so each scope gets its
 * own instances. The extension method returns the same collection it was given, so further
 * registrations can be chained.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Warehouse;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.Quality;
using CYRIVIA.Infrastructure.Services.Production;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Application.Interfaces.Quality;

namespace CYRIVIA.Infrastructure
{
    public static class DependencyInjectionMobileOps
    {
        public static IServiceCollection AddMobileOperationsServices(this IServiceCollection services)
        {
            services.AddScoped<IEDocumentImportService, EDocumentImportService>();
            services.AddScoped<IReturnReceiptService, ReturnReceiptService>();
            services.AddScoped<IGoodsReceiptApprovalService, GoodsReceiptApprovalService>();
            services.AddScoped<IStockCountService, StockCountService>();
            services.AddScoped<IWarehouseMapService, WarehouseMapService>();
            services.AddScoped<ILocationTransferService, LocationTransferService>();
            services.AddScoped<IWarehouseZoneResolver, WarehouseZoneResolver>();
            services.AddScoped<IWarehouseReceivingService, WarehouseReceivingService>();
            // The concrete class is registered on its own and the interface forwards to it, so
            // resolving either QualityGateService or IQualityGateService within one scope yields
            // the same instance.
            services.AddScoped<QualityGateService>();
            services.AddScoped<IQualityGateService>(sp => sp.GetRequiredService<QualityGateService>());
            services.AddScoped<IQualityPhotoService, QualityPhotoService>();
            // The service is built by hand so its fourth constructor argument is passed as null
            // instead of being resolved. The other three arguments come from the container,
            // including a DbContext factory rather than a scoped context.
            services.AddScoped<IStockTransferService>(sp =>
                new StockTransferService(
                    sp.GetRequiredService<IDbContextFactory<CYRIVIA.Infrastructure.Data.CyriviaDbContext>>(),
                    sp.GetRequiredService<IInventoryService>(),
                    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<StockTransferService>>(),
                    null));
            services.AddScoped<IPackagingStockService, PackagingStockService>();
            services.AddScoped<IProductionCompletionService, ProductionCompletionService>();
            services.AddScoped<IProductionOrderService, ProductionOrderService>();
            services.AddScoped<IPackagingOrderService, PackagingOrderService>();
            services.AddScoped<IMRPService, MRPService>();
            return services;
        }
    }
}
