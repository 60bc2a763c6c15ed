/*
 * Loads the client machines that are not marked deleted, wraps each in a ClientRow that is flagged
 * outdated when its version is below the highest version seen for its source, and keeps that list
 * in _allRows. Every filter property's change hook calls ApplyFilters, which narrows _allRows into
 * a new Items collection and recomputes the stat counters from the unfiltered list. The commands
 * only assign filter properties and rely on those hooks to refilter. Until LoadDataAsync succeeds,
 * _allRows is empty, so every view and counter is empty or zero.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Shared.Helpers;
namespace CYRIVIA.Desktop.ViewModels.SysAdmin
{
    public partial class ClientsViewModel : PageViewModel
    {
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

        // Silinmemiş gerçek kayıtlar (filtrelendirme öncesi)
        private List<ClientRow> _allRows = new();

        [ObservableProperty]
        public partial ObservableCollection<ClientRow> Items { get; set; } = new();

        [ObservableProperty]
        public partial ClientRow? SelectedItem { get; set; }

        [ObservableProperty]
        public partial string SearchText { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string SourceFilter { get; set; } = "ALL";     // ALL / DESKTOP / MOBILE
        [ObservableProperty]
        public partial string StatusFilter { get; set; } = "ALL";     // ALL / ONLINE / LAST24H / OUTDATED

        [ObservableProperty]
        public partial ObservableCollection<string> VersionOptions { get; set; } = new();  // "(Tümü)", "7.4.0", ...
        [ObservableProperty]
        public partial string? SelectedVersion { get; set; }

        // Tarih aralığı filtresi — null = sınırsız
        [ObservableProperty]
        public partial DateTime? LastSeenStart { get; set; }
        [ObservableProperty]
        public partial DateTime? LastSeenEnd { get; set; }

        // Hangi preset seçili — buton highlight için
        [ObservableProperty]
        public partial string ActiveDatePreset { get; set; } = "All"; // All / Today / ThisWeek / Last30

        // Stat kartları için özet sayaçlar
        [ObservableProperty]
        public partial int TotalCount { get; set; }
        [ObservableProperty]
        public partial int DesktopCount { get; set; }
        [ObservableProperty]
        public partial int MobileCount { get; set; }
        [ObservableProperty]
        public partial int Last24hCount { get; set; }
        [ObservableProperty]
        public partial int OutdatedCount { get; set; }
        public ClientsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("Clientlar", "Uygulamayı çalıştırmış bilgisayar ve terminaller", "MonitorMultiple")
        {
            _contextFactory = contextFactory;
        }

        public override string RequiredPermissionCode => "SYS.CLIENTS.VIEW";

        /// <summary>
        /// Each hook fires only when the value actually changes, and it refilters at once, so
        /// assigning several filters in a row rebuilds Items once per changed property.
        /// </summary>
        partial void OnSearchTextChanged(string value) => ApplyFilters();
        partial void OnSourceFilterChanged(string value) => ApplyFilters();
        partial void OnStatusFilterChanged(string value) => ApplyFilters();
        partial void OnSelectedVersionChanged(string? value) => ApplyFilters();
        partial void OnLastSeenStartChanged(DateTime? value) => ApplyFilters();
        partial void OnLastSeenEndChanged(DateTime? value) => ApplyFilters();

        [RelayCommand]
        public async System.Threading.Tasks.Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                List<ClientMachine> rows;
                // The context lives only for the query, and AsNoTracking fits because the entities
                // are only read, never saved back.
                await using (var ctx = await _contextFactory.CreateDbContextAsync())
                {
                    rows = await ctx.ClientMachines
                        .AsNoTracking()
                        .Where(c => !c.IsDeleted)
                        .OrderByDescending(c => c.LastSeenAt)
                        .ToListAsync();
                }

                // Her kaynak için görülen en yüksek sürüm
                var enYuksek = new Dictionary<string, Version>(StringComparer.OrdinalIgnoreCase);
                // Builds the highest parseable version per source, matching sources
                // case-insensitively; for example DESKTOP rows at 7.3.2 and 7.4.0 give 7.4.0. Rows
                // whose version does not parse are ignored here.
                foreach (var machine in rows)
                {
                    if (Version.TryParse(machine.AppVersion ?? "", out var surum))
                    {
                        if (!enYuksek.TryGetValue(machine.Source, out var mevcut) || surum > mevcut)
                            enYuksek[machine.Source] = surum;
                    }
                }

                var simdi = DateTime.UtcNow;
                _allRows = rows.Select(r =>
                {
                    // On a failed parse surum is null, so a row with a missing or malformed
                    // version is never counted as outdated. All rows share one timestamp, simdi.
                    Version.TryParse(r.AppVersion ?? "", out var surum);
                    bool eski = surum != null && enYuksek.TryGetValue(r.Source, out var enSon) && surum < enSon;
                    return new ClientRow(r, eski, simdi);
                }).ToList();

                // Unparseable version strings sort as 0.0, so they land after the real versions.
                // Distinct is case-sensitive here, unlike the case-insensitive comparison
                // ApplyFilters uses for the version filter.
                var versions = _allRows
                    .Select(r => r.AppVersion)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
                    .Select(s => (Text: s, Parsed: Version.TryParse(s, out var parsed) ? parsed : new Version(0, 0)))
                    .OrderByDescending(t => t.Parsed)
                    .Select(t => t.Text)
                    .ToList();
                versions.Insert(0, "(Tümü)");

                // Keeps the previous version selection if it still exists after the reload and
                // otherwise falls back to the all-versions entry. If the value does not change,
                // the change hook stays silent, so ApplyFilters is still called explicitly below.
                var onceki = SelectedVersion;
                VersionOptions = new ObservableCollection<string>(versions);
                SelectedVersion = versions.Contains(onceki ?? "") ? onceki : "(Tümü)";

                ApplyFilters();
                IsDataInitialized = true;
            }
            catch (Exception ex)
            {
                // IsDataInitialized stays unchanged on failure, and the finally block always
                // clears IsLoading.
                SetError("Client listesi yüklenirken hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ApplyFilters()
        {
            IEnumerable<ClientRow> query = _allRows;

            if (SourceFilter != "ALL")
                query = query.Where(r => string.Equals(r.Source, SourceFilter, StringComparison.OrdinalIgnoreCase));

            // Any status other than the three handled cases, including ALL, applies no status
            // filter.
            switch (StatusFilter)
            {
                case "ONLINE":
                    query = query.Where(r => r.IsOnline);
                    break;
                case "LAST24H":
                    // The 24-hour cutoff is read from the clock again on each evaluation rather
                    // than fixed at load time.
                    query = query.Where(r => r.LastSeenAt >= DateTime.UtcNow.AddHours(-24));
                    break;
                case "OUTDATED":
                    query = query.Where(r => r.IsOutdated);
                    break;
            }

            if (!string.IsNullOrWhiteSpace(SelectedVersion) && SelectedVersion != "(Tümü)")
                query = query.Where(r => string.Equals(r.AppVersion, SelectedVersion, StringComparison.OrdinalIgnoreCase));

            // The range covers whole days and is inclusive of both ends. Start is taken at
            // midnight, and end is exclusive at the midnight after the end date, so setting start
            // and end to the same day keeps only that day.
            if (LastSeenStart.HasValue)
                query = query.Where(r => r.LastSeenLocal >= LastSeenStart.Value.Date);

            if (LastSeenEnd.HasValue)
                query = query.Where(r => r.LastSeenLocal < LastSeenEnd.Value.Date.AddDays(1));

            var arama = SearchText?.Trim();
            if (!string.IsNullOrWhiteSpace(arama))
            {
                // The search term is normalized once, then matched against six text fields, and
                // any single match keeps the row.
                var katliArama = TurkishSearch.Normalize(arama);
                query = query.Where(r =>
                    TurkishSearch.NormalizedContains(r.MachineName, katliArama) ||
                    TurkishSearch.NormalizedContains(r.ClientKey, katliArama) ||
                    TurkishSearch.NormalizedContains(r.DeviceModel, katliArama) ||
                    TurkishSearch.NormalizedContains(r.LastUsername, katliArama) ||
                    TurkishSearch.NormalizedContains(r.WindowsUser, katliArama) ||
                    TurkishSearch.NormalizedContains(r.IpAddress, katliArama));
            }

            // Assigning a new collection, rather than editing the old one, raises a single
            // property change that rebinds the list.
            Items = new ObservableCollection<ClientRow>(query);

            // The counters always describe the full loaded list, not the filtered view.
            TotalCount = _allRows.Count;
            DesktopCount = _allRows.Count(r => r.Source == "DESKTOP");
            MobileCount = _allRows.Count(r => r.Source == "MOBILE");
            Last24hCount = _allRows.Count(r => r.LastSeenAt >= DateTime.UtcNow.AddHours(-24));
            OutdatedCount = _allRows.Count(r => r.IsOutdated);
        }

        [RelayCommand]
        private void SetSourceFilter(string source) => SourceFilter = source ?? "ALL";

        [RelayCommand]
        private void SetStatusFilter(string status) => StatusFilter = status ?? "ALL";

        [RelayCommand]
        private void SetDatePreset(string preset)
        {
            ActiveDatePreset = preset ?? "All";
            var today = DateTime.Today;

            (DateTime? start, DateTime? end) = ActiveDatePreset switch
            {
                "Today" => (today, today),
                "ThisWeek" => (today.AddDays(-(today.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)today.DayOfWeek - 1)), today),
                "Last30" => (today.AddDays(-30), today),
                _ => ((DateTime?)null, (DateTime?)null),
            };
            // Setting these two properties triggers ApplyFilters through their change hooks.
            LastSeenStart = start;
            LastSeenEnd = end;
        }

        [RelayCommand]
        private void ClearFilters()
        {
            // ActiveDatePreset has no change hook, so it only resets the highlight. The other six
            // assignments refilter through their hooks.
            SearchText = string.Empty;
            SourceFilter = "ALL";
            StatusFilter = "ALL";
            SelectedVersion = "(Tümü)";
            ActiveDatePreset = "All";
            LastSeenStart = null;
            LastSeenEnd = null;
        }

        /// <summary>
        /// A refresh is a full database reload, and it keeps whatever filters are currently set.
        /// </summary>
        [RelayCommand]
        private async System.Threading.Tasks.Task RefreshAsync() => await LoadDataAsync();
    }
}
