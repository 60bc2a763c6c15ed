namespace CYRIVIA.Infrastructure.Services.SystemAdmin;

/// <summary>SistemAyarlari yaziminin islem-gunlugu meta-verisi.
/// Varsayilanlar: Modul "Sistem", Islem "Update", DataType "String", Onem "INFO".</summary>
public sealed record SistemAyarYazimBilgisi(
    string IzOzeti,
    string Modul = "Sistem",
    string Islem = "Update",
    string? Grup = null,
    string? Aciklama = null,
    string DataType = "String",
    string Onem = "INFO");
