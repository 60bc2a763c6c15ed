using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.System;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>Sistem ayarları gruplama için yardımcı sınıf.</summary>
public class SettingGroupItem
{
    public string GroupName { get; set; } = string.Empty;
    public ObservableCollection<SystemSetting> Settings { get; set; } = new();
}

public partial class RoleSelection : ObservableObject
{
    /// <summary>
    /// Null until set, so every creator must assign Role before the view binds to it.
    /// </summary>
    public Role Role { get; set; } = null!;
    /// <summary>
    /// The toolkit generates IsSelected from this field, which raises PropertyChanged so bound tick
    /// boxes update.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

/// <summary>Personel seçimi için bileşik görünüm (Id + gösterim metni).</summary>
public sealed class PersonelSecenek
{
    public int Id { get; init; }
    public string Kod { get; init; } = "";
    public string AdSoyad { get; init; } = "";
    public string Departman { get; init; } = "";

    /// <summary>Combobox'ta seçili öğe gösterilirken kullanılan metin.</summary>
    public string Gosterim => $"{Kod} — {AdSoyad} · {Departman}";
}
