/*
 * Holds one permission's row in a role permission matrix: the identifiers and names are plain
 * properties, and the six access flags are generated observable properties, so edits to them
 * notify bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

public partial class PermissionMatrixRow : ObservableObject
{
    public int PermissionId { get; set; }
    public int RolePermissionId { get; set; }
    public string PermissionCode { get; set; } = string.Empty;
    public string PermissionName { get; set; } = string.Empty;

    [ObservableProperty] private bool _canRead;
    [ObservableProperty] private bool _canCreate;
    [ObservableProperty] private bool _canUpdate;
    [ObservableProperty] private bool _canDelete;
    [ObservableProperty] private bool _canApprove;
    [ObservableProperty] private bool _canExport;

    /// <summary>
    /// Computed from the six flags on every read; it raises no change notification of its own.
    /// </summary>
    public bool HasAnyFlag => CanRead || CanCreate || CanUpdate || CanDelete || CanApprove || CanExport;
}
