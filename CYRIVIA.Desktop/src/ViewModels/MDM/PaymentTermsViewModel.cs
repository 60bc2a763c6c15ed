/*
 * Lists, creates, edits and soft-deletes payment terms, and tracks unsaved changes while a term is
 * being edited. LoadDataAsync reads the non-deleted terms, filtered by SearchText and ordered by
 * due days. NewRecord or EditRecordAsync puts a term into EditingEntity and then calls
 * CaptureSnapshot. GetChangeDetails reports every tracked property whose value differs from that
 * snapshot. SaveAsync inserts or updates according to IsNewRecord, and both it and CancelEdit drop
 * the snapshot. Every database access opens its own context from the factory.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Odeme vadesi tanimlari: liste, ekleme, duzenleme ve silme (soft delete).
/// </summary>
public partial class PaymentTermsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Values recorded when editing began. While it is null, GetChangeDetails returns an empty list
    /// and HasUnsavedChanges is false.
    /// </summary>
    private Dictionary<string, object?>? _originalSnapshot;

    public PaymentTermsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Odeme Vadeleri", "Odeme vadesi tanimlari", "PaymentTerm")
    {
        _contextFactory = contextFactory;
    }

    public override string RequiredPermissionCode => "MDM.PAYMENTTERMS.VIEW";

    [ObservableProperty] private ObservableCollection<PaymentTerm> _items = new();
    [ObservableProperty] private PaymentTerm? _selectedItem;
    [ObservableProperty] private PaymentTerm _editingEntity = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// Reflection picks the read-write properties of PaymentTerm. Properties with a virtual getter
    /// are left out of both the snapshot and the comparison.
    /// </summary>
    private static IEnumerable<System.Reflection.PropertyInfo> TrackedProperties()
        => typeof(PaymentTerm).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

    /// <summary>
    /// Reads EditingEntity, so it is called only after the entity being edited has been assigned.
    /// </summary>
    private void CaptureSnapshot()
        => _originalSnapshot = TrackedProperties().ToDictionary(p => p.Name, p => p.GetValue(EditingEntity));

    public bool HasUnsavedChanges() => GetChangeDetails().Count > 0;

    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_originalSnapshot == null) return changes;
        foreach (var prop in TrackedProperties())
        {
            var current = prop.GetValue(EditingEntity);
            _originalSnapshot.TryGetValue(prop.Name, out var original);
            // Boxed values are compared with object.Equals. For example, DueDays going from 30 to
            // 60 produces an entry from "30" to "60", and a cleared name produces an entry ending
            // in "(Bos)".
            if (!Equals(current, original))
                changes.Add(new ChangeDetail(prop.Name, original?.ToString() ?? "(Bos)", current?.ToString() ?? "(Bos)"));
        }
        return changes;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var query = ctx.PaymentTerms.AsNoTracking().Where(a => !a.IsDeleted);
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(a => (a.TermCode != null && a.TermCode.Contains(SearchText)) || (a.TermName != null && a.TermName.Contains(SearchText)));
            // Terms are ordered by due days, with the name breaking ties. For example, two 30-day
            // terms are shown alphabetically, before a 60-day one.
            var list = await query.OrderBy(a => a.DueDays).ThenBy(a => a.TermName).ToListAsync();
            Items = new ObservableCollection<PaymentTerm>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Odeme vadeleri yuklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand] private Task Search() => LoadDataAsync();
    /// <summary>
    /// Resets the search text first, so the reload shows every non-deleted term.
    /// </summary>
    [RelayCommand] private Task ClearFilters() { SearchText = string.Empty; return LoadDataAsync(); }

    [RelayCommand]
    private void NewRecord()
    {
        // New terms start active. IsNewRecord makes SaveAsync use Add instead of Update.
        EditingEntity = new PaymentTerm { IsActive = true };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task EditRecordAsync(PaymentTerm? item)
    {
        // Prefers the row passed with the command and falls back to the selection. If there is
        // neither, nothing happens.
        var target = item ?? SelectedItem;
        if (target == null) return;
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // The edited instance comes from a fresh, untracked query, so the objects in Items stay
        // unchanged until the save and reload.
        var entity = await ctx.PaymentTerms.AsNoTracking().FirstOrDefaultAsync(a => a.Id == target.Id);
        if (entity == null) { SetError("Odeme vadesi bulunamadi!"); return; }
        EditingEntity = entity;
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(EditingEntity.TermCode) || string.IsNullOrWhiteSpace(EditingEntity.TermName))
        { SetError("Vade kodu ve adi girilmelidir!"); return; }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Update marks the detached entity as modified in full, so every column is written.
            // ModifiedDate is set in UTC just before, so it is written too.
            if (IsNewRecord) ctx.PaymentTerms.Add(EditingEntity);
            else
            {
                EditingEntity.ModifiedDate = DateTime.UtcNow;
                ctx.PaymentTerms.Update(EditingEntity);
            }
            await ctx.SaveChangesAsync();
            // IsNewRecord still reflects the mode the edit started in, which picks the created or
            // updated message.
            SuccessMessage = IsNewRecord ? "Odeme vadesi olusturuldu!" : "Odeme vadesi guncellendi!";
            IsEditing = false;
            _originalSnapshot = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _originalSnapshot = null;
        // A new empty term clears the form so nothing from the cancelled edit remains.
        EditingEntity = new PaymentTerm();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var target = SelectedItem;
        if (target == null) return;
        var result = System.Windows.MessageBox.Show(
            $"'{target.TermCode} - {target.TermName}' odeme vadesini silmek istediginizden emin misiniz?",
            "Silme Onayi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var entity = await ctx.PaymentTerms.FirstOrDefaultAsync(a => a.Id == target.Id);
            // If the row has already gone, the method returns without a message or a reload.
            if (entity == null) return;
            // Setting the flag and saving performs an update, not a removal. The term stays in the
            // table but is hidden by the IsDeleted filter in LoadDataAsync.
            entity.IsDeleted = true;
            await ctx.SaveChangesAsync();
            SuccessMessage = "Odeme vadesi silindi!";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
    }
}
