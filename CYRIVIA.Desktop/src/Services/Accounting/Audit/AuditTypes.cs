namespace CYRIVIA.Desktop.Services.Accounting.Audit;

/// <summary>Denetim bulgusunun önem derecesi.</summary>
public enum AuditSeverity
{
    Kritik,
    Uyari,
    Bilgi,
    InfoEri,
    KurusAlti
}

/// <summary>Bulgudan açılacak ekranın türü.</summary>
public enum AuditNavigationKind
{
    YevmiyeFisi,
    SatisFaturasi,
    AlisFaturasi,
    Irsaliye,
    MalKabul,
    TahsilatMakbuzu,
    GiderFisi,
    Cek,
    StokSayimi,
    HesapEkstresi,
    MuhasebelestirEkrani,
    MuhasebeDonemleri
}

/// <summary>Bulgunun gezinme hedefi: ekran türü, belge kimliği ve (hesap ekstresi için) hesap kodu.</summary>
public sealed record AuditNavigationTarget(AuditNavigationKind Kind, int Id, string? Code = null);

/// <summary>Belge tipi kodlarının toplandığı belge aileleri.</summary>
public enum BelgeAilesi
{
    Bilinmeyen,
    SatisFaturasi,
    SatisIadesi,
    AlisFaturasi,
    AlisIadesi,
    Tahsilat,
    Tediye,
    GiderFisi,
    Cek,
    Senet,
    Virman,
    Acilis,
    KurFarki,
    Diger
}
