using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities.System;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Sahadan kalite kontrole (ya da ürün tanıtıma) yapılan çağrı. Kuyrukta personel çağrıyı
/// üstlenir (ClaimedUserId/ClaimedDate) ve tamamlar (CompletedUserId/CompletedDate); tarihler UTC.
/// </summary>
public class QualityCallRecord : BaseEntity
{
    /// <summary>"QualityCall" (hammadde kalite kontrol) veya "ProductDefinitionCall" (ürün tanıtım).</summary>
    public string CallKind { get; set; } = "QualityCall";
    public string? Source { get; set; }
    public string? Note { get; set; }

    public int? SenderUserId { get; set; }
    [ForeignKey(nameof(SenderUserId))]
    public virtual User? SenderUser { get; set; }

    public int? ClaimedUserId { get; set; }
    [ForeignKey(nameof(ClaimedUserId))]
    public virtual User? ClaimedByUser { get; set; }
    public DateTime? ClaimedDate { get; set; }

    public int? CompletedUserId { get; set; }
    [ForeignKey(nameof(CompletedUserId))]
    public virtual User? CompletedByUser { get; set; }
    public DateTime? CompletedDate { get; set; }
}
