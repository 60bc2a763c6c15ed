/*
 * Holds the page's permission code, the computed page count, and the fixed option lists used by
 * the form drop-downs. Each option list pairs a code with its display label.
 */
using CYRIVIA.Shared.Helpers;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Views.Customer;
using CYRIVIA.Desktop.ViewModels.Base;
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using System.Linq;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public partial class CustomerNotesViewModel
    {
        /// <summary>
        /// The permission code this page requires, returned to the base page class.
        /// </summary>
        public override string RequiredPermissionCode => "CUST.NOTES.VIEW";
        #region Computed Properties

        /// <summary>
        /// This is the ceiling of FilteredCount divided by PageSize, with a minimum of 1. For
        /// example, 250 rows at 100 per page gives 2.5, rounded up to 3, and 0 rows gives 1. A
        /// PageSize of 0 or less also gives 1, which avoids dividing by zero.
        /// </summary>
        public int TotalPages => PageSize > 0 ? Math.Max(1, (int)Math.Ceiling((double)FilteredCount / PageSize)) : 1;

        #endregion

        #region Option Arrays for Bindings
        /// <summary>
        /// Each of these getters builds a new array on every read.
        /// </summary>
        public CYRIVIA.Desktop.Converters.StatusDisplayItem[] NoteTypeOptions =>
        [
            new("GENERAL", "Genel"), new("MEETING", "Toplantı"), new("PHONE_CALL", "Telefon"),
            new("COMPLAINT", "Şikayet"), new("FEEDBACK", "Geri Bildirim"), new("REMINDER", "Hatırlatma"), new("WARNING", "Uyarı")
        ];

        public CYRIVIA.Desktop.Converters.StatusDisplayItem[] PriorityOptions =>
        [
            new("LOW", "Düşük"), new("NORMAL", "Normal"), new("HIGH", "Yüksek"), new("URGENT", "Acil")
        ];

        public CYRIVIA.Desktop.Converters.StatusDisplayItem[] CommunicationTypeOptions =>
        [
            new("PHONE", "Telefon"), new("EMAIL", "E-posta"), new("MEETING", "Toplantı"),
            new("VIDEO_CALL", "Video Görüşme"), new("VISIT", "Ziyaret"), new("LETTER", "Mektup"), new("FAX", "Faks"), new("OTHER", "Diğer")
        ];

        public CYRIVIA.Desktop.Converters.StatusDisplayItem[] DirectionOptions =>
        [
            new("INCOMING", "Gelen"), new("OUTGOING", "Giden")
        ];
        #endregion
    }
}
