/*
 * Backs a lead management screen. It loads active leads from the database and narrows them by
 * search text and three optional filters. Alongside the list it keeps summary counts and lists of
 * active employees and campaigns. Edits go through a separate EditingLead copy: NewLead or
 * EditLead fill it and set IsEditing, SaveLeadAsync checks and writes it, and CancelEdit throws it
 * away. Each database operation opens its own short-lived context, and each command that changes
 * data ends by calling LoadDataAsync so the collections and counts match what is stored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.CRM;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.CRM
{
    public partial class LeadsViewModel : PageViewModel
    {
        /// <summary>
        /// Each command creates and disposes its own context from this factory, so entities held in
        /// the collections are no longer tracked by any context once their load finishes.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

        #region Properties

        /// <summary>
        /// LoadDataAsync replaces this with a new collection instead of changing it in place, so
        /// bindings are told through a property change.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Lead> _leads = new();

        [ObservableProperty]
        private Lead? _selectedLead;

        /// <summary>
        /// Working copy bound to the editor. NewLead, EditLead and CancelEdit each build a fresh
        /// instance, so it never shares an object with Leads and unsaved edits do not appear in the
        /// list.
        /// </summary>
        [ObservableProperty]
        private Lead _editingLead = new();

        [ObservableProperty]
        private bool _isEditing;

        /// <summary>
        /// SaveLeadAsync reads this to choose its path: insert EditingLead after a duplicate-code
        /// check, or copy its fields onto the stored row.
        /// </summary>
        [ObservableProperty]
        private bool _isNewRecord;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Null in this filter and the next two means the filter is off; LoadDataAsync adds a Where
        /// clause only for those that have a value.
        /// </summary>
        [ObservableProperty]
        private LeadStatus? _selectedStatus;

        [ObservableProperty]
        private LeadSource? _selectedSource;

        [ObservableProperty]
        private int? _selectedAssignedToId;

        /// <summary>
        /// These four counts cover all active leads, not the filtered list. With 10 active leads
        /// and a filter that matches 3, TotalLeads still shows 10.
        /// </summary>
        [ObservableProperty]
        private int _totalLeads;

        [ObservableProperty]
        private int _newLeads;

        [ObservableProperty]
        private int _qualifiedLeads;

        [ObservableProperty]
        private int _convertedLeads;

        [ObservableProperty]
        private ObservableCollection<Employee> _employees = new();

        [ObservableProperty]
        private ObservableCollection<Campaign> _campaigns = new();

        public override string RequiredPermissionCode => "CRM.LEADS.VIEW";

        /// <summary>
        /// Raw enum names, built anew on each read; GetStatusText and GetSourceText give the
        /// display labels instead.
        /// </summary>
        public string[] Statuses => Enum.GetNames(typeof(LeadStatus));
        public string[] Sources => Enum.GetNames(typeof(LeadSource));

        #endregion

        /// <summary>
        /// The factory is the only dependency; the three strings go to the base constructor
        /// unchanged.
        /// </summary>
        public LeadsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("Lead Yonetimi", "Potansiyel musteri takibi", "AccountSearch")
        {
            _contextFactory = contextFactory;
        }

        #region Commands

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            // Set before the work and cleared in finally, so it resets even when a query throws.
            IsLoading = true;
            ClearError();

            try
            {
                // The Include calls load each lead's assigned employee, campaign, country and city
                // with it, so those stay readable after the context is disposed at the end of the
                // method.
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Leads
                var query = context.Leads
                    .Include(l => l.AssignedTo)
                    .Include(l => l.Campaign)
                    .Include(l => l.Country)
                    .Include(l => l.City)
                    .Where(l => l.IsActive);

                // Whitespace-only text counts as no search. The term is matched against company
                // name, lead code, contact name and email, and Email is tested for null first
                // because it is optional.
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    query = query.Where(l => l.CompanyName.Contains(SearchText) ||
                                              l.LeadCode.Contains(SearchText) ||
                                              l.ContactName.Contains(SearchText) ||
                                              (l.Email != null && l.Email.Contains(SearchText)));
                }

                if (SelectedStatus.HasValue)
                    query = query.Where(l => l.Status == SelectedStatus.Value);

                if (SelectedSource.HasValue)
                    query = query.Where(l => l.Source == SelectedSource.Value);

                if (SelectedAssignedToId.HasValue)
                    query = query.Where(l => l.AssignedToId == SelectedAssignedToId.Value);

                // Newest leads by CreatedDate come first.
                var leadsData = await query.OrderByDescending(l => l.CreatedDate).ToListAsync();
                Leads = new ObservableCollection<Lead>(leadsData);

                // Second query that ignores every filter and loads whole entities so the counts
                // can be taken in memory.
                var allLeads = await context.Leads.Where(l => l.IsActive).ToListAsync();
                TotalLeads = allLeads.Count;
                NewLeads = allLeads.Count(l => l.Status == LeadStatus.New);
                QualifiedLeads = allLeads.Count(l => l.Status == LeadStatus.Qualified);
                ConvertedLeads = allLeads.Count(l => l.Status == LeadStatus.Converted);

                // Employees
                var employeesData = await context.Employees
                    .Where(e => e.IsActive)
                    .OrderBy(e => e.FirstName)
                    .ToListAsync();
                // Employees and campaigns are reloaded on every call, so each command that ends in
                // LoadDataAsync refreshes them too; only active rows are kept.
                Employees = new ObservableCollection<Employee>(employeesData);

                // Campaigns
                var campaignsData = await context.Campaigns
                    .Where(c => c.IsActive)
                    .OrderBy(c => c.CampaignName)
                    .ToListAsync();
                Campaigns = new ObservableCollection<Campaign>(campaignsData);
            }
            catch (Exception ex)
            {
                // A failure part way leaves earlier assignments in place. For example, Leads may
                // already hold the new list while the counts keep their old values.
                SetError("Veri yuklenirken hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task SearchAsync()
        {
            // LoadDataAsync reads the current filter properties itself, so searching is only a
            // reload.
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task ClearFiltersAsync()
        {
            // Filters are reset before the reload so that it sees all of them cleared.
            SearchText = string.Empty;
            SelectedStatus = null;
            SelectedSource = null;
            SelectedAssignedToId = null;
            await LoadDataAsync();
        }

        [RelayCommand]
        private void NewLead()
        {
            // "LD" followed by 14 digits of local year, month, day, hour, minute and second. Two
            // new leads started within the same second get the same code, and SaveLeadAsync
            // rejects the second one as a duplicate.
            var code = $"LD{DateTime.Now:yyyyMMddHHmmss}";
            EditingLead = new Lead
            {
                LeadCode = code,
                Status = LeadStatus.New,
                Source = LeadSource.Website,
                IsActive = true
            };
            IsNewRecord = true;
            IsEditing = true;
        }

        [RelayCommand]
        private void EditLead()
        {
            // Without a selection nothing happens and the editor stays as it was.
            if (SelectedLead == null) return;

            // Only the listed scalar and id fields are copied. Navigation objects such as
            // AssignedTo are left unset, as are LastContactDate and ConvertedDate, because the
            // update path writes ids only.
            EditingLead = new Lead
            {
                Id = SelectedLead.Id,
                LeadCode = SelectedLead.LeadCode,
                CompanyName = SelectedLead.CompanyName,
                ContactName = SelectedLead.ContactName,
                ContactTitle = SelectedLead.ContactTitle,
                Email = SelectedLead.Email,
                Phone = SelectedLead.Phone,
                Mobile = SelectedLead.Mobile,
                Address = SelectedLead.Address,
                CountryId = SelectedLead.CountryId,
                CityId = SelectedLead.CityId,
                Website = SelectedLead.Website,
                Industry = SelectedLead.Industry,
                EmployeeCount = SelectedLead.EmployeeCount,
                AnnualRevenue = SelectedLead.AnnualRevenue,
                Source = SelectedLead.Source,
                Status = SelectedLead.Status,
                AssignedToId = SelectedLead.AssignedToId,
                CampaignId = SelectedLead.CampaignId,
                Description = SelectedLead.Description,
                Notes = SelectedLead.Notes,
                Score = SelectedLead.Score,
                NextFollowUpDate = SelectedLead.NextFollowUpDate,
                IsActive = SelectedLead.IsActive
            };
            IsNewRecord = false;
            IsEditing = true;
        }

        [RelayCommand]
        private async Task SaveLeadAsync()
        {
            try
            {
                // These checks run before IsLoading is set. The finally block still clears it when
                // they return early.
                if (string.IsNullOrWhiteSpace(EditingLead.LeadCode))
                {
                    SetError("Lead kodu bos olamaz!");
                    return;
                }

                if (string.IsNullOrWhiteSpace(EditingLead.CompanyName))
                {
                    SetError("Firma adi bos olamaz!");
                    return;
                }

                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();

                if (IsNewRecord)
                {
                    // The uniqueness check runs only for inserts. On update LeadCode is never
                    // copied, so an edit cannot change it.
                    if (await context.Leads.AnyAsync(l => l.LeadCode == EditingLead.LeadCode))
                    {
                        SetError("Bu lead kodu zaten kullniliyor!");
                        return;
                    }

                    // The EditingLead instance itself is added and saved.
                    context.Leads.Add(EditingLead);
                    SuccessMessage = "Lead basariyla olusturuldu.";
                }
                else
                {
                    // The row is looked up again by id in this context. It then receives every
                    // edited field except LeadCode, and LastContactDate is set to the current UTC
                    // time.
                    var existing = await context.Leads.FindAsync(EditingLead.Id);
                    if (existing != null)
                    {
                        existing.CompanyName = EditingLead.CompanyName;
                        existing.ContactName = EditingLead.ContactName;
                        existing.ContactTitle = EditingLead.ContactTitle;
                        existing.Email = EditingLead.Email;
                        existing.Phone = EditingLead.Phone;
                        existing.Mobile = EditingLead.Mobile;
                        existing.Address = EditingLead.Address;
                        existing.CountryId = EditingLead.CountryId;
                        existing.CityId = EditingLead.CityId;
                        existing.Website = EditingLead.Website;
                        existing.Industry = EditingLead.Industry;
                        existing.EmployeeCount = EditingLead.EmployeeCount;
                        existing.AnnualRevenue = EditingLead.AnnualRevenue;
                        existing.Source = EditingLead.Source;
                        existing.Status = EditingLead.Status;
                        existing.AssignedToId = EditingLead.AssignedToId;
                        existing.CampaignId = EditingLead.CampaignId;
                        existing.Description = EditingLead.Description;
                        existing.Notes = EditingLead.Notes;
                        existing.Score = EditingLead.Score;
                        existing.NextFollowUpDate = EditingLead.NextFollowUpDate;
                        existing.IsActive = EditingLead.IsActive;
                        existing.LastContactDate = DateTime.UtcNow;
                    }
                    SuccessMessage = "Lead basariyla guncellendi.";
                }

                // A single save commits either path. IsEditing is cleared only after it succeeds,
                // so a failure leaves the editor open with the user's input.
                await context.SaveChangesAsync();
                IsEditing = false;
                // The reload's own finally clears IsLoading, and this method's finally clears it
                // once more.
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError("Kayit sirasinda hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void CancelEdit()
        {
            IsEditing = false;
            // A fresh empty lead replaces the working copy, so discarded input cannot reach a
            // later save.
            EditingLead = new Lead();
            ClearError();
        }

        [RelayCommand]
        private async Task ConvertToCustomerAsync()
        {
            if (SelectedLead == null) return;

            // Confirmation comes before any database work; any answer other than Yes returns
            // without changes.
            var result = System.Windows.MessageBox.Show(
                $"'{SelectedLead.CompanyName}' lead'ini musteriye donusturmek istediginizden emin misiniz?",
                "Donusturme Onayi",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;
                await using var context = await _contextFactory.CreateDbContextAsync();
                // The lead is fetched by id in a new context because SelectedLead came from a
                // context that is already disposed.
                var lead = await context.Leads.FindAsync(SelectedLead.Id);
                if (lead != null)
                {
                    // Only the status and ConvertedDate change; no other entity is written here.
                    lead.Status = LeadStatus.Converted;
                    lead.ConvertedDate = DateTime.UtcNow;
                    await context.SaveChangesAsync();
                    SuccessMessage = "Lead musteriye donusturuldu.";
                }
                // The reload runs whether or not the lead was found, so the list refreshes either
                // way.
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError("Donusturme sirasinda hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task DeleteLeadAsync()
        {
            if (SelectedLead == null) return;

            var result = System.Windows.MessageBox.Show(
                $"'{SelectedLead.CompanyName}' lead'ini silmek istediginizden emin misiniz?",
                "Silme Onayi",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;
                await using var context = await _contextFactory.CreateDbContextAsync();
                var lead = await context.Leads.FindAsync(SelectedLead.Id);
                if (lead != null)
                {
                    // Remove deletes the row itself instead of clearing IsActive.
                    context.Leads.Remove(lead);
                    await context.SaveChangesAsync();
                    SuccessMessage = "Lead basariyla silindi.";
                }
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError("Silme sirasinda hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            await LoadDataAsync();
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Maps each status to a display label; any value not listed falls back to its enum name.
        /// </summary>
        public static string GetStatusText(LeadStatus status) => status switch
        {
            LeadStatus.New => "Yeni",
            LeadStatus.Contacted => "Iletisime Gecildi",
            LeadStatus.Qualified => "Nitelikli",
            LeadStatus.Converted => "Donusturuldu",
            LeadStatus.Disqualified => "Diskalifiye",
            _ => status.ToString()
        };

        /// <summary>
        /// Same pattern for sources, with the enum name as the fallback.
        /// </summary>
        public static string GetSourceText(LeadSource source) => source switch
        {
            LeadSource.Website => "Web Sitesi",
            LeadSource.Referral => "Referans",
            LeadSource.Advertisement => "Reklam",
            LeadSource.TradeShow => "Fuar",
            LeadSource.ColdCall => "Soguk Arama",
            LeadSource.SocialMedia => "Sosyal Medya",
            LeadSource.Other => "Diger",
            _ => source.ToString()
        };

        #endregion
    }
}
