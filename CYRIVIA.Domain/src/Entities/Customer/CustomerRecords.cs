using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Customer
{
    /// <summary>
    /// A row of the Customer module's table of this name; no code reads its columns yet.
    /// </summary>
    public class CustomerCategory : BaseEntity
    {
    }

    /// <summary>
    /// A row of the Customer module's table of this name; no code reads its columns yet.
    /// </summary>
    public class CustomerCreditLimit : BaseEntity
    {
    }

    /// <summary>
    /// Müşterinin banka hesabı; IsPrimary varsayılan hesabı işaretler.
    /// </summary>
    public class CustomerBankAccount : BaseEntity
    {
        public int CustomerId { get; set; }
        public virtual BusinessPartner? Customer { get; set; }
        public int? BankId { get; set; }
        public virtual Bank? Bank { get; set; }
        public string? BankName { get; set; }
        public string? BranchName { get; set; }
        public string? BranchCode { get; set; }
        public string? AccountNumber { get; set; }
        public string? IBAN { get; set; }
        public string? SwiftCode { get; set; }
        public int? CurrencyId { get; set; }
        public virtual Currency? Currency { get; set; }
        public bool IsPrimary { get; set; }
    }

    /// <summary>
    /// Müşteriye düşülen not; ReminderDate verilirse hatırlatılır.
    /// </summary>
    public class CustomerNote : BaseEntity
    {
        public int CustomerId { get; set; }
        public virtual BusinessPartner? Customer { get; set; }
        public string Subject { get; set; } = string.Empty;
        public string? Content { get; set; }
        public CustomerNoteType NoteType { get; set; }
        public CustomerNotePriority Priority { get; set; }
        public bool IsPrivate { get; set; }
        public DateTime? ReminderDate { get; set; }
        public bool IsReminded { get; set; }
    }

    /// <summary>
    /// Müşteriyle yapılan görüşme kaydı (telefon, ziyaret, e-posta …).
    /// </summary>
    public class CustomerCommunication : BaseEntity
    {
        public int CustomerId { get; set; }
        public virtual BusinessPartner? Customer { get; set; }
        public int? ContactId { get; set; }
        public CommunicationType CommunicationType { get; set; }
        public CommunicationDirection Direction { get; set; }
        public DateTime CommunicationDate { get; set; }
        public string Subject { get; set; } = string.Empty;
        public string? Summary { get; set; }
        public string? Details { get; set; }
        public string? Outcome { get; set; }
        public int? DurationMinutes { get; set; }
        public DateTime? FollowUpDate { get; set; }
        public string? AssignedTo { get; set; }
    }
}
