/*
 * Holds one editable candidate row in the dialog: either a catalogue supplier with a chosen
 * contact, or a free-text company. Changing SupplierId asks the parent dialog to load that
 * supplier's contacts, or clears them when the id is removed. InitializeSupplier sets the id with
 * that load suppressed, then loads once with a preselected contact. Setting IsPreferred notifies
 * the parent.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Supplier;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>
/// Dialog sor-VM: katalógusbeli beszállító (SupplierId + SupplierContactId) vagy szabadszöveges cég.
/// </summary>
public partial class CandidateRowViewModel : ObservableObject
{
    private readonly RequisitionSupplierCandidatesDialogViewModel _parent;
    /// <summary>
    /// True only inside InitializeSupplier, so OnSupplierIdChanged skips its own contact load.
    /// </summary>
    private bool _suppressSupplierLoad;

    public CandidateRowViewModel(RequisitionSupplierCandidatesDialogViewModel parent)
    {
        _parent = parent;
    }

    [ObservableProperty] private int? _supplierId;
    [ObservableProperty] private int? _supplierContactId;
    [ObservableProperty] private string? _companyName;
    [ObservableProperty] private string? _contactName;
    [ObservableProperty] private string? _phone;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _note;
    [ObservableProperty] private bool _isPreferred;
    [ObservableProperty] private ObservableCollection<SupplierContact> _contacts = new();

    /// <summary>Beszállító váltásakor betölti a kontaktokat; inicializálás közben nem.</summary>
    partial void OnSupplierIdChanged(int? value)
    {
        // IsFreeCompany is derived from SupplierId, so its change is raised even while loading is
        // suppressed.
        OnPropertyChanged(nameof(IsFreeCompany));
        if (_suppressSupplierLoad) return;

        if (value.HasValue)
        {
            // Choosing a catalogue supplier drops any free-text company name.
            CompanyName = null;
            // Not awaited; the parent fills this row's contacts asynchronously.
            _parent.LoadContactsAsync(this, value.Value, preselectContactId: null);
        }
        else
        {
            Contacts = new ObservableCollection<SupplierContact>();
            SupplierContactId = null;
        }
    }

    partial void OnIsPreferredChanged(bool value)
    {
        // Only a change to true notifies the parent; clearing the flag does not.
        if (value) _parent.PreferredChanged(this);
    }

    public bool IsFreeCompany => !SupplierId.HasValue;

    /// <summary>
    /// Beállítja a <paramref name="supplierId"/>-t a kontaktlista automatikus betöltése nélkül,
    /// majd a kontaktokat a <paramref name="contactId"/> előválasztásával tölti be.
    /// </summary>
    public void InitializeSupplier(int? supplierId, int? contactId)
    {
        _suppressSupplierLoad = true;
        SupplierId = supplierId;
        // Reset before loading so later user edits trigger loads again.
        _suppressSupplierLoad = false;

        if (supplierId.HasValue)
        {
            _parent.LoadContactsAsync(this, supplierId.Value, contactId);
        }
    }
}
