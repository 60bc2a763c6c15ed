namespace CYRIVIA.Application.Interfaces.MDM;

public class PaletPlanUygulamaSonucu
{
    /// <summary>
    /// Eşleşen/oluşturulan palet tanımının kimliği (YeniTanimAcildi=false ise önceden varolanın kimliği).
    /// </summary>
    public int PaletTanimId { get; set; }

    /// <summary>
    /// These lists are get-only and start empty; fill them with Add.
    /// </summary>
    public List<string> YazilanDonusumler { get; } = new();
    public List<string> Uyarilar { get; } = new();
    public bool YeniTanimAcildi { get; set; }
}
