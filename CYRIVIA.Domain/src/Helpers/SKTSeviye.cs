namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// SKT uyarı seviyesi.
/// </summary>
public enum SktSeviye
{
    /// <summary>SKT girilmemiş.</summary>
    Yok = 0,

    /// <summary>SKT var ama uzak.</summary>
    Normal = 1,

    /// <summary>SKT yaklaşıyor.</summary>
    Yakin = 2,

    /// <summary>SKT geçmiş.</summary>
    Gecmis = 3
}
