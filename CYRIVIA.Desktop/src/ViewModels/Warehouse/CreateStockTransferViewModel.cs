/*
 * Builds a new transfer between two warehouses. InitializeAsync fills the active warehouse and
 * product lists and empties the line list. AddLine and RemoveLine edit the pending lines in
 * memory. SaveAsync checks the warehouse pair and line count, then hands everything to
 * IStockTransferService.CreateAsync in a single call. Nothing is written until that call, and on
 * success the page navigates back.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Depo = CYRIVIA.Domain.Entities.MDM.Warehouse;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>Yeni depolar arası transfer: kaynak/hedef depo ve ürün kalemleri; IStockTransferService.CreateAsync ile kaydedilir.</summary>
public partial class CreateStockTransferViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IStockTransferService _transferService;
    private readonly ICurrentUserProvider _currentUser;
    private readonly IServiceProvider _serviceProvider;

    public CreateStockTransferViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IStockTransferService transferService,
        ICurrentUserProvider currentUser, IServiceProvider serviceProvider)
        : base("Yeni Transfer", "Depolar arası stok nakli", "Warehouse")
    {
        _contextFactory = contextFactory;
        _transferService = transferService;
        _currentUser = currentUser;
        _serviceProvider = serviceProvider;
    }

    [ObservableProperty] private List<Depo> _warehouses = new();
    [ObservableProperty] private Depo? _fromWarehouse;
    [ObservableProperty] private Depo? _toWarehouse;
    [ObservableProperty] private List<Product> _products = new();
    [ObservableProperty] private Product? _selectedProduct;
    [ObservableProperty] private decimal _quantity;
    [ObservableProperty] private string? _lotNumber;
    [ObservableProperty] private string? _description;
    /// <summary>
    /// Pending transfer lines held in memory only. They are copied into the DTO at save.
    /// </summary>
    [ObservableProperty] private ObservableCollection<CreateTransferDetailDto> _lines = new();
    [ObservableProperty] private CreateTransferDetailDto? _selectedLine;

    /// <summary>
    /// Must run before use. It also clears Lines, so calling it again discards any unsaved lines.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        Warehouses = await context.Warehouses.AsNoTracking().Where(w => w.IsActive).OrderBy(w => w.WarehouseName).ToListAsync();
        Products = await context.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync();
        Lines.Clear();
    }

    [RelayCommand]
    private void AddLine()
    {
        // Zero and negative quantities are both rejected. The same product may be added more than
        // once, giving separate lines.
        if (SelectedProduct == null || Quantity <= 0) { ErrorMessage = "Ürün ve miktar giriniz."; return; }
        Lines.Add(new CreateTransferDetailDto
        {
            ProductId = SelectedProduct.Id, UnitId = SelectedProduct.BaseUnitId, RequestedQuantity = Quantity,
            LotNumber = string.IsNullOrWhiteSpace(LotNumber) ? null : LotNumber.Trim()
        });
        // Quantity and lot are reset for the next line, but the selected product stays.
        Quantity = 0;
        LotNumber = null;
    }

    [RelayCommand]
    private void RemoveLine()
    {
        if (SelectedLine != null) Lines.Remove(SelectedLine);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Also rejects the same warehouse chosen on both sides, compared by Id.
        if (FromWarehouse == null || ToWarehouse == null || FromWarehouse.Id == ToWarehouse.Id)
        {
            ErrorMessage = "Farklı kaynak ve hedef depo seçiniz.";
            return;
        }
        if (Lines.Count == 0) { ErrorMessage = "En az bir kalem ekleyiniz."; return; }
        // Lines.ToList() hands the service a snapshot, so later edits to the grid do not change
        // the submitted request.
        var result = await _transferService.CreateAsync(new CreateStockTransferDto
        {
            FromWarehouseId = FromWarehouse.Id, ToWarehouseId = ToWarehouse.Id, TransferType = TransferType.Normal,
            Description = Description, CreatedById = _currentUser.UserId, Details = Lines.ToList()
        });
        // The service's own error text is shown as is, and the page stays open.
        if (!result.IsSuccess) { ErrorMessage = result.ErrorMessage; return; }
        SuccessMessage = "Transfer kaydedildi: " + result.Data?.TransferNumber;
        // MainViewModel is resolved at call time from the service provider instead of being held
        // in a field.
        _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
    }

    [RelayCommand]
    private void Cancel() => _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
}
