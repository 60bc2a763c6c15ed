/*
 * Backs a page that lists, filters and edits sales opportunities. LoadDataAsync is the hub of the
 * page: it applies the search, stage and assignee filters, refills the dropdown lists and
 * recomputes the counters, and every command that writes data calls it afterwards. Editing works
 * on a separate copy held in EditingOpportunity, and IsEditing and IsNewRecord tell
 * SaveOpportunityAsync whether to insert that copy or to copy its fields onto the stored row. Each
 * database operation opens and disposes its own context from the factory, so no tracked entity
 * outlives a command.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.CRM;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.CRM;

/// <summary>
/// Satis Firsatlari yonetimi icin ViewModel
/// </summary>
public partial class OpportunitiesViewModel : PageViewModel
{
    /// <summary>
    /// Each command creates its own short-lived context from this factory, so entities loaded by
    /// one command are not tracked when another command runs.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<Opportunity> _opportunities = new();

    [ObservableProperty]
    private Opportunity? _selectedOpportunity;

    /// <summary>
    /// Working copy bound to the edit form; it is replaced on new, edit and cancel, and only
    /// SaveOpportunityAsync writes it to the database.
    /// </summary>
    [ObservableProperty]
    private Opportunity _editingOpportunity = new();

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Chooses the branch in SaveOpportunityAsync: insert with a duplicate code check, or an update
    /// of the row found by Id.
    /// </summary>
    [ObservableProperty]
    private bool _isNewRecord;

    /// <summary>
    /// Matched as a substring against code, name, customer company name and lead contact name;
    /// blank or whitespace-only text applies no filter.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// Null means every stage; the same holds for SelectedAssignedToId, where null means any
    /// assignee.
    /// </summary>
    [ObservableProperty]
    private OpportunityStage? _selectedStage;

    [ObservableProperty]
    private int? _selectedAssignedToId;

    [ObservableProperty]
    private ObservableCollection<Employee> _employees = new();

    [ObservableProperty]
    private ObservableCollection<Lead> _leads = new();

    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customers = new();

    [ObservableProperty]
    private ObservableCollection<Currency> _currencies = new();

    [ObservableProperty]
    private ObservableCollection<Campaign> _campaigns = new();

    // Stats
    [ObservableProperty]
    private int _totalOpportunities;

    /// <summary>
    /// The counters cover every opportunity in the table, not only the filtered rows shown in the
    /// list.
    /// </summary>
    [ObservableProperty]
    private int _openOpportunities;

    [ObservableProperty]
    private int _wonOpportunities;

    [ObservableProperty]
    private decimal _totalPipelineValue;

    public OpportunitiesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Satis Firsatlari", "Satis firsatlari ve pipeline yonetimi", "ChartLine")
    {
        _contextFactory = contextFactory;
    }

    public override string RequiredPermissionCode => "CRM.OPPORTUNITIES.VIEW";

    /// <summary>
    /// Asamalar
    /// </summary>
    public string[] Stages => Enum.GetNames(typeof(OpportunityStage));

    #region Commands

    /// <summary>
    /// All reads run one after another on a single context, because an EF Core context does not
    /// support parallel operations.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // The includes load the related entities that the search filter and the list use;
        // AsQueryable lets the conditional Where calls below be reassigned to the same variable.
        var query = context.Opportunities
            .Include(o => o.Lead)
            .Include(o => o.Customer)
            .Include(o => o.AssignedTo)
            .Include(o => o.Campaign)
            .Include(o => o.Currency)
            .AsQueryable();

        // Apply filters
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // A row with no customer or lead can still match on its code or name; the null checks
            // only stop the customer and lead tests from failing on those rows.
            query = query.Where(o =>
                o.OpportunityCode.Contains(SearchText) ||
                o.OpportunityName.Contains(SearchText) ||
                (o.Customer != null && o.Customer.CompanyName != null && o.Customer.CompanyName!.Contains(SearchText)) ||
                (o.Lead != null && o.Lead.ContactName != null && o.Lead.ContactName!.Contains(SearchText)));
        }

        if (SelectedStage.HasValue)
            query = query.Where(o => o.Stage == SelectedStage.Value);

        if (SelectedAssignedToId.HasValue)
            query = query.Where(o => o.AssignedToId == SelectedAssignedToId.Value);

        // Load reference data for dropdowns
        Employees = new ObservableCollection<Employee>(await context.Employees.Where(e => e.IsActive).ToListAsync());
        // Reference lists hold only usable entries: active staff and customers, leads not yet
        // converted or disqualified, and active or planned campaigns. An opportunity that points to an
        // entry outside these sets will have no matching item in its dropdown.
        Leads = new ObservableCollection<Lead>(await context.Leads.Where(l => l.Status != LeadStatus.Converted && l.Status != LeadStatus.Disqualified).ToListAsync());
        // A partner counts as a customer when it is typed Customer or Both and is active.
        Customers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.Where(c => (c.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || c.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both) && c.IsActive).ToListAsync());
        Currencies = new ObservableCollection<Currency>(await context.Currencies.Where(c => c.IsActive).ToListAsync());
        Campaigns = new ObservableCollection<Campaign>(await context.Campaigns.Where(c => c.Status == CampaignStatus.Active || c.Status == CampaignStatus.Planned).ToListAsync());

        // Newest first by CreatedDate; this is the only query that uses the filters.
        Opportunities = new ObservableCollection<Opportunity>(await query.OrderByDescending(o => o.CreatedDate).ToListAsync());

        // Stats
        TotalOpportunities = await context.Opportunities.CountAsync();
        // Every row falls into exactly one of open, won or lost, so for 10 rows with 3 won and 2
        // lost, this gives 5.
        OpenOpportunities = await context.Opportunities.CountAsync(o => o.Stage != OpportunityStage.ClosedWon && o.Stage != OpportunityStage.ClosedLost);
        WonOpportunities = await context.Opportunities.CountAsync(o => o.Stage == OpportunityStage.ClosedWon);
        // Sums Amount over open stages only; for rows of 1000 in Proposal, 500 in ClosedWon and
        // 200 in Negotiation, the result is 1200.
        TotalPipelineValue = await context.Opportunities.Where(o => o.Stage != OpportunityStage.ClosedLost && o.Stage != OpportunityStage.ClosedWon).SumAsync(o => o.Amount);
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // The filters are read from the bound properties inside LoadDataAsync, so searching is
        // just a reload.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // The filters are cleared before the reload so that the reload sees them empty.
        SearchText = string.Empty;
        SelectedStage = null;
        SelectedAssignedToId = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewOpportunity()
    {
        // The code is "OPP" followed by the local time to the second; two records started in the
        // same second get the same code, and the duplicate check on save rejects the second one.
        var code = $"OPP{DateTime.Now:yyyyMMddHHmmss}";
        EditingOpportunity = new Opportunity
        {
            OpportunityCode = code,
            Stage = OpportunityStage.Prospecting,
            Probability = 10,
            IsActive = true
        };
        // Marks the record for insertion, because the new object has no stored Id to look up.
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditOpportunity()
    {
        if (SelectedOpportunity == null) return;

        // A copy rather than the selected instance, so form edits do not touch the list row until
        // they are saved. Only the listed fields and foreign key Ids are carried over, not the
        // related entities or the close and creation dates.
        EditingOpportunity = new Opportunity
        {
            Id = SelectedOpportunity.Id,
            OpportunityCode = SelectedOpportunity.OpportunityCode,
            OpportunityName = SelectedOpportunity.OpportunityName,
            Description = SelectedOpportunity.Description,
            LeadId = SelectedOpportunity.LeadId,
            CustomerId = SelectedOpportunity.CustomerId,
            Stage = SelectedOpportunity.Stage,
            Probability = SelectedOpportunity.Probability,
            Amount = SelectedOpportunity.Amount,
            CurrencyId = SelectedOpportunity.CurrencyId,
            ExpectedCloseDate = SelectedOpportunity.ExpectedCloseDate,
            AssignedToId = SelectedOpportunity.AssignedToId,
            CampaignId = SelectedOpportunity.CampaignId,
            CompetitorInfo = SelectedOpportunity.CompetitorInfo,
            NextStep = SelectedOpportunity.NextStep,
            IsActive = SelectedOpportunity.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveOpportunityAsync()
    {
        try
        {
            // Validation returns before IsLoading is set, and the finally block still resets
            // IsLoading on these early returns.
            if (string.IsNullOrWhiteSpace(EditingOpportunity.OpportunityCode))
            {
                SetError("Firsat kodu bos olamaz!");
                return;
            }
            if (string.IsNullOrWhiteSpace(EditingOpportunity.OpportunityName))
            {
                SetError("Firsat adi bos olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                // The code is checked only for new records, because the update branch never copies
                // OpportunityCode, so an existing code cannot change.
                if (await context.Opportunities.AnyAsync(o => o.OpportunityCode == EditingOpportunity.OpportunityCode))
                {
                    SetError("Bu firsat kodu zaten kullniliyor!");
                    return;
                }
                context.Opportunities.Add(EditingOpportunity);
                SuccessMessage = "Firsat basariyla olusturuldu.";
            }
            else
            {
                // FindAsync loads and tracks the stored row, so the assignments below become the
                // update and the row's original values stay available.
                var existing = await context.Opportunities.FindAsync(EditingOpportunity.Id);
                if (existing != null)
                {
                    existing.OpportunityName = EditingOpportunity.OpportunityName;
                    existing.Description = EditingOpportunity.Description;
                    existing.LeadId = EditingOpportunity.LeadId;
                    existing.CustomerId = EditingOpportunity.CustomerId;
                    existing.Stage = EditingOpportunity.Stage;
                    existing.Probability = EditingOpportunity.Probability;
                    existing.Amount = EditingOpportunity.Amount;
                    existing.CurrencyId = EditingOpportunity.CurrencyId;
                    existing.ExpectedCloseDate = EditingOpportunity.ExpectedCloseDate;
                    existing.AssignedToId = EditingOpportunity.AssignedToId;
                    existing.CampaignId = EditingOpportunity.CampaignId;
                    existing.CompetitorInfo = EditingOpportunity.CompetitorInfo;
                    existing.NextStep = EditingOpportunity.NextStep;
                    existing.IsActive = EditingOpportunity.IsActive;

                    // If stage is changed to ClosedWon or ClosedLost, set actual close date
                    if ((existing.Stage == OpportunityStage.ClosedWon || existing.Stage == OpportunityStage.ClosedLost)
                        && context.Entry(existing).Property(o => o.Stage).OriginalValue != existing.Stage)
                    {
                        // OriginalValue is the stage as loaded, so the date is stamped only when
                        // the stage moves into a closed stage. Saving a row that is already closed
                        // keeps its old date, and reopening a row leaves the date as it was.
                        existing.ActualCloseDate = DateTime.UtcNow;
                    }
                }
                SuccessMessage = "Firsat basariyla guncellendi.";
            }

            // Writes the insert or update in one call. IsEditing is cleared only after this
            // succeeds, so a failure keeps the form open and shows the error.
            await context.SaveChangesAsync();
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // Any exception from the duplicate check, the lookup or the save ends up here as error
            // text, and the list is not reloaded.
            SetError($"Kayit sirasinda hata: {ex.Message}");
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
        // A fresh empty object, so the next time the form opens it shows no values from the
        // cancelled edit.
        EditingOpportunity = new Opportunity();
        ClearError();
    }

    [RelayCommand]
    private async Task MarkAsWonAsync()
    {
        if (SelectedOpportunity == null) return;

        // The dialog blocks until the user answers, and any answer other than Yes leaves the
        // database untouched.
        var result = MessageBox.Show(
            $"'{SelectedOpportunity.OpportunityName}' firsatini kazanildi olarak isaretlemek istediginizden emin misiniz?",
            "Kazanildi Onayi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // SelectedOpportunity comes from a list whose context is already disposed, so the row
            // is fetched again by Id and changed in this context.
            var opp = await context.Opportunities.FindAsync(SelectedOpportunity.Id);
            if (opp != null)
            {
                // Winning forces probability to 100 and restamps the close date each time, even on
                // a row that is already won.
                opp.Stage = OpportunityStage.ClosedWon;
                opp.Probability = 100;
                opp.ActualCloseDate = DateTime.UtcNow;
                await context.SaveChangesAsync();
                SuccessMessage = "Firsat kazanildi olarak isaretlendi.";
            }
            // The reload also runs when the row was not found, which drops it from the list.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Guncelleme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task MarkAsLostAsync()
    {
        if (SelectedOpportunity == null) return;

        var result = MessageBox.Show(
            $"'{SelectedOpportunity.OpportunityName}' firsatini kaybedildi olarak isaretlemek istediginizden emin misiniz?",
            "Kaybedildi Onayi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var opp = await context.Opportunities.FindAsync(SelectedOpportunity.Id);
            if (opp != null)
            {
                // Mirrors MarkAsWonAsync, with ClosedLost and a probability of 0.
                opp.Stage = OpportunityStage.ClosedLost;
                opp.Probability = 0;
                opp.ActualCloseDate = DateTime.UtcNow;
                await context.SaveChangesAsync();
                SuccessMessage = "Firsat kaybedildi olarak isaretlendi.";
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Guncelleme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteOpportunityAsync()
    {
        if (SelectedOpportunity == null) return;

        var result = MessageBox.Show(
            $"'{SelectedOpportunity.OpportunityName}' firsatini silmek istediginizden emin misiniz?",
            "Silme Onayi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var opp = await context.Opportunities.FindAsync(SelectedOpportunity.Id);
            if (opp != null)
            {
                // If SaveChangesAsync throws, the catch shows the error and the list is not
                // reloaded, so the row stays visible.
                context.Opportunities.Remove(opp);
                await context.SaveChangesAsync();
                SuccessMessage = "Firsat basariyla silindi.";
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reloads with the current filters, the same as SearchAsync.
        await LoadDataAsync();
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Gives a display label for each stage; any value not listed falls back to its enum name,
    /// which is also what Stages returns for every value.
    /// </summary>
    public static string GetStageText(OpportunityStage stage) => stage switch
    {
        OpportunityStage.Prospecting => "Arastirma",
        OpportunityStage.Qualification => "Yeterlilik",
        OpportunityStage.NeedsAnalysis => "Ihtiyac Analizi",
        OpportunityStage.Proposal => "Teklif",
        OpportunityStage.Negotiation => "Muzakere",
        OpportunityStage.ClosedWon => "Kazanildi",
        OpportunityStage.ClosedLost => "Kaybedildi",
        _ => stage.ToString()
    };

    #endregion
}
