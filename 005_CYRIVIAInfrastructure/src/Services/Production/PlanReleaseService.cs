using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Infrastructure.Services.Production
{
    /// <summary>
    /// Production plan release service coordinating MRP analysis and order generation.
    /// </summary>
    public class PlanReleaseService : IPlanReleaseService
    {
        /// <summary>
        /// Only the factory is used to open a context; the order, packaging order and MRP services
        /// are held for release steps and are not called in the code here.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly IProductionOrderService _orderService;
        private readonly IPackagingOrderService _packagingOrderService;
        private readonly IMRPService _mrpService;
        private readonly ILogger<PlanReleaseService> _logger;

        /// <summary>
        /// All five dependencies come in through the constructor and are stored exactly as
        /// received, with no null checks.
        /// </summary>
        public PlanReleaseService(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IProductionOrderService orderService,
            IPackagingOrderService packagingOrderService,
            IMRPService mrpService,
            ILogger<PlanReleaseService> logger)
        {
            _contextFactory = contextFactory;
            _orderService = orderService;
            _packagingOrderService = packagingOrderService;
            _mrpService = mrpService;
            _logger = logger;
        }
    }
}
