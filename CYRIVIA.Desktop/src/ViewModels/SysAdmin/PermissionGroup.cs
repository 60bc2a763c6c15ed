/*
 * Pairs a module name with its permissions in a collection that notifies bound views of changes.
 */
using CYRIVIA.Domain.Entities.System;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

public class PermissionGroup
{
    public string ModuleName { get; set; } = string.Empty;
    public ObservableCollection<Permission> Permissions { get; set; } = new();
}
