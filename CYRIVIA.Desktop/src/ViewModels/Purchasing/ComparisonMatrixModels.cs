using System.Collections.ObjectModel;
using CYRIVIA.Domain.Entities.Purchasing;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>Yan yana karşılaştırma matrisinde tek bir teklif sütunu.</summary>
public sealed class TeklifSutunu
{
    /// <summary>
    /// Must be set before any getter is read, since every text property dereferences it.
    /// </summary>
    public PurchaseQuotation Teklif { get; init; } = null!;
    public string Firma => Teklif.DisplayCompany;

    /// <summary>Teklife talep eden tarafından verilen puan (1–5), yıldızlarla.</summary>
    public string YildizMetni
    {
        get
        {
            var puan = Teklif.RequesterRating;
            // A rating outside 1–5 or a null rating yields an empty string rather than stars, so
            // the 5 - puan.Value count below is never negative.
            return puan is >= 1 and <= 5
                ? new string('★', puan.Value) + new string('☆', 5 - puan.Value)
                : "";
        }
    }

    /// <summary>Talep edenin puana eklediği not.</summary>
    public string YildizNotu => Teklif.RequesterNote;
    /// <summary>
    /// A null DeliveryDays shows a dash; zero days still shows "0 gün".
    /// </summary>
    public string TeslimMetni => Teklif.DeliveryDays is { } g ? $"{g} gün" : "—";

    public bool EnKisaTeslim { get; set; }

    public string DurumMetni { get; init; } = "";
}

/// <summary>Matriste (kalem × teklif) tek hücre: birim fiyat ve satır toplamı.</summary>
public sealed class MatrisHucre
{
    public decimal? BirimFiyat { get; init; }
    public decimal? SatirToplam { get; init; }
    public bool EnDusuk { get; set; }
    /// <summary>
    /// Formatted with the current culture's N2 pattern; a cell with no price shows a dash.
    /// </summary>
    public string Gosterim => BirimFiyat is { } f ? f.ToString("N2") : "—";
}

public sealed class MatrisSatiri
{
    public string KalemAdi { get; init; } = "";
    public string MiktarMetni { get; init; } = "";

    /// <summary>Kalemin her teklifteki hücresi.</summary>
    public ObservableCollection<MatrisHucre> Hucreler { get; } = [];
}
