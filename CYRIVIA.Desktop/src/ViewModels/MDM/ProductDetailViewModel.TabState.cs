/*
 * Holds the bindable state for the tabs of a product detail view model: the selected tab index,
 * one loaded flag per tab, and the collections and totals each tab shows, such as BOMs, stock
 * lots, barcodes, packaging levels, alternative products, package definitions and purchase price
 * history. Each private field carries [ObservableProperty], so the CommunityToolkit source
 * generator emits a public property (for example _bomList becomes BomList) that raises
 * PropertyChanged when assigned a different value. These fields hold state only; no logic in this
 * part of the class reads or writes them.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Logistics;
using CYRIVIA.Desktop.Views.Dialogs;
using Microsoft.Win32;
using CYRIVIA.Shared.Extensions;
using Domain = CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Desktop.Views.MDM;
using MahApps.Metro.IconPacks;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class ProductDetailViewModel : PageViewModel
{
    // ========================================================================
    // Batch tracking: Son Üretim ve FEFO skt_miat count
    // ========================================================================
    [ObservableProperty] private DateTime? _lastProductionDate;
    [ObservableProperty] private int _expiringLotsCount;
    [ObservableProperty] private int _bomCount;

    /// <summary>
    /// The loaded flags all start false and are independent of SelectedTabIndex; nothing here links
    /// an index to a flag.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _generalTabLoaded;
    [ObservableProperty] private bool _bomTabLoaded;
    [ObservableProperty] private bool _stockTabLoaded;
    [ObservableProperty] private bool _packagingTabLoaded;
    [ObservableProperty] private bool _pricesTabLoaded;
    [ObservableProperty] private bool _ordersTabLoaded;
    [ObservableProperty] private bool _purchasingTabLoaded;
    [ObservableProperty] private bool _productionTabLoaded;
    [ObservableProperty] private bool _historyTabLoaded;

    /// <summary>
    /// Collections start as empty instances, so bindings see an empty list rather than null; adding
    /// items notifies through the collection's own CollectionChanged, while assigning a new
    /// collection goes through the generated property.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BomListItem> _bomList = new();
    /// <summary>
    /// Null stands for no BOM selected; the generated setter raises a change only when the new
    /// value differs by default equality.
    /// </summary>
    [ObservableProperty] private BomListItem? _selectedBom;
    [ObservableProperty] private ObservableCollection<BomDetailItem> _bomDetails = new();

    [ObservableProperty] private ObservableCollection<StockLotItem> _stockLots = new();
    [ObservableProperty] private decimal _totalAvailableStock;
    [ObservableProperty] private decimal _totalReservedStock;

    [ObservableProperty] private ObservableCollection<BarcodeItem> _barcodes = new();
    [ObservableProperty] private BarcodeItem? _selectedBarcode;

    [ObservableProperty] private ObservableCollection<ProductPackaging> _packagingLevels = new();
    [ObservableProperty] private ObservableCollection<PackageableProductItem> _packageableProducts = new();
    [ObservableProperty] private ObservableCollection<PackagingHistoryItem> _packagingHistory = new();
    [ObservableProperty] private string? _sourceSemiFinishedName;
    /// <summary>
    /// Both start null and are separate properties, so whoever assigns them must keep the name and
    /// id consistent.
    /// </summary>
    [ObservableProperty] private int? _sourceSemiFinishedId;

    [ObservableProperty] private ObservableCollection<AlternativeProductItem> _alternativeGroup = new();
    [ObservableProperty] private bool _hasAlternativeGroup;
    [ObservableProperty] private string? _alternativeMasterName;
    [ObservableProperty] private decimal _alternativeGroupTotalStock;

    [ObservableProperty] private ObservableCollection<PackageDefinitionItem> _packageDefinitionItems = new();
    [ObservableProperty] private bool _hasPackageDefinitions;

    [ObservableProperty] private ObservableCollection<PurchasePriceHistoryItem> _purchasePriceHistory = new();
    [ObservableProperty] private bool _hasPurchasePriceHistory;
}
