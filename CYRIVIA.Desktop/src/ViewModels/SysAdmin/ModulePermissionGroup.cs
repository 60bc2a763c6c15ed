using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>
/// Bir modül altındaki permission satırları grubu
/// </summary>
public partial class ModulePermissionGroup : ObservableObject
{
    [ObservableProperty] private string _moduleName = string.Empty;
    [ObservableProperty] private string _modulePrefix = string.Empty;

    /// <summary>
    /// Modül rengi (hex) — ThemeColorHelper ile tema uyumlu hale getirilir
    /// </summary>
    public string ModuleColor { get; set; } = "#0078D4";

    /// <summary>
    /// Dropdown icon için rengin tema-uyumlu hali (koyu temada aydınlatılmış)
    /// </summary>
    public string ModuleIconColor => ThemeColorHelper.AydinlatKoyuTemada(ModuleColor);

    /// <summary>
    /// Defaults to false, so each group starts collapsed.
    /// </summary>
    [ObservableProperty] private bool _isExpanded;
    /// <summary>
    /// Starts empty rather than null. Assigning a new collection raises PropertyChanged, while
    /// added or removed rows notify through the collection itself.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PermissionMatrixRow> _permissions = new();
}
