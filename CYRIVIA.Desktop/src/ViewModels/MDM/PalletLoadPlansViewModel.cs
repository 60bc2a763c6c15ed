/*
 * Lists saved pallet load plans and sends creating or opening a plan to a separate planner tab.
 * The overrides supply the base query with product and pallet type loaded, a case-insensitive text
 * search, an optional status filter and a default order of plan code, descending. Changing the
 * status filter reruns the search. Saving from this page is always refused by ValidateEntity. Both
 * commands instead resolve MainViewModel from the service provider and ask it to open the planner.
 * LoadStatisticsAsync fills four counters from its own database context.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.ViewModels.Base;

namespace CYRIVIA.Desktop.ViewModels.MDM
{
    /// <summary>
    /// Palet Yükleme Planları listesi. Sayfa sadece kaydedilmiş planları gösterir;
    /// yeni planlar Palet Yükleme Planlayıcı sekmesinden oluşturulur.
    /// </summary>
    public partial class PalletLoadPlansViewModel : ModernListPageViewModel<PalletLoadPlan>
    {
        /// <summary>
        /// Null means no status filter; any value limits the list to plans with exactly that status
        /// in ApplyAdvancedFilters.
        /// </summary>
        [ObservableProperty] private PalletLoadPlanStatus? _durumFiltresi;

        public PalletLoadPlansViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IServiceProvider serviceProvider)
            : base(contextFactory, serviceProvider,
                "Palet Yükleme Planları",
                "Kaydedilmiş palet yerleşim çalışmaları",
                "ViewGridPlus")
        {
        }

        public override string RequiredPermissionCode => "MDM.PRODUCTS.VIEW";
        public override bool HasDetailsPage => false;
        public override bool SupportsDuplicate => false;
        public override bool HasReports => false;

        /// <summary>
        /// Supplies every member of the status enum as a choice for the filter picker.
        /// </summary>
        public static IEnumerable<PalletLoadPlanStatus> DurumSecenekleri =>
            Enum.GetValues<PalletLoadPlanStatus>();

        /// <summary>
        /// Runs on each change of the status filter, including clearing it back to null, so the
        /// list refreshes without a separate search action.
        /// </summary>
        partial void OnDurumFiltresiChanged(PalletLoadPlanStatus? value)
        {
            SearchAsync();
        }

        protected override IQueryable<PalletLoadPlan> GetBaseQuery(CyriviaDbContext context)
        {
            // Product and PalletType are included because the search filter reads their code and
            // name fields; rows are loaded without tracking.
            return context.PalletLoadPlans
                .Include(p => p.Product)
                .Include(p => p.PalletType)
                .AsNoTracking();
        }

        protected override IQueryable<PalletLoadPlan> ApplySearchFilter(
            IQueryable<PalletLoadPlan> query, string searchText)
        {
            // Both sides are lowered, so the match ignores case; for example "pal" matches a plan
            // named "PALET-01". The null checks keep plans without a product or pallet type in the
            // search.
            var arama = searchText.ToLower();
            return query.Where(p =>
                p.PlanCode.ToLower().Contains(arama) ||
                p.PlanName.ToLower().Contains(arama) ||
                (p.Product != null && p.Product.ProductCode.ToLower().Contains(arama)) ||
                (p.Product != null && p.Product.ProductName.ToLower().Contains(arama)) ||
                (p.PalletType != null && p.PalletType.PalletTypeName.ToLower().Contains(arama)));
        }

        protected override IQueryable<PalletLoadPlan> ApplyAdvancedFilters(IQueryable<PalletLoadPlan> query)
        {
            // The pattern binds the non-null filter value; with no filter the query passes through
            // unchanged.
            if (DurumFiltresi is not { } durum) return query;
            return query.Where(p => p.Status == durum);
        }

        protected override System.Linq.Expressions.Expression<Func<PalletLoadPlan, object>>? GetDefaultOrderExpression()
            => p => p.PlanCode;

        /// <summary>
        /// With descending order on plan code, "PLN-010" is listed before "PLN-002".
        /// </summary>
        protected override bool DefaultOrderDescending => true;

        /// <summary>
        /// A new plan starts as an active Taslak plan with an empty code and name, but
        /// ValidateEntity still refuses to save it.
        /// </summary>
        protected override PalletLoadPlan CreateNewEntity() => new()
        {
            PlanCode = string.Empty,
            PlanName = string.Empty,
            Status = PalletLoadPlanStatus.Taslak,
            IsActive = true
        };

        /// <summary>
        /// Copies the Id, the scalar fields, the foreign key ids and the creation fields. The
        /// Product and PalletType navigations are not set on the copy.
        /// </summary>
        protected override PalletLoadPlan CloneEntity(PalletLoadPlan source) => new()
        {
            Id = source.Id,
            PlanCode = source.PlanCode,
            PlanName = source.PlanName,
            Status = source.Status,
            Notes = source.Notes,
            ProductId = source.ProductId,
            PackageDefinitionId = source.PackageDefinitionId,
            PalletTypeId = source.PalletTypeId,
            CasesPerLayer = source.CasesPerLayer,
            LayerCount = source.LayerCount,
            TotalCases = source.TotalCases,
            TotalBaseQuantity = source.TotalBaseQuantity,
            TotalHeightCm = source.TotalHeightCm,
            IsActive = source.IsActive,
            CreatedDate = source.CreatedDate,
            CreatedBy = source.CreatedBy
        };

        protected override bool ValidateEntity(PalletLoadPlan entity)
        {
            // Liste sayfasında plan oluşturulmaz; yeni planlar planlayıcı sekmesinden gelir
            SetError("Yeni plan, Palet Yükleme Planlayıcı sayfasından oluşturulur.");
            // Returns false on every call, so any save that goes through validation stops here
            // with the message above.
            return false;
        }

        [RelayCommand]
        private void PlaniAc()
        {
            if (SelectedItem == null)
            {
                SetError("Önce bir plan seçin.");
                return;
            }

            // Planlayıcı sekmesi MainViewModel üzerinden açılır
            if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel main)
            {
                // Passes the selected plan's Id so the planner opens that plan rather than a blank
                // one.
                main.PaletPlanlayiciyiAc(SelectedItem.Id);
            }
            else
            {
                SetError("Gezinme başlatılamadı.");
            }
        }

        [RelayCommand]
        private void YeniPlan()
        {
            // Null asks the planner for a new plan. If MainViewModel cannot be resolved, nothing
            // happens and, unlike PlaniAc, no error is shown.
            if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel main)
            {
                main.PaletPlanlayiciyiAc(null);
            }
        }

        protected override async Task LoadStatisticsAsync()
        {
            try
            {
                // A separate context is used for the counts and is disposed when the method ends.
                using var context = await _contextFactory.CreateDbContextAsync();

                var query = context.PalletLoadPlans.AsNoTracking();
                // Only the status and product id of every plan are fetched, and the counts below
                // are made in memory.
                var statuses = await query
                    .Select(p => new { p.Status, p.ProductId })
                    .ToListAsync();

                // The total comes from TotalCount, not from the rows loaded here.
                Statistic1Count = TotalCount;
                Statistic2Count = statuses.Count(p => p.Status == PalletLoadPlanStatus.Taslak);
                Statistic3Count = statuses.Count(p => p.Status == PalletLoadPlanStatus.Uygulandi);
                // Counts distinct products; three plans for products 5, 5 and 8 give 2.
                Statistic4Count = statuses.Select(p => p.ProductId).Distinct().Count();

                // Each card gets a label, an icon name and a hex background colour, in the same
                // order as the four counters set above.
                ConfigureStatistics(
                    "Toplam Plan", "ViewGridPlus", "#E6F0FA",
                    "Taslak", "FileDocumentEdit", "#FEF3C7",
                    "Uygulanmış", "CheckDecagram", "#DCFCE7",
                    "Planı Olan Ürün", "PackageVariantClosed", "#F3E8FF");
            }
            catch (Exception ex)
            {
                // A failure here only sets the error message, so the list itself stays usable.
                SetError($"İstatistik yükleme hatası: {ex.Message}");
            }
        }
    }
}
