/*
 * Keeps a free-text note on a supplier, with an optional reminder date.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Tedarikçiye düşülen not; ReminderDate verilirse hatırlatma yapılır.
/// </summary>
public class SupplierNote : BaseEntity
{
    public int SupplierId { get; set; }
    public virtual BusinessPartner? Supplier { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string? Content { get; set; }
    public bool IsPrivate { get; set; }
    /// <summary>
    /// A null ReminderDate means no reminder, and IsReminded is a plain flag that nothing in this
    /// class sets.
    /// </summary>
    public DateTime? ReminderDate { get; set; }
    public bool IsReminded { get; set; }
}
