/*
 * Lets the user pick an active top-level business partner, then one of its branches and a shipping
 * address, and shows that partner's credit status. Every query opens and disposes its own EF Core
 * context from the factory. A text or letter change cancels the running partner search and starts
 * a new one, while branch filtering runs in memory over the loaded branches. Picking a partner
 * clears the dependent state, fills the credit fields at once, and loads branches and addresses in
 * the background. A token from the cascade guard lets results for an earlier selection be dropped.
 * InitializeAsync supplies letter availability and the first partner list.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Shared;

/// <summary>
/// Reusable customer / supplier / branch / shipping-address picker.
/// </summary>
public partial class CustomerPickerViewModel : ObservableObject
{
    /// <summary>
    /// Each query creates its own context from this factory, which is what allows the branch and
    /// address fetches to run at the same time.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Fixed at construction; ApplyPartnerFilter uses it to limit the top-level partner queries by
    /// partner type.
    /// </summary>
    private readonly PartnerFilter _filter;
    /// <summary>
    /// Belongs to the partner search now running; starting a new search cancels it so an older
    /// query cannot replace newer results.
    /// </summary>
    private CancellationTokenSource? _customerSearchCts;
    /// <summary>
    /// Begin hands out a token for each customer or branch cascade; the async loads check it with
    /// IsStale before writing, so results for a selection already left are discarded.
    /// </summary>
    private readonly CascadeGuard _cascadeGuard = new();

    // Turkish alphabet
    private static readonly string[] TurkishLetters =
        ["A", "B", "C", "Ç", "D", "E", "F", "G", "H", "I", "İ", "K", "L", "M", "N", "O", "Ö", "P", "R", "S", "Ş", "T", "U", "Ü", "V", "Y", "Z"];

    // === Customer Properties ===
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _filteredCustomers = [];

    [ObservableProperty]
    private BusinessPartner? _selectedCustomer;

    [ObservableProperty]
    private string _customerSearchText = string.Empty;

    [ObservableProperty]
    private string? _customerLetterFilter;

    [ObservableProperty]
    private ObservableCollection<LetterItem> _customerLetterItems = [];

    // === Branch (Şube) Properties ===
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customerBranches = [];

    [ObservableProperty]
    private bool _customerHasBranches;

    // === Shipping Address Properties ===
    [ObservableProperty]
    private ObservableCollection<Address> _shippingAddresses = [];

    /// <summary>
    /// All addresses of the selected customer, kept unfiltered so ShippingAddresses can be rebuilt
    /// when the branch is cleared or has no addresses; it is not an observable property.
    /// </summary>
    private ObservableCollection<Address> _customerAddresses = [];

    [ObservableProperty]
    private Address? _selectedShippingAddress;

    [ObservableProperty]
    private BusinessPartner? _selectedBranch;

    [ObservableProperty]
    private string _branchSearchText = string.Empty;

    [ObservableProperty]
    private string? _branchLetterFilter;

    [ObservableProperty]
    private ObservableCollection<LetterItem> _branchLetterItems = [];

    // === Credit Panel ===
    [ObservableProperty]
    private bool _showCreditPanel = true; // Fatura gibi TÜM transaction'larda gösterilir

    [ObservableProperty]
    private decimal? _customerCreditLimit;

    [ObservableProperty]
    private decimal? _customerAvailableCredit;

    [ObservableProperty]
    private bool _customerCreditBlocked;

    [ObservableProperty]
    private string? _creditStatusMessage;

    [ObservableProperty]
    private bool _hasCreditWarning;

    /// <summary>
    /// Raised synchronously on each SelectedCustomer or SelectedBranch change, before that change's
    /// background loads finish, so handlers see the cleared lists rather than the new ones.
    /// </summary>
    public event EventHandler? SelectionChanged;

    public CustomerPickerViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        PartnerFilter filter = PartnerFilter.Customer)
    {
        _contextFactory = contextFactory;
        _filter = filter;
        // Both letter bars start with every letter unavailable; customer letters are filled by
        // InitializeAsync, branch letters after a customer's branches load.
        InitCustomerLetterItems();
        InitBranchLetterItems();
    }

    private void InitCustomerLetterItems()
    {
        CustomerLetterItems = new ObservableCollection<LetterItem>(
            TurkishLetters.Select(l => new LetterItem { Letter = l, IsAvailable = false }));
    }

    /// <summary>
    /// Letter availability loads first, then an unfiltered search; this search uses
    /// CancellationToken.None, so it is not tied to _customerSearchCts.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadCustomerLetterAvailabilityAsync();
        await SearchCustomersAsync(string.Empty, CancellationToken.None);
    }

    private async Task LoadCustomerLetterAvailabilityAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only active partners without a parent and with a non-empty name count toward a
            // letter, the same set the search lists.
            var query = context.Set<BusinessPartner>().Where(bp => bp.IsActive && bp.ParentCustomerId == null && bp.CompanyName != null && bp.CompanyName.Length > 0);
            query = ApplyPartnerFilter(query);
            // The database returns the distinct first characters; they are mapped through
            // TurkishToUpper in memory, the same mapping SearchCustomersAsync uses for the letter
            // filter, and initials missing from the alphabet list light no button.
            var availableLetters = (await query
                .Select(bp => bp.CompanyName.Substring(0, 1))
                .Distinct()
                .ToListAsync())
                .Select(l => TurkishToUpper(l[0]).ToString()).ToHashSet();
            foreach (var item in CustomerLetterItems)
                item.IsAvailable = availableLetters.Contains(item.Letter);
        }
        catch { /* letter availability is decorative */ }
    }

    private static char TurkishToUpper(char c) => TurkishSearch.ToUpper(c);

    /// <summary>
    /// Fills FilteredCustomers with the active top-level partners of the picker's kind whose name or
    /// code contains the text and whose name starts with the chosen letter.
    /// </summary>
    private async Task SearchCustomersAsync(string? text, CancellationToken ct)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var query = ApplyPartnerFilter(context.Set<BusinessPartner>()
                .Where(bp => bp.IsActive && bp.ParentCustomerId == null && bp.CompanyName != null));
            if (!string.IsNullOrWhiteSpace(text))
            {
                // The pattern from TurkishSearch.LikePattern is matched, with its escape
                // character, against the name or, when present, the partner code; empty or
                // whitespace-only text adds no condition.
                var pattern = TurkishSearch.LikePattern(text);
                query = query.Where(bp => EF.Functions.Like(bp.CompanyName!, pattern, TurkishSearch.LikeEscape)
                                          || (bp.PartnerCode != null && EF.Functions.Like(bp.PartnerCode, pattern, TurkishSearch.LikeEscape)));
            }
            var found = await query.OrderBy(bp => bp.CompanyName).AsNoTracking().ToListAsync(ct);
            var letter = CustomerLetterFilter;
            // The letter filter runs in memory after the query: with letter "Ş" only names whose
            // mapped first character is "Ş" stay, and empty names drop out.
            if (!string.IsNullOrEmpty(letter))
                found = found.Where(bp => bp.CompanyName!.Length > 0 && TurkishToUpper(bp.CompanyName[0]).ToString() == letter).ToList();
            // A search cancelled while running leaves FilteredCustomers untouched; otherwise the
            // whole collection is replaced in one assignment.
            if (ct.IsCancellationRequested) return;
            FilteredCustomers = new ObservableCollection<BusinessPartner>(found);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Toggle: choosing the active letter again clears it, so "A" then "A" gives null; either
    /// change restarts the search via OnCustomerLetterFilterChanged.
    /// </summary>
    [RelayCommand]
    private void SetCustomerLetterFilter(string? letter) =>
        CustomerLetterFilter = CustomerLetterFilter == letter ? null : letter;

    private IQueryable<BusinessPartner> ApplyPartnerFilter(IQueryable<BusinessPartner> query)
    {
        // Partners typed Both show in customer and supplier mode alike; any other filter value
        // leaves the type unrestricted.
        return _filter switch
        {
            PartnerFilter.Customer => query.Where(bp => bp.PartnerType == BusinessPartnerType.Customer || bp.PartnerType == BusinessPartnerType.Both),
            PartnerFilter.Supplier => query.Where(bp => bp.PartnerType == BusinessPartnerType.Supplier || bp.PartnerType == BusinessPartnerType.Both),
            _ => query,
        };
    }

    private async Task LoadCustomerDetailsAsync(BusinessPartner customer, int token)
    {
        // Credit fields come from the passed entity itself, so the panel updates before the branch
        // and address queries return.
        LoadCustomerCreditInfo(customer);

        try
        {
            // Each fetch uses its own context so both queries can run in parallel.
            var branchesTask = FetchCustomerBranchesAsync(customer.Id);
            var addressesTask = FetchCustomerAddressesAsync(customer.Id);
            // If either fetch throws, the catch skips every assignment, leaving branches and
            // addresses empty as the selection handler left them.
            await Task.WhenAll(branchesTask, addressesTask);

            if (_cascadeGuard.IsStale(token)) return;
            CustomerBranches = new ObservableCollection<BusinessPartner>(branchesTask.Result);
            // The branch search and letter are reset for the new list; their setters raise
            // FilteredBranches only on an actual change, so the explicit notification below is
            // still needed once CustomerBranches is replaced.
            BranchSearchText = string.Empty;
            BranchLetterFilter = null;
            UpdateBranchLetterAvailability();
            OnPropertyChanged(nameof(FilteredBranches));
            _customerAddresses = new ObservableCollection<Address>(addressesTask.Result);
            CustomerHasBranches = CustomerBranches.Count > 0;
            // Must come after _customerAddresses is assigned, because it derives ShippingAddresses
            // and the default selection from that field.
            UpdateShippingAddressesFromCustomer();
        }
        catch (OperationCanceledException) { }
        catch { /* branches/addresses are best-effort — picker still usable */ }
    }

    private async Task<List<BusinessPartner>> FetchCustomerBranchesAsync(int customerId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Set<BusinessPartner>().Where(bp => bp.ParentCustomerId == customerId && bp.IsActive).OrderBy(bp => bp.CompanyName).AsNoTracking().ToListAsync();
    }

    private async Task<List<Address>> FetchCustomerAddressesAsync(int customerId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Addresses are matched by the EntityType string plus EntityId, so the literal must match
        // the stored type value.
        return await context.Set<Address>().Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId).AsNoTracking().ToListAsync();
    }

    private void UpdateShippingAddressesFromCustomer()
    {
        var shippingAddrs = _customerAddresses.Where(a => a.IsShippingAddress).ToList();
        // With no address flagged for shipping, every address is offered; a customer with none
        // leaves the list empty and the selection null.
        if (!shippingAddrs.Any()) shippingAddrs = _customerAddresses.ToList(); // Eğer hiç teslimat adresi yoksa tüm adresleri göster

        // The selection prefers an address flagged IsDefault, then the first in list order: for
        // [A, B(default)] B is selected.
        ShippingAddresses = new ObservableCollection<Address>(shippingAddrs);
        // Priority: IsDefault address → first in list
        SelectedShippingAddress = shippingAddrs.FirstOrDefault(a => a.IsDefault) ?? shippingAddrs.FirstOrDefault();
    }

    private void InitBranchLetterItems()
    {
        BranchLetterItems = new ObservableCollection<LetterItem>(
            TurkishLetters.Select(l => new LetterItem { Letter = l, IsAvailable = false }));
    }

    private void UpdateBranchLetterAvailability()
    {
        // Computed from the loaded branches in memory, skipping branches without a name.
        var availableLetters = CustomerBranches
            .Where(b => !string.IsNullOrEmpty(b.CompanyName))
            .Select(b => TurkishToUpper(b.CompanyName![0]).ToString())
            .ToHashSet();

        foreach (var item in BranchLetterItems)
            item.IsAvailable = availableLetters.Contains(item.Letter);
    }

    /// <summary>Harf ve metin filtresine göre görünen şubeler.</summary>
    public IEnumerable<BusinessPartner> FilteredBranches
    {
        // Recomputed on every read; letter and text filters combine with AND, and the text may
        // match name, partner code or phone, so bindings refresh only when PropertyChanged is
        // raised for it.
        get
        {
            IEnumerable<BusinessPartner> result = CustomerBranches;
            if (!string.IsNullOrEmpty(BranchLetterFilter))
            {
                result = result.Where(b =>
                    TurkishSearch.StartsWith(b.CompanyName, BranchLetterFilter!));
            }
            if (!string.IsNullOrWhiteSpace(BranchSearchText))
            {
                result = result.Where(b =>
                    TurkishSearch.Contains(b.CompanyName, BranchSearchText) ||
                    TurkishSearch.Contains(b.PartnerCode, BranchSearchText) ||
                    TurkishSearch.Contains(b.Phone, BranchSearchText));
            }
            return result;
        }
    }

    /// <summary>
    /// Same toggle as the customer letter bar; the change refreshes FilteredBranches through
    /// OnBranchLetterFilterChanged.
    /// </summary>
    [RelayCommand]
    private void SetBranchLetterFilter(string? letter) =>
        BranchLetterFilter = BranchLetterFilter == letter ? null : letter;

    private async Task LoadBranchAddressesAsync(int branchId, int token)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var addresses = await context.Set<Address>()
                .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == branchId)
                .AsNoTracking()
                .ToListAsync();

            if (_cascadeGuard.IsStale(token)) return;
            // Branch addresses replace the list only when the branch has any; an address-less
            // branch shows the parent customer's addresses.
            if (addresses.Any())
            {
                var shippingAddrs = addresses.Where(a => a.IsShippingAddress).ToList();
                if (!shippingAddrs.Any()) shippingAddrs = addresses; // Eğer şube için özel bir teslimat adresi yoksa, şubenin diğer adreslerini göster

                ShippingAddresses = new ObservableCollection<Address>(shippingAddrs);
                SelectedShippingAddress = shippingAddrs.FirstOrDefault(a => a.IsDefault) ?? shippingAddrs.FirstOrDefault();
            }
            else
            {
                // Şubeye özel adres yoksa → müşterinin adreslerini göster
                UpdateShippingAddressesFromCustomer();
            }
        }
        catch
        {
            // Fallback: load parent customer's addresses
            if (!_cascadeGuard.IsStale(token)) UpdateShippingAddressesFromCustomer();
        }
    }

    // === Credit Methods ===

    private void LoadCustomerCreditInfo(BusinessPartner customer)
    {
        CustomerCreditLimit = customer.CreditLimit;
        CustomerAvailableCredit = customer.AvailableCredit;
        CustomerCreditBlocked = customer.IsCreditBlocked;

        // A credit block outranks the limit checks and always sets the warning flag.
        if (customer.IsCreditBlocked)
        {
            CreditStatusMessage = "⛔ KREDİ BLOKE: " + (customer.CreditBlockReason ?? "Girişi engellendi");
            HasCreditWarning = true;
        }
        else if (customer.CreditLimit.HasValue)
        {
            var limit = customer.CreditLimit.Value;
            var used = customer.CreditUsed;
            // With limit 10,000 and 8,500 used the percentage is 85, giving the near-limit
            // warning; 12,000 used gives 120 and the exceeded message; a limit of zero or less
            // yields 0 and the normal message.
            var percentage = limit > 0 ? (used / limit) * 100 : 0;

            if (percentage >= 100)
            {
                CreditStatusMessage = $"⚠️ KREDİ LİMİTİ AŞILDI! Limit: {limit:N2} ₺, Kullanılan: {used:N2} ₺";
                HasCreditWarning = true;
            }
            else if (percentage >= 80)
            {
                CreditStatusMessage = $"⚠️ Kredi limitine yaklaşıldı (%{percentage:F0}). Kalan: {customer.AvailableCredit:N2} ₺";
                HasCreditWarning = true;
            }
            else
            {
                CreditStatusMessage = $"✅ Kredi durumu normal. Kalan limit: {customer.AvailableCredit:N2} ₺";
                HasCreditWarning = false;
            }
        }
        else
        {
            // No limit defined: an informational message only, with no warning.
            CreditStatusMessage = "ℹ️ Kredi limiti tanımlı değil";
            HasCreditWarning = false;
        }
    }

    /// <summary>
    /// Returns the credit panel to its no-customer state; runs on each customer change before new
    /// values load.
    /// </summary>
    private void ClearCreditInfo()
    {
        CustomerCreditLimit = null;
        CustomerAvailableCredit = null;
        CustomerCreditBlocked = false;
        CreditStatusMessage = null;
        HasCreditWarning = false;
    }

    /// <summary>
    /// Clearing SelectedCustomer runs the full cascade clear; the text and letter resets each
    /// restart the search only if their value changed, the later one cancelling the earlier.
    /// </summary>
    public void Reset()
    {
        SelectedCustomer = null;
        CustomerSearchText = string.Empty;
        CustomerLetterFilter = null;
    }

    // === Property Change Handlers ===

    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // The token is taken before anything is cleared, so loads still running for the previous
        // selection count as stale.
        var token = _cascadeGuard.Begin();
        // If a branch was selected, this runs OnSelectedBranchChanged, which refills
        // ShippingAddresses from the old customer and raises SelectionChanged; the clears below
        // then empty those lists again.
        SelectedBranch = null;
        CustomerBranches.Clear();
        CustomerHasBranches = false;
        ShippingAddresses.Clear();
        SelectedShippingAddress = null;
        _customerAddresses.Clear();
        ClearCreditInfo();
        if (value != null)
            _ = LoadCustomerDetailsAsync(value, token);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnCustomerSearchTextChanged(string value)
    {
        // Every keystroke starts a query; cancelling the previous one keeps it from writing
        // FilteredCustomers once it sees the cancellation.
        _customerSearchCts?.Cancel();
        _customerSearchCts = new CancellationTokenSource();
        _ = SearchCustomersAsync(value, _customerSearchCts.Token);
    }

    partial void OnCustomerLetterFilterChanged(string? value)
    {
        // Same restart as a text change, passing the current search text so letter and text
        // filters combine.
        _customerSearchCts?.Cancel();
        _customerSearchCts = new CancellationTokenSource();
        _ = SearchCustomersAsync(CustomerSearchText, _customerSearchCts.Token);
    }

    partial void OnSelectedBranchChanged(BusinessPartner? value)
    {
        if (value != null)
        {
            // Only a non-null branch takes a new token and loads its addresses in the background.
            var token = _cascadeGuard.Begin();
            _ = LoadBranchAddressesAsync(value.Id, token);
        }
        else
        {
            // Clearing the branch restores the customer's shipping addresses synchronously from
            // _customerAddresses.
            UpdateShippingAddressesFromCustomer();
        }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// FilteredBranches is computed, so its change must be raised by hand whenever one of its
    /// inputs changes.
    /// </summary>
    partial void OnBranchSearchTextChanged(string value) =>
        OnPropertyChanged(nameof(FilteredBranches));

    partial void OnBranchLetterFilterChanged(string? value) =>
        OnPropertyChanged(nameof(FilteredBranches));
}
