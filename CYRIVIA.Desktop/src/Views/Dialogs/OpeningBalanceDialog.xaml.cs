/*
 * Opening balance entry window for one business partner and current account type. The view model
 * gets the window and the context factory so it can do its own database work.
 */
using System.Windows;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Desktop.ViewModels.Dialogs;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class OpeningBalanceDialog : Window
    {
        public OpeningBalanceDialog()
        {
            InitializeComponent();
        }

        public OpeningBalanceDialog(IDbContextFactory<CyriviaDbContext> contextFactory, BusinessPartner partner, CurrentAccountType accountType) : this()
        {
            DataContext = new OpeningBalanceDialogViewModel(this, contextFactory, partner, accountType);
        }
    }
}
