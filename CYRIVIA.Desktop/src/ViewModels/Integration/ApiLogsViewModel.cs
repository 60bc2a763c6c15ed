/*
 * Loads integration e-document log entries for a page, filtered by the bound filter properties,
 * and shows summary counts for the chosen date range. LoadDataAsync builds the filtered query,
 * keeps the newest matches in Logs, then hands its open context to LoadStatisticsAsync.
 * ApplyFiltersAsync and ClearFiltersAsync both end by reloading, the latter after resetting every
 * filter to its default. ViewDetail copies the selected entry's request and response, indented
 * when they parse as JSON, into detail properties that CloseDetail clears.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration
{
    /// <summary>
    /// API Logları ViewModel
    /// </summary>
    public partial class ApiLogsViewModel : PageViewModel
    {
        /// <summary>
        /// Each load creates and disposes its own short-lived context from this factory, so no
        /// context is kept between calls.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

        #region Observable Properties

        [ObservableProperty]
        private ObservableCollection<EDocumentLog> _logs = new();

        [ObservableProperty]
        private EDocumentLog? _selectedLog;

        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// Together with EndDate this defaults to eight calendar days, since the query's upper
        /// bound extends one day past EndDate.
        /// </summary>
        [ObservableProperty]
        private DateTime _startDate = DateTime.Today.AddDays(-7);

        [ObservableProperty]
        private DateTime _endDate = DateTime.Today;

        [ObservableProperty]
        private string? _selectedDocumentType;

        [ObservableProperty]
        private EDocumentAction? _selectedAction;

        /// <summary>
        /// Null means no success filter, while true or false keeps only matching entries.
        /// </summary>
        [ObservableProperty]
        private bool? _selectedIsSuccess;

        [ObservableProperty]
        private int _totalLogs;

        [ObservableProperty]
        private int _successCount;

        [ObservableProperty]
        private int _errorCount;

        /// <summary>
        /// Averages only entries that have a Duration, and is 0 when none do.
        /// </summary>
        [ObservableProperty]
        private double _avgDuration;

        [ObservableProperty]
        private bool _showDetail;

        [ObservableProperty]
        private string? _detailRequest;

        [ObservableProperty]
        private string? _detailResponse;

        #endregion

        #region Options

        public string[] DocumentTypeOptions => new[] { "EInvoice", "EDeliveryNote" };
        
        public Array ActionOptions => Enum.GetValues(typeof(EDocumentAction));
        
        /// <summary>
        /// The leading null gives the picker an "any" choice that leaves SelectedIsSuccess
        /// unfiltered.
        /// </summary>
        public bool?[] SuccessOptions => new bool?[] { null, true, false };

        #endregion

        #region Permission & Constructor

        public override string RequiredPermissionCode => "INT.APILOGS.VIEW";

        public ApiLogsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("API Logları", "Entegrasyon işlem kayıtları", "CodeJson")
        {
            _contextFactory = contextFactory;
        }

        #endregion

        #region Commands

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            // The context is disposed when this method returns, so the statistics that reuse it
            // are awaited before then.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Each optional filter is appended only when set, and the date bound is exclusive,
            // e.g. EndDate 10th midnight keeps entries before 11th midnight, covering the whole
            // end day.
            var query = context.EDocumentLogs.AsQueryable();

            // Tarih filtresi
            query = query.Where(l => l.CreatedDate >= StartDate && l.CreatedDate < EndDate.AddDays(1));

            // Belge tipi filtresi
            if (!string.IsNullOrEmpty(SelectedDocumentType))
                query = query.Where(l => l.DocumentType == SelectedDocumentType);

            // Action filtresi
            if (SelectedAction.HasValue)
                query = query.Where(l => l.Action == SelectedAction.Value);

            // Başarı filtresi
            if (SelectedIsSuccess.HasValue)
                query = query.Where(l => l.IsSuccess == SelectedIsSuccess.Value);

            // Serbest metin arama
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(l => l.EndpointUrl.Contains(SearchText) ||
                                         (l.ErrorMessage != null && l.ErrorMessage.Contains(SearchText)));

            // Newest first and capped at 200 rows, so Logs can hold fewer entries than TotalLogs
            // counts.
            var results = await query
                .OrderByDescending(l => l.CreatedDate)
                .Take(200)
                .ToListAsync();

            // Assigning a new collection raises a property change, so the bound list picks up the
            // results.
            Logs = new ObservableCollection<EDocumentLog>(results);

            // Özet istatistikler
            await LoadStatisticsAsync(context);
        }

        private async Task LoadStatisticsAsync(CyriviaDbContext context)
        {
            // Statistics honour only the date range, not the type, action, success or search
            // filters; this query runs anew for each count below.
            var logsInRange = context.EDocumentLogs
                .Where(l => l.CreatedDate >= StartDate && l.CreatedDate < EndDate.AddDays(1));

            TotalLogs = await logsInRange.CountAsync();
            SuccessCount = await logsInRange.CountAsync(l => l.IsSuccess);
            ErrorCount = await logsInRange.CountAsync(l => !l.IsSuccess);
            // The nullable cast makes AverageAsync return null instead of throwing on an empty
            // set, which the coalesce turns into 0.
            AvgDuration = await logsInRange
                .Where(l => l.Duration.HasValue)
                .AverageAsync(l => (double?)l.Duration) ?? 0;
        }

        [RelayCommand]
        public async Task ApplyFiltersAsync()
        {
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task ClearFiltersAsync()
        {
            // These defaults mirror the field initializers, restoring the page's initial state.
            StartDate = DateTime.Today.AddDays(-7);
            EndDate = DateTime.Today;
            SelectedDocumentType = null;
            SelectedAction = null;
            SelectedIsSuccess = null;
            SearchText = string.Empty;
            await LoadDataAsync();
        }

        [RelayCommand]
        public void ViewDetail()
        {
            // With nothing selected the panel is hidden, but earlier detail text is left in place.
            if (SelectedLog == null)
            {
                ShowDetail = false;
                return;
            }

            DetailRequest = FormatJson(SelectedLog.Request);
            DetailResponse = FormatJson(SelectedLog.Response);
            ShowDetail = true;
        }

        [RelayCommand]
        public void CloseDetail()
        {
            ShowDetail = false;
            DetailRequest = null;
            DetailResponse = null;
        }

        private static string? FormatJson(string? json)
        {
            // Null, empty or whitespace input comes back unchanged.
            if (string.IsNullOrWhiteSpace(json)) return json;

            try
            {
                // Parsing into object and reserializing with indentation reformats the text; any
                // exception returns the original string.
                var parsed = JsonSerializer.Deserialize<object>(json);
                return JsonSerializer.Serialize(parsed, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                // JSON parse edilemezse olduğu gibi döndür
                return json;
            }
        }

        #endregion
    }
}
