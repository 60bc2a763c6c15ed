/*
 * Holds the editable list of supplier candidates for a requisition line, seeded from existing
 * candidates in SortOrder and exposed as row view models. Rows can be added or removed unless the
 * dialog is read-only, and at most one row stays preferred. Each contact load opens and disposes
 * its own database context. TrySave checks every row and sets WasSaved; BuildResult then turns the
 * rows into new candidate entities in their current order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Supplier;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

public partial class RequisitionSupplierCandidatesDialogViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public ObservableCollection<BusinessPartner> Suppliers { get; }
    public ObservableCollection<CandidateRowViewModel> Rows { get; } = [];

    [ObservableProperty] private string? _purchaseNotes;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;
    public bool IsReadOnly { get; }
    public bool IsEditable => !IsReadOnly;
    public bool WasSaved { get; private set; }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public RequisitionSupplierCandidatesDialogViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ObservableCollection<BusinessPartner> suppliers,
        IEnumerable<RequisitionLineSupplierCandidate> existing,
        string? purchaseNotes,
        bool isReadOnly = false)
    {
        _contextFactory = contextFactory;
        Suppliers = suppliers;
        PurchaseNotes = purchaseNotes;
        IsReadOnly = isReadOnly;

        // Rows are built in stored SortOrder so that BuildResult, which renumbers from 0, keeps
        // the same sequence.
        foreach (var c in existing.OrderBy(c => c.SortOrder))
        {
            var row = new CandidateRowViewModel(this)
            {
                CompanyName = c.CompanyName,
                ContactName = c.ContactName,
                Phone = c.Phone,
                Email = c.Email,
                Note = c.Note,
                IsPreferred = c.IsPreferred
            };

            // Supplier and contact ids are applied through InitializeSupplier after the object
            // initializer rather than as plain property values.
            row.InitializeSupplier(c.SupplierId, c.SupplierContactId);
            Rows.Add(row);
        }
    }

    [RelayCommand]
    private void AddRow()
    {
        if (IsReadOnly)
            return;
        Rows.Add(new CandidateRowViewModel(this));
    }

    [RelayCommand]
    private void RemoveRow(CandidateRowViewModel? row)
    {
        if (IsReadOnly)
            return;
        if (row is null) return;
        Rows.Remove(row);
    }

    /// <summary>
    /// Only a row that has just become preferred triggers anything: every other preferred row is
    /// cleared. For example, if A is preferred and B is then ticked, A is unticked, while unticking
    /// B changes nothing.
    /// </summary>
    internal void PreferredChanged(CandidateRowViewModel source)
    {
        if (!source.IsPreferred)
            return;

        foreach (var r in Rows.Where(r => !ReferenceEquals(r, source) && r.IsPreferred))
            r.IsPreferred = false;
    }

    internal async Task LoadContactsAsync(CandidateRowViewModel row, int supplierId, int? preselectContactId)
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            // Loads only the active contacts of the chosen supplier, with primary contacts first
            // and then ordered by first name.
            var contacts = await db.SupplierContacts.AsNoTracking()
                .Where(c => c.SupplierId == supplierId && c.IsActive)
                .OrderByDescending(c => c.IsPrimaryContact)
                .ThenBy(c => c.FirstName)
                .ToListAsync();

            row.Contacts = new ObservableCollection<SupplierContact>(contacts);
            // The selection falls back in order: the preselected id, then the primary contact's
            // id, then the first contact, and finally null when the list is empty.
            row.SupplierContactId = preselectContactId ?? (contacts.FirstOrDefault(c => c.IsPrimaryContact)?.Id ?? contacts.FirstOrDefault()?.Id);
        }
        catch
        {
            // Any failure leaves the row with an empty contact list; ErrorMessage and the selected
            // contact id are left unchanged.
            row.Contacts = [];
        }
    }

    public bool TrySave()
    {
        if (IsReadOnly)
            return false;
        // Each row needs either a registered supplier or a non-blank company name. The first row
        // that fails stops the check, and its 1-based position goes into the message, so the third
        // row reports 3.
        for (int i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            if (row.SupplierId is null && string.IsNullOrWhiteSpace(row.CompanyName))
            {
                ErrorMessage = $"{i + 1}. adayda kayıtlı tedarikçi seçin ya da firma adı yazın.";
                return false;
            }
        }

        ErrorMessage = null;
        WasSaved = true;
        return true;
    }

    public List<RequisitionLineSupplierCandidate> BuildResult()
    {
        var list = new List<RequisitionLineSupplierCandidate>();
        int order = 0;
        foreach (var row in Rows)
        {
            // Gives a null Supplier when the id is absent from the Suppliers collection.
            var supplier = row.SupplierId is { } sid
                ? Suppliers.FirstOrDefault(s => s.Id == sid)
                : null;

            list.Add(new RequisitionLineSupplierCandidate
            {
                SupplierId = row.SupplierId,
                CompanyName = row.SupplierId is null ? row.CompanyName?.Trim() : null,
                SupplierContactId = row.SupplierId is null ? null : row.SupplierContactId,
                ContactName = row.ContactName?.Trim(),
                Phone = row.Phone?.Trim(),
                Email = row.Email?.Trim(),
                Note = row.Note?.Trim(),
                SortOrder = order++,
                IsPreferred = row.IsPreferred,
                Supplier = supplier,
                IsActive = true
            });
        }
        return list;
    }
}
