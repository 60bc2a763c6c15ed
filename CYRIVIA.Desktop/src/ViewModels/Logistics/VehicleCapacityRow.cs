using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Logistics;

namespace CYRIVIA.Desktop.ViewModels.Logistics;

/// <summary>
/// "Araç Kapasiteleri" çalışma masasının bir satırı: kullanıcı m³/palet/kg
/// değerlerini düzenler; IsDirty asıl değerlerden farkı gösterir.
/// </summary>
public partial class VehicleCapacityRow : ObservableObject
{
    private readonly Action<VehicleCapacityRow>? _degisti;

    [ObservableProperty] private decimal? _capacityM3;
    [ObservableProperty] private int? _capacityPallets;
    [ObservableProperty] private decimal? _capacityKg;

    public VehicleCapacityRow(Vehicle v, Action<VehicleCapacityRow>? degisti = null)
    {
        VehicleId = v.Id;
        Plate = v.PlateNumber;
        TypeName = v.VehicleType ?? "";
        IsRefrigerated = v.IsRefrigerated;
        IsTemplate = v.IsTemplate;

        OriginalM3 = v.Capacity;
        OriginalPallets = v.CapacityPallets;
        OriginalKg = v.CapacityKg;

        // Backing fields are set directly so the generated change hooks do not run during
        // construction. The row therefore starts clean and the callback is not invoked.
        _capacityM3 = v.Capacity;
        _capacityPallets = v.CapacityPallets;
        _capacityKg = v.CapacityKg;
        _degisti = degisti;
    }

    public int VehicleId { get; }
    public string Plate { get; }
    public string TypeName { get; }
    public bool IsRefrigerated { get; }
    public bool IsTemplate { get; }

    /// <summary>Şablon araçlar için "— ŞABLON —", diğerleri için plaka.</summary>
    public string PlateDisplay => IsTemplate ? "— ŞABLON —" : Plate;

    /// <summary>Şablon için "Tür (şablon)" ya da tür yoksa "ŞABLON #{id}"; diğerleri için plaka.</summary>
    public string Etiket => IsTemplate
        ? (!string.IsNullOrWhiteSpace(TypeName) ? TypeName + " (şablon)" : $"ŞABLON #{VehicleId}")
        : Plate;

    /// <summary>
    /// Originals are read-only, so IsDirty compares against the constructor values for the row's
    /// whole lifetime.
    /// </summary>
    public decimal? OriginalM3 { get; }
    public int? OriginalPallets { get; }
    public decimal? OriginalKg { get; }

    /// <summary>
    /// Nullable comparison treats null and null as equal, but null and 0 as different. Clearing a
    /// field that was 0 therefore marks the row dirty.
    /// </summary>
    public bool IsDirty =>
        CapacityM3 != OriginalM3 || CapacityPallets != OriginalPallets || CapacityKg != OriginalKg;

    /// <summary>Uyarı (hata değil): şablon olmayan bir aracın plakasında hiç rakam yok.</summary>
    public bool PlateLooksInvalid => !IsTemplate && !Plate.Any(char.IsDigit);

    /// <summary>Doldurma yardımcısı: asıl palet boşsa, ≈ (m³/1.8) yuvarlanmış. Kaydedilmez.</summary>
    public string PalletHint =>
        OriginalPallets == null && CapacityM3 != null
            ? $"≈ {Math.Round(CapacityM3.Value / 1.8m, 0)}?"
            : "";

    /// <summary>"Ne değişti" özeti: verilen araçtan farklı olan m³/palet/kg alanları "eski→yeni" biçiminde.</summary>
    public string DegisiklikOzeti(Vehicle eski) =>
        string.Join(", ",
            new[]
            {
                CapacityM3 != eski.Capacity ? "m³ " + Bicim(eski.Capacity) + "→" + Bicim(CapacityM3) : null,
                CapacityPallets != eski.CapacityPallets
                    ? "palet " + Bicim(eski.CapacityPallets) + "→" + Bicim(CapacityPallets)
                    : null,
                CapacityKg != eski.CapacityKg ? "kg " + Bicim(eski.CapacityKg) + "→" + Bicim(CapacityKg) : null
            }.Where(x => x != null)!);

    /// <summary>
    /// N2 follows the current culture, so 12.5 shows as "12,50" under tr-TR.
    /// </summary>
    private static string Bicim(decimal? d) => d == null ? "boş" : d.Value.ToString("N2");
    private static string Bicim(int? i) => i == null ? "boş" : i.Value.ToString();

    partial void OnCapacityM3Changed(decimal? value) => Bildir();

    partial void OnCapacityPalletsChanged(int? value) => Bildir();

    partial void OnCapacityKgChanged(decimal? value) => Bildir();

    private void Bildir()
    {
        // IsDirty and PalletHint are computed, so they raise no change notice of their own.
        // Without these calls the grid would show stale values.
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(PalletHint));
        // The callback runs after the notices above, so it sees the updated IsDirty.
        _degisti?.Invoke(this);
    }
}
