/*
 * Holds the bindable state of a warehouse location page: the location list with its counts and
 * paging values, an edit buffer with new-record and editing flags, a warehouse filter and
 * selector, and the inputs and preview shape lists of a bulk location generator.
 * CommunityToolkit.Mvvm generates a public notifying property for each underscored field. Changing
 * the warehouse filter or the inactive toggle calls LoadDataAsync with 1 without awaiting it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using ClosedXML.Excel;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Enums;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

public partial class WarehouseLocationsViewModel : PageViewModel
{
    /// <summary>
    /// Starts null although its type is non-nullable; null! only silences the compiler's nullable
    /// warning, so reading Items before it is assigned yields null.
    /// </summary>
    [ObservableProperty] private ObservableCollection<WarehouseLocation> _items = null!;
    [ObservableProperty] private WarehouseLocation? _selectedItem;
    [ObservableProperty] private WarehouseLocation? _editingEntity;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _activeCount;
    [ObservableProperty] private int _emptyLocationCount;
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 50;
    [ObservableProperty] private string? _successMessage;

    // Filtre & Warehouse selector
    [ObservableProperty] private Domain.Entities.MDM.Warehouse? _selectedWarehouseFilter;
    [ObservableProperty] private bool _showInactiveLocations;

    // Warehouse combobox data
    [ObservableProperty] private ObservableCollection<Domain.Entities.MDM.Warehouse> _warehouses = null!;
    [ObservableProperty] private Domain.Entities.MDM.Warehouse? _selectedWarehouse;

    // Toplu Üretici
    [ObservableProperty] private bool _showBulkGenerate;
    [ObservableProperty] private Domain.Entities.MDM.Warehouse? _bulkWarehouse;
    /// <summary>
    /// Bulk generator inputs are held as text rather than numbers, so whatever the user types is
    /// stored unchanged.
    /// </summary>
    [ObservableProperty] private string _bulkFloors = "1";  // "2-5", "1,3,5,7", "1"
    [ObservableProperty] private string _bulkAisles = "A";  // "A-Z", "A,C,E", "A"
    [ObservableProperty] private string _bulkRacks = "1-10"; // "01-20", "1-5"
    [ObservableProperty] private string _bulkLevels = "1-4"; // "1-6", "1,3,5"
    [ObservableProperty] private string _bulkPositions = "1";
    [ObservableProperty] private string _bulkMaxWeight = "1000";
    [ObservableProperty] private bool _bulkIncludeSpecial;

    // -- Yeni Fiziksel Alanlar (Toplu Üretici) --
    [ObservableProperty] private string _bulkDepthCount = "1";
    [ObservableProperty] private string _bulkRackType = "Selective"; // Reyon tipi
    [ObservableProperty] private string _bulkPosWidthCm = "150";     // Pozisyon Genişliği
    [ObservableProperty] private string _bulkDepthCm = "80";         // Reyon/Göz Derinliği
    [ObservableProperty] private string _bulkLevelHeightCm = "40";   // Göz Tabanı Yüksekliği (cm)
    [ObservableProperty] private string _bulkAisleWidthCm = "0";     // Önündeki Koridor Geniş

    // -- Görsel 3D Plan İçin Özel Alanlar --
    [ObservableProperty] private List<BulkPreviewShape> _bulkPlanShapes = new();
    [ObservableProperty] private List<BulkPreviewShape> _bulkSectionShapes = new();
    [ObservableProperty] private double _bulkPlanWidth = 600;

    /// <summary>
    /// The toolkit calls this hook after SelectedWarehouseFilter takes a new value, including when
    /// it is set to null; the returned task is discarded, so the setter returns before loading
    /// finishes.
    /// </summary>
    partial void OnSelectedWarehouseFilterChanged(Domain.Entities.MDM.Warehouse? value)
        => _ = LoadDataAsync(1);

    /// <summary>
    /// Either direction of the toggle makes the same unawaited call.
    /// </summary>
    partial void OnShowInactiveLocationsChanged(bool value)
        => _ = LoadDataAsync(1);
}
