using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Pdks.Data;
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

            // PDKS cihaz veritabanı (SQL Server) yalnız ConnectionStrings:PdksConnection verilmişse bağlanır;
            // yoksa PDKS ekranı "yapılandırılmamış" uyarısı gösterir.
            var pdksConnection = configuration.GetConnectionString("PdksConnection");
            if (!string.IsNullOrWhiteSpace(pdksConnection))
                services.AddDbContextFactory<PdksDbContext>(options => options.UseSqlServer(pdksConnection));

            // PDKS puantaj hesabı ve senkronizasyon; SGK / APHB raporları CYRIVIA kayıtlarından. Cihaz
            // veritabanını okuyan veri ve tatil servisleri yalnız PDKS bağlantısı varsa.
            services.AddSingleton<Pdks.Services.PdksShiftDetector>();
            services.AddSingleton<Pdks.Services.PdksAttendanceCalculator>();
            services.AddScoped<Pdks.Services.PdksSyncService>();
            services.AddScoped<Pdks.Services.SgkComplianceService>();
            services.AddScoped<Pdks.Services.AphbReportService>();
            if (!string.IsNullOrWhiteSpace(pdksConnection))
            {
                services.AddScoped<Pdks.Services.PdksHolidayService>();
                services.AddScoped<Pdks.Services.PdksDataService>();
            }

            // Repositories and the unit of work share the scoped context, so their changes save together.
            services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
            services.AddScoped<IUnitOfWork, UnitOfWork>();

            services.AddSingleton<ISistemAyarDeposu, SistemAyarDeposu>();
            services.AddScoped<Services.Admin.ITransactionDataResetService, Services.Admin.TransactionDataResetService>();

            // Satış / MDM: geocoding ve il/ilçe servisleri HTTP istemcisini fabrikadan alır.
            services.AddHttpClient();
            services.AddScoped<CYRIVIA.Application.Interfaces.MDM.IPackageDefinitionProvider, Services.MDM.PackageDefinitionProvider>();
            services.AddScoped<CYRIVIA.Application.Interfaces.MDM.IProductPackagingSyncService, Services.MDM.ProductPackagingSyncService>();
            services.AddScoped<CYRIVIA.Application.Interfaces.MDM.IPalletLoadPlanApplyService, Services.MDM.PalletLoadPlanApplyService>();
            services.AddScoped<Services.Sales.IBranchBulkOrderService, Services.Sales.BranchBulkOrderService>();
            services.AddScoped<Services.Sales.IBulkOrderImportService, Services.Sales.BulkOrderImportService>();
            services.AddScoped<Services.Sales.IBulkInvoiceService, Services.Sales.BulkInvoiceService>();

            // Gartevia e-Fatura (REST) ve e-İrsaliye (SOAP): adresler ve kullanıcı varsayılan entegratör satırından, yoksa "Gartevia" ayar bölümünden.
            services.Configure<Services.Gartevia.GarteviaSettings>(configuration.GetSection(Services.Gartevia.GarteviaSettings.SectionName));
            services.AddHttpClient<Services.Gartevia.IGarteviaClient, Services.Gartevia.GarteviaClient>();
            services.AddHttpClient<Services.Gartevia.IEDespatchService, Services.Gartevia.EDespatchService>();
            services.AddScoped<Services.Gartevia.IEDispatchPdfReader, Services.Gartevia.EDispatchPdfReader>();
            services.AddScoped<Services.Gartevia.IEInvoiceService, Services.Gartevia.EInvoiceService>();
            services.AddScoped<Services.Gartevia.IEDocumentImportService, Services.Gartevia.EDocumentImportService>();
            services.AddScoped<Services.Gartevia.IOutboxDocumentImportService, Services.Gartevia.OutboxDocumentImportService>();

            // Mal kabul tamamlama ekranı (CompleteGoodsReceiptViewModel) yerleştirme servisini kapsayıcıdan alır; App kaydetmez.
            services.AddScoped<CYRIVIA.Application.Interfaces.Purchasing.IGoodsReceiptPutawayService, Services.Purchasing.GoodsReceiptPutawayService>();

            return services;
        }
    }
}
