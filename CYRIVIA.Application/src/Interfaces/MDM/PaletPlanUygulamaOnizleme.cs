/*
 * Preview row for one product. It holds whether the plan can be applied, the computed quantities,
 * definition names and codes, and lists of conversions and warnings.
 */
namespace CYRIVIA.Application.Interfaces.MDM;

public class PaletPlanUygulamaOnizleme
{
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";

    /// <summary>
    /// false olduğunda <see cref="Engel"/> bunun nedenini açıklayan metni taşır.
    /// </summary>
    public bool Uygulanabilir { get; set; }

    public string? Engel { get; set; }

    public int KoliTanimId { get; set; }

    public decimal KoliIciTemelBirim { get; set; }

    public int PaletBasinaKoli { get; set; }

    public decimal PaletBasinaTemelBirim { get; set; }

    public string TemelBirimKodu { get; set; } = "";

    public string PaletTanimKodu { get; set; } = "";

    public string KoliTanimAdi { get; set; } = "";

    public string PaletTanimAdi { get; set; } = "";

    /// <summary>
    /// YazilacakDonusumler and Uyarilar are get-only and start empty, so they are filled with Add
    /// rather than reassigned.
    /// </summary>
    public List<string> YazilacakDonusumler { get; } = new();

    public List<string> Uyarilar { get; } = new();

    public bool YeniTanim { get; set; }

    public bool VarsayilanOlacak { get; set; }

    public string? VarsayilanCakismasi { get; set; }
}
