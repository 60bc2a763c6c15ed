/*
 * Shows one supplier read-only. InitializeAsync must be called with the supplier id before the
 * page is shown; it loads the supplier with its currency, then its contacts, addresses and latest
 * notes, all from one context. EditAsync hands off to the edit page, and GoBack returns through
 * the main view model.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Supplier;

/// <summary>
/// Satıcı detayı: one supplier's card (identity, tax and e-invoice data, credit) with its
/// contacts, addresses and notes; edit opens the supplier's edit page.
/// </summary>
public partial class SupplierDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty] private BusinessPartner? _supplier;
    [ObservableProperty] private string? _currencyCode;
    [ObservableProperty] private ObservableCollection<SupplierContact> _contacts = [];
    [ObservableProperty] private ObservableCollection<Address> _addresses = [];
    [ObservableProperty] private ObservableCollection<SupplierNote> _notes = [];

    public SupplierDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Satıcı Detayı", "Satıcı bilgileri", "TruckDelivery")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Query exceptions are not caught here and reach the caller. A missing supplier only sets an
    /// error and leaves the collections and IsDataInitialized untouched.
    /// </summary>
    public async Task InitializeAsync(int supplierId)
    {
        ClearError();
        await using var context = await _contextFactory.CreateDbContextAsync();
        Supplier = await context.BusinessPartners.AsNoTracking().Include(b => b.Currency).FirstOrDefaultAsync(b => b.Id == supplierId);
        if (Supplier == null)
        {
            SetError("Satıcı bulunamadı!");
            return;
        }
        // With code "S-1" and name "Beta" the title becomes "S-1 — Beta". Without a code the title
        // is the name, and if the name is null too, the existing title stays.
        PageTitle = string.IsNullOrWhiteSpace(Supplier.PartnerCode) ? Supplier.CompanyName ?? PageTitle : $"{Supplier.PartnerCode} — {Supplier.CompanyName}";
        CurrencyCode = Supplier.Currency?.CurrencyCode;
        // Primary contacts come first, because true sorts above false in a descending order.
        Contacts = new ObservableCollection<SupplierContact>(await context.SupplierContacts.AsNoTracking()
            .Where(c => c.SupplierId == supplierId && !c.IsDeleted).OrderByDescending(c => c.IsPrimaryContact).ToListAsync());
        // Addresses are linked by the EntityType string plus EntityId, so the literal
        // "BusinessPartner" must match the value stored for partner addresses.
        Addresses = new ObservableCollection<Address>(await context.Addresses.AsNoTracking().Include(a => a.City)
            .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == supplierId && !a.IsDeleted).ToListAsync());
        // Only the 20 newest notes by creation date are shown.
        Notes = new ObservableCollection<SupplierNote>(await context.SupplierNotes.AsNoTracking()
            .Where(n => n.SupplierId == supplierId && !n.IsDeleted).OrderByDescending(n => n.CreatedDate).Take(20).ToListAsync());
        IsDataInitialized = true;
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Supplier == null) return;
        // The edit view model is resolved from the container and initialized with the id before it
        // is shown, so it opens with its data already loaded.
        var vm = _serviceProvider.GetRequiredService<SupplierEditViewModel>();
        await vm.InitializeAsync(Supplier.Id);
        await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private void GoBack() => _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
}
