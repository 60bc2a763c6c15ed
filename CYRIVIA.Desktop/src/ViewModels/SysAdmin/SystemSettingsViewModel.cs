/*
 * Keeps system key/value settings and shows them grouped for display. The base list page loads the
 * rows into Items through the query, search and ordering hooks below. LoadDataAsync then rebuilds
 * SettingGroups from those rows. Editing goes through the clone and validate hooks, so a read-only
 * setting can be created but never changed afterwards.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>Sistem ayarları (anahtar/değer), gruplarına göre.</summary>
public partial class SystemSettingsViewModel : ModernListPageViewModel<SystemSetting>
{
    /// <summary>
    /// Rebuilt in full after every load, so it always mirrors the current Items and never an older
    /// grouping.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SettingGroupItem> _settingGroups = new();

    public override string RequiredPermissionCode => "SYS.SETTINGS.VIEW";

    public SystemSettingsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Sistem Ayarları", "Genel sistem parametreleri", "Cog")
    {
        _ = InitializeAsync();
    }

    protected override async Task LoadDataAsync()
    {
        await base.LoadDataAsync();
        // Runs after the base load so Items is already filled. A null group falls back to "Genel".
        // For example, three settings with groups "Mail", null and "Mail" give two groups: "Mail"
        // with two settings and "Genel" with one.
        SettingGroups = new(Items.GroupBy(s => s.SettingGroup ?? "Genel")
            .Select(g => new SettingGroupItem { GroupName = g.Key, Settings = new(g) }));
    }

    /// <summary>
    /// Soft-deleted settings are left out of every list and search.
    /// </summary>
    protected override IQueryable<SystemSetting> GetBaseQuery(CyriviaDbContext context) => context.SystemSettings.AsNoTracking().Where(s => !s.IsDeleted);

    /// <summary>
    /// A row matches when the text appears in its key, value or description. The null checks keep
    /// optional value and description columns from breaking the filter.
    /// </summary>
    protected override IQueryable<SystemSetting> ApplySearchFilter(IQueryable<SystemSetting> query, string searchText)
        => query.Where(s => s.SettingKey.Contains(searchText) || (s.SettingValue != null && s.SettingValue.Contains(searchText))
            || (s.Description != null && s.Description.Contains(searchText)));

    protected override Expression<Func<SystemSetting, object>> GetDefaultOrderExpression() => s => s.SettingKey;

    /// <summary>
    /// New settings start active and typed as "string".
    /// </summary>
    protected override SystemSetting CreateNewEntity() => new() { IsActive = true, DataType = "string" };

    protected override SystemSetting CloneEntity(SystemSetting s) => new()
    {
        Id = s.Id, SettingKey = s.SettingKey, SettingValue = s.SettingValue, SettingGroup = s.SettingGroup, DataType = s.DataType,
        Description = s.Description, IsReadOnly = s.IsReadOnly, IsActive = s.IsActive, CreatedDate = s.CreatedDate, CreatedBy = s.CreatedBy
    };

    protected override bool ValidateEntity(SystemSetting s)
    {
        if (string.IsNullOrWhiteSpace(s.SettingKey)) { SetError("Ayar anahtarı zorunludur."); return false; }
        // The read-only flag blocks only edits of saved records, so a new setting may still be
        // created with IsReadOnly set.
        if (!IsNewRecord && s.IsReadOnly) { SetError("Bu ayar salt okunurdur."); return false; }
        return true;
    }
}
