/*
 * Holds the enums for customer communications, notes and discounts. Four of them pair each
 * upper-case member with a PascalCase alias of the same value, so either spelling parses to the
 * same number. CustomerDiscountType has upper-case names only.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Domain.Entities.Customer
{
    public enum CommunicationType
    {
        PHONE = 1,
        EMAIL = 2,
        MEETING = 3,
        VIDEO_CALL = 4,
        VISIT = 5,      // Ziyaret
        LETTER = 6,
        FAX = 7,
        /// <summary>
        /// OTHER is 99, so the numbers from 8 to 98 are not named.
        /// </summary>
        OTHER = 99,

        // The names the screens read.
        Phone = PHONE,
        Email = EMAIL,
        Meeting = MEETING,
        VideoCall = VIDEO_CALL,
        Visit = VISIT,
        Letter = LETTER,
        Fax = FAX,
        Other = OTHER
    }

    public enum CommunicationDirection
    {
        INCOMING = 1,
        OUTGOING = 2,

        // The names the screens read.
        Incoming = INCOMING,
        Outgoing = OUTGOING
    }

    public enum CustomerNoteType
    {
        /// <summary>
        /// The note types run from 1 to 7 with no gap, and the aliases below repeat them under
        /// PascalCase names.
        /// </summary>
        GENERAL = 1,       
        MEETING = 2,
        PHONE_CALL = 3,
        COMPLAINT = 4,
        FEEDBACK = 5,
        REMINDER = 6,
        WARNING = 7,

        // The names the screens read.
        General = GENERAL,
        Meeting = MEETING,
        PhoneCall = PHONE_CALL,
        Complaint = COMPLAINT,
        Feedback = FEEDBACK,
        Reminder = REMINDER,
        Warning = WARNING
    }

    /// <summary>
    /// The priorities rise from LOW (1) to URGENT (4), so comparing the numbers ranks them.
    /// </summary>
    public enum CustomerNotePriority
    {
        LOW = 1,
        NORMAL = 2,
        HIGH = 3,
        URGENT = 4,

        // The names the screens read.
        Low = LOW,
        Normal = NORMAL,
        High = HIGH,
        Urgent = URGENT
    }

    /// <summary>
    /// Unlike the enums above, this one has no PascalCase aliases, and 0 is not a named value.
    /// </summary>
    public enum CustomerDiscountType
    {
        GENERAL = 1,
        PRODUCT = 2,
        CATEGORY = 3,
        VOLUME = 4,
        CAMPAIGN = 5
    }
}
