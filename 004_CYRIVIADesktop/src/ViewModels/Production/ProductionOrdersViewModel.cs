using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Production;

public partial class ProductionOrdersViewModel : PageViewModel
{
    /// <summary>
    /// CommunityToolkit.Mvvm generates a public property from each of these fields, such as
    /// CompletionSourceWarehouses. Bind to and assign that property: writing the field directly
    /// raises no change notification.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Warehouse> _completionSourceWarehouses = new();
    [ObservableProperty] private int? _selectedCompletionSourceWarehouseId;
    [ObservableProperty] private string? _completionTitle = "Заказ произведен";
    [ObservableProperty] private string? _completionInfo = "Выберите, декомпозированы ли остатки после производства.";
    [ObservableProperty] private decimal _completionQuantity = 1;
    [ObservableProperty] private string _completionUnitText = "шт";
    [ObservableProperty] private decimal _completionScrapQuantity;
    [ObservableProperty] private bool _completionApproveNow = true;
    [ObservableProperty] private bool _completionCreateHandoff;
    [ObservableProperty] private ObservableCollection<Warehouse> _completionHandoffWarehouses = new();
    [ObservableProperty] private int? _selectedCompletionHandoffWarehouseId;
    [ObservableProperty] private ObservableCollection<CompletionComponentRow> _completionComponents = new();
    [ObservableProperty] private CompletionComponentRow? _selectedCompletionComponent;
    /// <summary>
    /// This flag is stored, not computed from CompletionComponents, so it changes only when it is
    /// assigned itself.
    /// </summary>
    [ObservableProperty] private bool _hasCompletionComponents;

    #region Data Properties

    [ObservableProperty]
    private ObservableCollection<ProductionOrder> _items = new();

    [ObservableProperty]
    private ProductionOrder? _selectedItem;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _isPreviewVisible = false;

    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// Paging starts at page 1, with 50 rows per page by default.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 50;

    [ObservableProperty]
    private string? _successMessage = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ProductionLine> _productionLines = new();

    [ObservableProperty]
    private ObservableCollection<ProductionGroup> _productionGroups = new();

    [ObservableProperty]
    private ProductionStatus? _selectedStatus;

    [ObservableProperty]
    private int? _selectedProductId;

    [ObservableProperty]
    private int? _selectedLineId;

    [ObservableProperty]
    private DateTime? _filterStartDate;

    [ObservableProperty]
    private DateTime? _filterEndDate;

    [ObservableProperty]
    private int? _selectedGroupId;

    /// <summary>
    /// A nullable bool gives three states, so null stays distinct from false.
    /// </summary>
    [ObservableProperty]
    private bool? _filterIsPlanned;

    [ObservableProperty]
    private int _plannedCount;

    [ObservableProperty]
    private int _releasedCount;

    [ObservableProperty]
    private int _inProgressCount;

    #endregion
}
