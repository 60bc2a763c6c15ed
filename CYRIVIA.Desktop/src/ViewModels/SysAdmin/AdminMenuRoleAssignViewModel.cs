/*
 * Row models for two admin list screens. A menu section holds its menu item rows. There are also
 * two lightweight rows for the company favorites list. Only the fields marked [ObservableProperty]
 * get change-notifying properties generated by the MVVM toolkit; every other property is a plain
 * auto-property, so a view bound to it will not see later changes.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin
{
    // ── Liste satırı: bir menü sekmesi ────────────────────────
    public partial class MenuSectionItem : ObservableObject
    {
        public string SectionName { get; set; } = string.Empty;
        public string ModulePrefix { get; set; } = string.Empty;
        public string IconKind { get; set; } = string.Empty;
        public string SectionColor { get; set; } = "#0078D4";
        /// <summary>
        /// The collection raises change events when rows are added or removed, but changes to a
        /// row's plain properties are not announced.
        /// </summary>
        public ObservableCollection<MenuItemRow> Items { get; set; }
            = new ObservableCollection<MenuItemRow>();

        [ObservableProperty] private bool _isExpanded;

        /// <summary>
        /// The generated IsSectionChecked property notifies on change; nothing in this type links
        /// it to the IsVisible values of the rows in Items.
        /// </summary>
        [ObservableProperty] private bool _isSectionChecked;
    }

    // ── Liste satırı: tek bir menü butonu/seçeneği ────────────
    public partial class MenuItemRow : ObservableObject
    {
        public int PermissionId { get; set; }
        public int RolePermissionId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string PermissionCode { get; set; } = string.Empty;
        public string IconKind { get; set; } = string.Empty;

        /// <summary>
        /// The generated IsVisible property is the per-row flag that can be toggled in the list.
        /// </summary>
        [ObservableProperty] private bool _isVisible;
    }

    /// <summary>Firma favorileri yönetim listesi için hafif satır modeli.</summary>
    public class AdminMenuOption
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Section { get; set; } = string.Empty;
        public string PermissionCode { get; set; } = string.Empty;
    }

    public class AdminFavoriteRow
    {
        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Section { get; set; } = string.Empty;
        /// <summary>
        /// A new row starts as visible to the user unless the caller sets this to false.
        /// </summary>
        public bool CanUserSee { get; set; } = true;
    }
}
