namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>Bir zorunlu ambar parçasının durumu: yeni oluşturulacak, açık, pasif ya da düzeltilecek.</summary>
public enum SpecialAreaChipDurum
{
    Yeni,
    Acik,
    Pasif,
    Uyumsuz
}
