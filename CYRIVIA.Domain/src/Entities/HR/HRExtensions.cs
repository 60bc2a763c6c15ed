/*
 * Holds the HR enums for attendance exceptions, attendance status and leave category, with Turkish
 * labels in System.ComponentModel's Description attribute. The first two start at 1, while
 * LeaveCategory starts at 0. AttendanceStatus also adds aliases and one extra value after its
 * labeled members.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.HR
{
    /// <summary>
    /// Devamsızlık istisna türleri
    /// </summary>
    public enum AttendanceExceptionType
    {
        /// <summary>
        /// Medical is 1, so default(AttendanceExceptionType), which is 0, is not a named member.
        /// </summary>
        [global::System.ComponentModel.Description("Sağlık Raporu")]
        Medical = 1,                // Sağlık raporu
        [global::System.ComponentModel.Description("Acil Durum")]
        Emergency = 2,              // Acil durum
        [global::System.ComponentModel.Description("Eğitim")]
        Training = 3,               // Eğitim
        [global::System.ComponentModel.Description("İş Seyahati")]
        BusinessTrip = 4,           // İş seyahati
        [global::System.ComponentModel.Description("Diğer")]
        Other = 5                   // Diğer
    }

    public enum AttendanceStatus
    {
        [global::System.ComponentModel.Description("Mevcut")]
        Present = 1,                // Mevcut
        [global::System.ComponentModel.Description("Devamsız")]
        Absent = 2,                 // Devamsız
        [global::System.ComponentModel.Description("Geç Geldi")]
        Late = 3,                   // Geç geldi
        [global::System.ComponentModel.Description("Erken Çıktı")]
        EarlyLeave = 4,             // Erken çıktı
        [global::System.ComponentModel.Description("Yarım Gün")]
        HalfDay = 5,                // Yarım gün
        [global::System.ComponentModel.Description("İzinli")]
        OnLeave = 6,                // İzinli
        [global::System.ComponentModel.Description("Tatil")]
        Holiday = 7,                // Tatil
        [global::System.ComponentModel.Description("Hafta Sonu")]
        Weekend = 8, // Hafta sonu
        /// <summary>
        /// Normal is Present (1), Leave is OnLeave (6), HolidayWork is Holiday (7) and SundayWork
        /// is Weekend (8). Once stored, a day marked HolidayWork reads back the same as Holiday.
        /// </summary>
        Normal = Present,
        Leave = OnLeave,
        HolidayWork = Holiday,
        SundayWork = Weekend,
        /// <summary>
        /// Incomplete is the one new number after the aliases, 9, and it has no Description label.
        /// </summary>
        Incomplete = 9,
    }

    /// <summary>
    /// This enum starts at 0, unlike the two above, so an unset leave category reads as Paid.
    /// </summary>
    public enum LeaveCategory
    {
        [global::System.ComponentModel.Description("Ücretli")]
        Paid = 0,         // Ücretli
        [global::System.ComponentModel.Description("Ücretsiz")]
        Unpaid = 1,       // Ücretsiz
        [global::System.ComponentModel.Description("Hastalık")]
        Sick = 2,         // Hastalık
        [global::System.ComponentModel.Description("Doğum")]
        Maternity = 3,     // Doğum
        [global::System.ComponentModel.Description("Telafi")]
        Compensatory = 4    // Telafi
    }
}
