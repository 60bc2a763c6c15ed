/*
 * Lists supplier evaluations, each a score for one criterion on a date, for all suppliers or the
 * selected one, together with their average. LoadDataAsync fills the supplier list once and
 * reloads the evaluations on every call, and choosing a supplier triggers a reload. NewEvaluation
 * and EditEvaluation prepare a detached EditingEntity, and IsNewRecord tells SaveAsync whether to
 * insert or update. Saving and deleting both reload the list afterwards.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Supplier;

/// <summary>
/// Satıcı değerlendirme: scores given to suppliers per criterion (quality, delivery, price ...),
/// listed by supplier and date, added, changed and deleted in a modal form.
/// </summary>
public partial class SupplierEvaluationsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty] private ObservableCollection<SupplierEvaluation> _evaluations = [];
    [ObservableProperty] private SupplierEvaluation? _selectedEvaluation;
    [ObservableProperty] private SupplierEvaluation _editingEntity = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = [];
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private decimal _averageScore;

    public SupplierEvaluationCriteria[] CriteriaList { get; } = Enum.GetValues<SupplierEvaluationCriteria>();

    public SupplierEvaluationsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Satıcı Değerlendirme", "Satıcıların kriter bazında değerlendirilmesi", "StarCheckOutline")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Suppliers are fetched only on the first load, so later reloads keep the same list
            // and selected object. This list takes active suppliers rather than filtering on
            // IsDeleted.
            if (Suppliers.Count == 0)
                Suppliers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
                    .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both))
                    .OrderBy(b => b.CompanyName).ToListAsync());
            var query = context.SupplierEvaluations.AsNoTracking().Include(e => e.Supplier).Where(e => !e.IsDeleted);
            // With no supplier selected, evaluations of every supplier are shown.
            if (SelectedSupplier != null)
            {
                var supplierId = SelectedSupplier.Id;
                query = query.Where(e => e.SupplierId == supplierId);
            }
            // Newest dates come first, and within a date the rows are ordered by criterion.
            var list = await query.OrderByDescending(e => e.EvaluationDate).ThenBy(e => e.Criteria).ToListAsync();
            Evaluations = new ObservableCollection<SupplierEvaluation>(list);
            // The empty case is handled separately because Average throws on an empty sequence.
            // Scores 80, 90 and 75 average 81.666… and show as 81.67.
            AverageScore = list.Count == 0 ? 0 : Math.Round(list.Average(e => e.Score), 2);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Değerlendirmeler yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedSupplierChanged(BusinessPartner? value)
    {
        // A selection made while a load is running does not start a second load.
        if (!IsLoading) _ = LoadDataAsync();
    }

    [RelayCommand]
    private void NewEvaluation()
    {
        if (SelectedSupplier == null)
        {
            SetError("Lütfen önce satıcı seçin!");
            return;
        }
        // A new evaluation belongs to the selected supplier, is dated today and starts active;
        // Score and Criteria keep their defaults until set in the form.
        EditingEntity = new SupplierEvaluation { SupplierId = SelectedSupplier.Id, EvaluationDate = DateTime.Today, IsActive = true };
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditEvaluation()
    {
        if (SelectedEvaluation == null) return;
        var e = SelectedEvaluation;
        // Copies the scalar fields but not the Supplier navigation, so Update attaches only the
        // evaluation row, and the list item stays unchanged until the reload.
        EditingEntity = new SupplierEvaluation
        {
            Id = e.Id, SupplierId = e.SupplierId, EvaluationDate = e.EvaluationDate, Criteria = e.Criteria, Score = e.Score,
            Comments = e.Comments, IsActive = e.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Accepts scores from 0 to 100 inclusive; on rejection the form stays open.
        if (EditingEntity.Score < 0 || EditingEntity.Score > 100)
        {
            SetError("Puan 0 ile 100 arasında olmalı!");
            return;
        }
        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Add inserts the new record; Update attaches the detached copy by its Id and marks
            // all its fields modified.
            if (IsNewRecord) context.SupplierEvaluations.Add(EditingEntity);
            else context.SupplierEvaluations.Update(EditingEntity);
            await context.SaveChangesAsync();
            SetSuccess("Değerlendirme kaydedildi.");
            IsEditing = false;
        }
        catch (Exception ex)
        {
            SetError("Kayıt sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
        // Runs after finally and only on success, when IsEditing was cleared.
        if (!IsEditing) await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EditingEntity = new SupplierEvaluation();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedEvaluation == null) return;
        if (MessageBox.Show("Bu değerlendirmeyi silmek istediğinize emin misiniz?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Looked up again by Id in a new context so Remove acts on a tracked entity. A missing
            // row is skipped, and the list reloads either way.
            var entity = await context.SupplierEvaluations.FindAsync(SelectedEvaluation.Id);
            if (entity != null)
            {
                context.SupplierEvaluations.Remove(entity);
                await context.SaveChangesAsync();
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
    }
}
