/*
 * Supplies the main window's navigation commands for accounting, document, messaging, reporting
 * and e-document integration screens, plus the handler that runs when a notification entry is
 * clicked. Each navigation method carries RelayCommand, so the CommunityToolkit source generator
 * exposes it as a command property named after the method with a "Command" suffix. Each navigation
 * body only hands a view-model type to the shared NavigateToView<T> helper. The notification
 * handler works differently: it goes through the user notification service, NavigateToPage and a
 * silent list refresh, and reports failures through StatusText. The static admin-only set holds
 * three view-model names, matched with ordinal, case-sensitive comparison.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Application.Interfaces.Service;
using CYRIVIA.Application.SignalR;
using CYRIVIA.Application.SignalR.Services;
using CYRIVIA.Desktop.Views;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Notification;
using System.Windows.Threading;

using ApplicationInterfaces = CYRIVIA.Application.Interfaces;

namespace CYRIVIA.Desktop.ViewModels
{
    /// <summary>
    /// Ana pencere ViewModel'i
    /// </summary>
    public partial class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// Yönetim menüsü sadece Admin/SuperAdmin'e görünür.
        /// </summary>
        private static readonly HashSet<string> _adminOnlyMenuKeys = new(StringComparer.Ordinal)
        {
            "DataResetViewModel",
            "VpnYonetimiViewModel",
            "AddressResolutionViewModel",
        };

        /// <summary>
        /// Generated as NavigateToLedgerTransactionsCommand. The type argument alone decides which
        /// screen opens, while the method name only fixes the generated command property's name.
        /// </summary>
        [RelayCommand]
        private void NavigateToLedgerTransactions()
        {
            NavigateToView<LedgerTransactionsViewModel>();
        }

        [RelayCommand]
        private void NavigateToTrialBalance()
        {
            NavigateToView<TrialBalanceViewModel>();
        }

        [RelayCommand]
        private void NavigateToIncomeStatement()
        {
            NavigateToView<IncomeStatementViewModel>();
        }

        [RelayCommand]
        private void NavigateToBalanceSheet()
        {
            NavigateToView<BalanceSheetViewModel>();
        }

        [RelayCommand]
        private void NavigateToAgingReport()
        {
            NavigateToView<AgingReportViewModel>();
        }

        [RelayCommand]
        private void NavigateToJournalIntegrity()
        {
            NavigateToView<JournalIntegrityViewModel>();
        }

        [RelayCommand]
        private void NavigateToSubLedgerReconciliation()
        {
            NavigateToView<SubLedgerReconciliationViewModel>();
        }

        [RelayCommand]
        private void NavigateToRevenueCostMatch()
        {
            NavigateToView<RevenueCostMatchViewModel>();
        }

        [RelayCommand]
        private void NavigateToPendingPosting()
        {
            NavigateToView<PendingPostingViewModel>();
        }

        [RelayCommand]
        private void NavigateToVatSummary()
        {
            NavigateToView<VatSummaryViewModel>();
        }

        [RelayCommand]
        private void NavigateToPosting()
        {
            NavigateToView<PostingViewModel>();
        }

        [RelayCommand]
        private void NavigateToProductionCostRates()
        {
            NavigateToView<ProductionCostRatesViewModel>();
        }

        [RelayCommand]
        private void NavigateToAccountingPeriods()
        {
            NavigateToView<AccountingPeriodsViewModel>();
        }

        [RelayCommand]
        private void NavigateToAccountLedgerStatement()
        {
            NavigateToView<AccountLedgerStatementViewModel>();
        }

        [RelayCommand]
        private void NavigateToSubLedger()
        {
            NavigateToView<SubLedgerListViewModel>();
        }

        [RelayCommand]
        private void NavigateToDocuments()
        {
            NavigateToView<DocumentsViewModel>();
        }

        [RelayCommand]
        private void NavigateToDocumentCategories()
        {
            NavigateToView<DocumentCategoriesViewModel>();
        }

        [RelayCommand]
        private void NavigateToDocumentTemplates()
        {
            NavigateToView<DocumentTemplatesViewModel>();
        }

        [RelayCommand]
        private void NavigateToUserNotifications()
        {
            NavigateToView<UserNotificationsViewModel>();
        }

        [RelayCommand]
        private void NavigateToMessages()
        {
            NavigateToView<MessagesViewModel>();
        }

        [RelayCommand]
        private void NavigateToUserTasks()
        {
            NavigateToView<UserTasksViewModel>();
        }

        [RelayCommand]
        private void NavigateToNotifications()
        {
            NavigateToView<NotificationsViewModel>();
        }

        /// <summary>
        /// Because this returns Task, the generator produces an async NotificationClickedCommand
        /// that takes the clicked UserNotification as its parameter. A null parameter ends the
        /// handler without touching status, read state or navigation.
        /// </summary>
        [RelayCommand]
        private async Task NotificationClicked(UserNotification? selectedItem)
        {
            if (selectedItem == null)
                return;

            try
            {
                // A null ReadDate marks an unread notification. Only this branch calls the
                // service, so items that are already read navigate without a service round trip.
                if (selectedItem.ReadDate == null)
                {
                    // If the service reports failure, the block below is skipped and the method
                    // returns without navigating or setting ReadDate. The user stays on the
                    // current page, and a later click on the same item tries the read again.
                    var readResponse = await _userNotificationService.ReadUserNotification(selectedItem.Id);
                    if (readResponse.IsSuccess)
                    {
                        // Bildirim okundu bilgisini hemen güncelle
                        selectedItem.ReadDate = DateTime.Now;
                        
                        // ReadDate was set just above, using local DateTime.Now rather than a
                        // value from the service, so a second click on the same item takes the
                        // else branch instead of calling ReadUserNotification again. IsRedirect
                        // and Link pass through unchanged for NavigateToPage to act on.
                        NavigateToPage(selectedItem.IsRedirect, selectedItem.Link);
                        
                        // Bildirim listesini sessizce yenile - page navigation'ı etkilemesin
                        RefreshNotificationsSilently();
                    }
                }
                else
                {
                    // Bildirim zaten okunmuş - sadece navigation yap
                    NavigateToPage(selectedItem.IsRedirect, selectedItem.Link);
                }
            }
            catch (Exception)
            {
                // Any exception thrown while awaiting the service call or while navigating lands
                // here. The exception itself is discarded, and the user sees only this fixed
                // status message.
                StatusText = "Bildirim işlenirken hata oluştu";
            }
        }

        /// <summary>
        /// Opens the same NotificationsViewModel as NavigateToNotifications. These are two separate
        /// commands for one screen, so retargeting one leaves the other as it is.
        /// </summary>
        [RelayCommand]
        private void ShowAllNotifications()
        {
            NavigateToView<NotificationsViewModel>();
        }

        [RelayCommand]
        private void NavigateToInventoryReports()
        {
            NavigateToView<InventoryReportsViewModel>();
        }

        [RelayCommand]
        private void NavigateToSalesReports()
        {
            NavigateToView<SalesReportsViewModel>();
        }

        [RelayCommand]
        private void NavigateToProductionReports()
        {
            NavigateToView<ProductionReportsViewModel>();
        }
        [RelayCommand]
        private void NavigateToSubstitutionReport()
        {
            NavigateToView<SubstitutionReportViewModel>();
        }

        [RelayCommand]
        private void NavigateToFinanceReports()
        {
            NavigateToView<FinanceReportsViewModel>();
        }

        [RelayCommand]
        private void NavigateToExecutiveDashboard()
        {
            NavigateToView<ExecutiveDashboardViewModel>();
        }

        /// <summary>
        /// Targets OutboxEInvoicesViewModel, the same screen as NavigateToOutboxEInvoices further
        /// down. A change to either command does not carry over to the other.
        /// </summary>
        [RelayCommand]
        private void NavigateToEInvoices()
        {
            NavigateToView<OutboxEInvoicesViewModel>();
        }

        /// <summary>
        /// The same pairing applies here: this command and NavigateToOutboxEDespatches both open
        /// OutboxEDespatchesViewModel, and each must be edited on its own.
        /// </summary>
        [RelayCommand]
        private void NavigateToEDeliveryNotes()
        {
            NavigateToView<OutboxEDespatchesViewModel>();
        }

        [RelayCommand]
        private void NavigateToIntegrations()
        {
            // Opens the same screen as NavigateToValretor2013GelenSync; changing the target here
            // leaves that command as it is.
            NavigateToView<Valretor2013GelenSyncViewModel>();
        }

        [RelayCommand]
        private void NavigateToApiLogs()
        {
            NavigateToView<ApiLogsViewModel>();
        }

        [RelayCommand]
        private void NavigateToIntegratorSettings()
        {
            NavigateToView<IntegratorSettingsViewModel>();
        }

        [RelayCommand]
        private void NavigateToInboxEInvoices()
        {
            NavigateToView<InboxEInvoicesViewModel>();
        }

        [RelayCommand]
        private void NavigateToEDocumentProductMatches()
        {
            NavigateToView<EDocumentProductMatchesViewModel>();
        }

        [RelayCommand]
        private void NavigateToInboxEDespatches()
        {
            NavigateToView<InboxEDespatchesViewModel>();
        }

        [RelayCommand]
        private void NavigateToOutboxEInvoices()
        {
            NavigateToView<OutboxEInvoicesViewModel>();
        }

        [RelayCommand]
        private void NavigateToOutboxEDespatches()
        {
            NavigateToView<OutboxEDespatchesViewModel>();
        }

        /// <summary>
        /// OutboxSync and OutboxDespatchSync open distinct view-model types, unlike the outbox list
        /// commands above, which share their targets.
        /// </summary>
        [RelayCommand]
        private void NavigateToOutboxSync()
        {
            NavigateToView<OutboxSyncViewModel>();
        }

        [RelayCommand]
        private void NavigateToOutboxDespatchSync()
        {
            NavigateToView<OutboxDespatchSyncViewModel>();
        }

        /// <summary>
        /// Valretor2013SyncViewModel is a different type from Valretor2013GelenSyncViewModel below.
        /// Only the latter is shared with NavigateToIntegrations.
        /// </summary>
        [RelayCommand]
        private void NavigateToValretor2013Sync()
        {
            NavigateToView<Valretor2013SyncViewModel>();
        }

        /// <summary>
        /// This is the second command that opens Valretor2013GelenSyncViewModel;
        /// NavigateToIntegrations opens the same screen.
        /// </summary>
        [RelayCommand]
        private void NavigateToValretor2013GelenSync()
        {
            NavigateToView<Valretor2013GelenSyncViewModel>();
        }
    }
}
