/*
 * Edits one supplier quotation against a purchase requisition. InitializeForNewAsync seeds the
 * items from the requisition's detail lines, while InitializeForEditAsync copies an existing
 * quotation's header and items into the form. Both load the active supplier list first so a
 * supplier can be picked. HesaplaOnizleme derives line totals, VAT and grand total from the items,
 * and SaveAsync recomputes them before writing. Saving replaces all item rows of the quotation
 * with fresh copies of the form's items, then returns to the previous page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Satın alma teklifi formu: bir talebin kalemlerinden yeni teklif ya da var olan teklifin
/// düzenlenmesi. Toplamlar (KDV dahil) HesaplaOnizleme ile kalemlerden hesaplanır.
/// </summary>
public partial class PurchaseQuotationFormViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Null for a new quotation. It is set by InitializeForEditAsync or after the first successful
    /// save, and it decides whether SaveAsync updates or inserts.
    /// </summary>
    private int? _quotationId;

    public PurchaseQuotationFormViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Satın Alma Teklifi", "Tedarikçi teklifi", "Purchasing")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    [ObservableProperty] private int? _requisitionId;
    [ObservableProperty] private string _quotationNumber = string.Empty;
    [ObservableProperty] private DateTime _quotationDate = DateTime.Today;
    [ObservableProperty] private DateTime? _validUntil;
    [ObservableProperty] private int? _deliveryDays;
    [ObservableProperty] private string? _paymentTerms;
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    [ObservableProperty] private List<BusinessPartner> _suppliers = new();
    [ObservableProperty] private ObservableCollection<PurchaseQuotationItem> _items = new();
    [ObservableProperty] private decimal _totalAmount;
    [ObservableProperty] private decimal _vatAmount;
    [ObservableProperty] private decimal _grandTotal;

    public bool IsEditMode => _quotationId.HasValue;

    public async Task InitializeForNewAsync(int? requisitionId)
    {
        _quotationId = null;
        RequisitionId = requisitionId;
        await using var context = await _contextFactory.CreateDbContextAsync();
        await LoadSuppliersAsync(context);
        // The number is built from the local clock down to the second and is only written to the
        // quotation on insert.
        QuotationNumber = $"PQ-{DateTime.Now:yyyyMMddHHmmss}";
        var lines = requisitionId == null
            ? new List<PurchaseRequisitionDetail>()
            : await context.PurchaseRequisitionDetails.AsNoTracking().Where(d => d.RequisitionId == requisitionId)
                .OrderBy(d => d.LineNumber).ToListAsync();
        // Each requisition line becomes an item linked back by RequisitionDetailId, and a missing
        // estimated price starts the item at 0. With no requisition the list is empty.
        Items = new ObservableCollection<PurchaseQuotationItem>(lines.Select(d => new PurchaseQuotationItem
        {
            RequisitionDetailId = d.Id, ProductId = d.ProductId, ItemName = d.ItemName, Brand = d.Brand, Model = d.Model,
            Quantity = d.RequestedQuantity, UnitId = d.UnitId, UnitPrice = d.EstimatedUnitPrice ?? 0m
        }));
        HesaplaOnizleme();
    }

    public async Task InitializeForEditAsync(int quotationId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        await LoadSuppliersAsync(context);
        var q = await context.PurchaseQuotations.AsNoTracking().Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == quotationId);
        if (q == null)
        {
            ErrorMessage = "Teklif bulunamadı.";
            return;
        }
        _quotationId = q.Id;
        RequisitionId = q.RequisitionId;
        QuotationNumber = q.QuotationNumber;
        QuotationDate = q.QuotationDate;
        ValidUntil = q.ValidUntil;
        DeliveryDays = q.DeliveryDays;
        PaymentTerms = q.PaymentTerms;
        // Matching uses the active supplier list only. A supplier no longer active, or no longer
        // typed as a supplier, leaves the selection null, and saving then asks for a supplier.
        SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == q.SupplierId);
        Items = new ObservableCollection<PurchaseQuotationItem>(q.Items);
        HesaplaOnizleme();
    }

    private async Task LoadSuppliersAsync(CyriviaDbContext context)
        => Suppliers = await context.BusinessPartners.AsNoTracking().Where(p => p.IsActive && (p.PartnerType == BusinessPartnerType.Supplier || p.PartnerType == BusinessPartnerType.Both))
            .OrderBy(p => p.CompanyName).ToListAsync();

    /// <summary>Kalem tutarlarını ve teklif toplamlarını yeniden hesaplar.</summary>
    public void HesaplaOnizleme()
    {
        // Math.Round uses banker's rounding by default: 2.5 × 4.01 = 10.025 becomes 10.02, not
        // 10.03.
        foreach (var item in Items) item.LineTotal = Math.Round(item.Quantity * item.UnitPrice, 2);
        TotalAmount = Items.Sum(i => i.LineTotal);
        // VAT is summed over the per-line amounts and rounded once. Example: lines of 100.00 at
        // rate 18 and 50.00 at rate 8 give 18 + 4 = 22.00 VAT, so TotalAmount is 150.00 and
        // GrandTotal is 172.00.
        VatAmount = Math.Round(Items.Sum(i => i.LineTotal * i.VatRate / 100m), 2);
        GrandTotal = TotalAmount + VatAmount;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (RequisitionId == null) { ErrorMessage = "Teklif bir talebe bağlı olmalı."; return; }
        if (SelectedSupplier == null) { ErrorMessage = "Tedarikçi seçiniz."; return; }
        // Recomputing here keeps the stored totals consistent with the item rows even if
        // quantities or prices changed without a refresh.
        HesaplaOnizleme();
        IsLoading = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            PurchaseQuotation q;
            if (_quotationId is int id)
            {
                // The quotation is loaded tracked with its items, so RemoveRange marks every
                // existing item row for deletion; the new list assigned below is inserted in their
                // place.
                q = await context.PurchaseQuotations.Include(x => x.Items).FirstAsync(x => x.Id == id);
                context.RemoveRange(q.Items);
            }
            else
            {
                // The requisition, the number and the Received status are set only on insert;
                // edits keep the stored values.
                q = new PurchaseQuotation { RequisitionId = RequisitionId.Value, QuotationNumber = QuotationNumber,
                    Status = Domain.Entities.Purchasing.QuotationStatus.Received };
                context.PurchaseQuotations.Add(q);
            }
            q.SupplierId = SelectedSupplier.Id;
            q.CompanyName = SelectedSupplier.CompanyName;
            q.QuotationDate = QuotationDate;
            q.ValidUntil = ValidUntil;
            q.DeliveryDays = DeliveryDays;
            q.PaymentTerms = PaymentTerms;
            q.TotalAmount = TotalAmount;
            q.VatAmount = VatAmount;
            q.GrandTotal = GrandTotal;
            // In edit mode the form's items are the untracked rows read by InitializeForEditAsync
            // and still carry their keys. New instances let them be inserted alongside the removed
            // originals.
            q.Items = Items.Select(i => new PurchaseQuotationItem
            {
                RequisitionDetailId = i.RequisitionDetailId, ProductId = i.ProductId, ItemName = i.ItemName,
                Quantity = i.Quantity, UnitId = i.UnitId, UnitPrice = i.UnitPrice, DeliveryDays = i.DeliveryDays,
                Brand = i.Brand, Model = i.Model, LineTotal = i.LineTotal, VatRate = i.VatRate, Notes = i.Notes
            }).ToList();
            await context.SaveChangesAsync();
            // EF Core fills in the generated key after SaveChangesAsync, so a second save from the
            // same form updates rather than inserts again.
            _quotationId = q.Id;
            SuccessMessage = "Teklif kaydedildi.";
            _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Teklif kaydedilemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
}
