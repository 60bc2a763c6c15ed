using System;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    public partial class ChecksViewModel : ModernListPageViewModel<Check>
    {
        #region Overdue Detection
        /// <summary>
        /// Overdue = past DueDate AND not in terminal states (collected, returned, endorsed, paid).
        /// </summary>
        public static bool IsOverdue(Check check) =>
            check.DueDate < DateTime.Today &&
            check.Status != CheckStatus.COLLECTED &&
            check.Status != CheckStatus.RETURNED &&
            check.Status != CheckStatus.ENDORSED &&
            check.Status != CheckStatus.PAID;
        #endregion Overdue Detection
    }
}
