/*
 * Holds the main view model's menu state as bindable fields: visibility flags for each area, admin
 * sub-permission flags, sidebar width, menu search text with its filtered results and selected
 * index, and favorites. Every field here carries ObservableProperty, so the toolkit generates a
 * public property named from the field without its underscore and capitalized, for example
 * CanSeeProduction from _canSeeProduction, which raises change notifications when the value
 * changes. All bool flags start false.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Models;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    [ObservableProperty]
    private bool _canSeeProduction;

    [ObservableProperty]
    private bool _canSeeQuality;

    [ObservableProperty]
    private bool _canSeeMaintenance;

    [ObservableProperty]
    private bool _canSeeFinance;

    [ObservableProperty]
    private bool _canSeeAccounting;

    [ObservableProperty]
    private bool _canSeeDocuments;

    [ObservableProperty]
    private bool _canSeeNotifications;

    [ObservableProperty]
    private bool _canSeeReports;

    [ObservableProperty]
    private bool _canSeeIntegration;

    /// <summary>
    /// Starts at 280 rather than the default zero.
    /// </summary>
    [ObservableProperty]
    private double _sidebarWidth = 280;

    /// <summary>
    /// Has no initializer, so MenuSearchText is null until first assigned.
    /// </summary>
    [ObservableProperty]
    private string _menuSearchText;

    /// <summary>
    /// Null until a collection is assigned; swapping the collection notifies through
    /// FilteredMenuItems, while adding or removing items notifies through the collection itself.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MenuItemInfo> _filteredMenuItems;

    /// <summary>
    /// Starts at 0.
    /// </summary>
    [ObservableProperty]
    private int _selectedSearchIndex;

    /// <summary>
    /// Null until a collection is assigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FavoriteMenuItem> _favoriteMenuItems;

    // Admin Menu Sub-permissions
    [ObservableProperty]
    private bool _canViewUsers;

    [ObservableProperty]
    private bool _canViewRoles;

    [ObservableProperty]
    private bool _canViewCompanies;

    [ObservableProperty]
    private bool _canViewSystemSettings;

    [ObservableProperty]
    private bool _canViewBranches;

    [ObservableProperty]
    private bool _canViewPermissions;

    [ObservableProperty]
    private bool _canViewAuditLogs;

    [ObservableProperty]
    private bool _canViewCodeSequences;

    [ObservableProperty]
    private bool _canViewDocumentTypes;

    [ObservableProperty]
    private bool _canViewDataMigration;

    [ObservableProperty]
    private bool _canViewDataReset;

    [ObservableProperty]
    private bool _canViewMenuManagement;

    [ObservableProperty]
    private bool _canViewVersionUpdate;

    [ObservableProperty]
    private bool _canViewClients;

    [ObservableProperty]
    private bool _canViewSunucuYonetimi;

    [ObservableProperty]
    private bool _canViewVpnYonetimi;

    [ObservableProperty]
    private bool _canViewAddressResolution;

    [ObservableProperty]
    private bool _canViewProducts;
}
