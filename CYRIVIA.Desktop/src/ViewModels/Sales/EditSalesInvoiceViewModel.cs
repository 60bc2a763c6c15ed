/*
 * Drives a detail screen for one sales invoice: it loads the invoice by id, exposes flags and
 * labels derived from its status for binding, and runs the lifecycle actions (issue, cancel,
 * e-invoice send and status query) through the invoice service. InitializeAsync has to run first,
 * because every command works on InvoiceId; it leads into LoadInvoiceAsync, which replaces Invoice
 * and Details and then raises change notices for the computed properties. Each action command
 * checks Invoice and its matching Can flag, asks for confirmation where a dialog is used, calls
 * the service, and on success reloads the invoice so the flags match the service's new state.
 * Navigation to the edit form, the linked order and delivery note, and back is handed to
 * MainViewModel, which is resolved from the service provider.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    /// <summary>
    /// Satış Faturası Düzenleme ViewModel
    /// </summary>
    public partial class EditSalesInvoiceViewModel : PageViewModel
    {
        private readonly ISalesInvoiceService _invoiceService;
        /// <summary>
        /// Used to resolve MainViewModel when a navigation command runs, rather than taking it in
        /// the constructor.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Set by InitializeAsync and read by every service call and navigation in this class; it
        /// is not changed anywhere else here.
        /// </summary>
        [ObservableProperty]
        private int _invoiceId;

        /// <summary>
        /// Null until the first successful load, and kept unchanged when a later load fails. Every
        /// computed property below reads it through null-conditional access, so with no invoice
        /// they evaluate to false or to the fallback label.
        /// </summary>
        [ObservableProperty]
        private SalesInvoiceDto? _invoice;

        /// <summary>
        /// Rebuilt as a new collection on each successful load, not cleared and refilled.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SalesInvoiceDetailDto> _details = new();

        [ObservableProperty]
        private SalesInvoiceDetailDto? _selectedDetail;

        /// <summary>
        /// These computed flags raise no change notice of their own when Invoice is replaced;
        /// NotifyStatusChanged raises them after each load.
        /// </summary>
        public bool IsDraft => Invoice?.Status == InvoiceStatus.Draft;
        public bool IsSent => Invoice?.Status == InvoiceStatus.Sent;
        public bool IsApproved => Invoice?.Status == InvoiceStatus.Approved;
        public bool IsPaid => Invoice?.Status == InvoiceStatus.Paid;
        public bool IsCancelled => Invoice?.Status == InvoiceStatus.Cancelled;

        public bool CanIssue => IsDraft;
        /// <summary>
        /// Editing needs a draft that has no e-invoice yet. For example, a Sent invoice with an
        /// empty EInvoiceUUID gives CanEdit false and IsGridReadOnly true, while CanSendEInvoice is
        /// true.
        /// </summary>
        public bool CanEdit => IsDraft && !HasEInvoice;
        public bool IsGridReadOnly => !CanEdit;
        /// <summary>
        /// Cancelling is allowed from Draft, Sent and Approved, and also when Invoice is null,
        /// since both checks are then false; CancelInvoiceAsync checks for null separately.
        /// </summary>
        public bool CanCancel => !IsCancelled && !IsPaid;
        /// <summary>
        /// Sending is offered only once the invoice is Sent or Approved and only while no e-invoice
        /// UUID is stored, so a successful send followed by a reload hides this action and shows
        /// HasEInvoice instead.
        /// </summary>
        public bool CanSendEInvoice => (IsSent || IsApproved) && string.IsNullOrEmpty(Invoice?.EInvoiceUUID);
        public bool HasEInvoice => !string.IsNullOrEmpty(Invoice?.EInvoiceUUID);
        public bool IsOverdue => Invoice?.IsOverdue ?? false;

        /// <summary>
        /// Turkish display labels for the bound status badge; a null invoice or a status not listed
        /// falls to the last arm.
        /// </summary>
        public string StatusText => Invoice?.Status switch
        {
            InvoiceStatus.Draft => "Taslak",
            InvoiceStatus.Sent => "Gönderildi",
            InvoiceStatus.Approved => "Onaylandı",
            InvoiceStatus.Paid => "Ödendi",
            InvoiceStatus.Cancelled => "İptal Edildi",
            _ => "Bilinmiyor"
        };

        /// <summary>
        /// Hex colour strings for the status badge, matched arm by arm to the labels above.
        /// </summary>
        public string StatusColor => Invoice?.Status switch
        {
            InvoiceStatus.Draft => "#FFA726",
            InvoiceStatus.Sent => "#42A5F5",
            InvoiceStatus.Approved => "#7E57C2",
            InvoiceStatus.Paid => "#66BB6A",
            InvoiceStatus.Cancelled => "#EF5350",
            _ => "#9E9E9E"
        };

        /// <summary>
        /// Payment labels use the invoice's separate PaymentStatus, so an invoice can be Approved
        /// while its payment label reads overdue.
        /// </summary>
        public string PaymentStatusText => Invoice?.PaymentStatus switch
        {
            PaymentStatus.Unpaid => "Ödenmedi",
            PaymentStatus.PartiallyPaid => "Kısmi Ödendi",
            PaymentStatus.Paid => "Ödendi",
            PaymentStatus.Overdue => "Vadesi Geçmiş",
            _ => "Bilinmiyor"
        };

        public string PaymentStatusColor => Invoice?.PaymentStatus switch
        {
            PaymentStatus.Unpaid => "#FFA726",
            PaymentStatus.PartiallyPaid => "#42A5F5",
            PaymentStatus.Paid => "#66BB6A",
            PaymentStatus.Overdue => "#EF5350",
            _ => "#9E9E9E"
        };

        // Stepper helper properties
        public bool HasOrderStep => Invoice?.SalesOrderId != null;
        /// <summary>
        /// These step flags only check whether a linked id or UUID is present; the linked records
        /// are not loaded here.
        /// </summary>
        public bool HasDeliveryStep => Invoice?.DeliveryNoteId != null;
        public bool HasEInvoiceStep => !string.IsNullOrEmpty(Invoice?.EInvoiceUUID);
        /// <summary>
        /// The payment step counts as reached only for fully paid invoices; PartiallyPaid gives
        /// false.
        /// </summary>
        public bool HasPaymentStep => Invoice?.PaymentStatus == PaymentStatus.Paid;
        /// <summary>
        /// The timeline is shown only when the invoice came from an order or a delivery note;
        /// e-invoice and payment steps alone do not show it.
        /// </summary>
        public bool ShowTimeline => HasOrderStep || HasDeliveryStep;

        public EditSalesInvoiceViewModel(
            ISalesInvoiceService invoiceService,
            IServiceProvider serviceProvider)
            : base("Fatura Detayı", "Fatura bilgilerini görüntüle ve düzenle", "FileDocumentOutline")
        {
            _invoiceService = invoiceService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Fatura yükle
        /// </summary>
        public async Task InitializeAsync(int invoiceId)
        {
            // InvoiceId has to be set before loading, because LoadInvoiceAsync takes the id from
            // this property, not from a parameter.
            InvoiceId = invoiceId;
            await LoadInvoiceAsync();
        }

        /// <summary>
        /// Fatura bilgilerini yükle
        /// </summary>
        [RelayCommand]
        private async Task LoadInvoiceAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                // The service returns a result object; both IsSuccess and non-null Data are needed
                // before the screen state is replaced.
                var result = await _invoiceService.GetInvoiceByIdAsync(InvoiceId);

                if (result.IsSuccess && result.Data != null)
                {
                    Invoice = result.Data;
                    // Copies the DTO's detail lines into a new observable collection so the grid
                    // binds to a fresh instance each time.
                    Details = new ObservableCollection<SalesInvoiceDetailDto>(result.Data.Details);
                    // For example, invoice number FTR-0001 gives the title "Fatura — FTR-0001";
                    // Title is then kept equal to PageTitle.
                    PageTitle = $"Fatura — {result.Data.InvoiceNumber}";
                    Title = PageTitle;
                    // Needed after Invoice changes so that bindings on IsDraft, CanEdit,
                    // StatusText and the other computed properties refresh.
                    NotifyStatusChanged();
                }
                else
                {
                    // On failure the previous Invoice and Details stay as they were; only the
                    // error message changes.
                    SetError(result.ErrorMessage ?? "Fatura yüklenemedi!");
                }
            }
            catch (Exception ex)
            {
                SetError($"Fatura yüklenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Faturayı düzenle
        /// </summary>
        [RelayCommand]
        private async Task EditForm()
        {
            if (Invoice == null)
            {
                return;
            }

            // Guards against the command running from a non-draft or e-invoiced invoice even if
            // the view leaves the button enabled.
            if (!CanEdit)
            {
                return;
            }

            // Opening the editable form is handed to the main view model with the same id; this
            // view model does not change the invoice itself.
            var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
            await mainVm.NavigateToEditSalesInvoiceForm(InvoiceId);
        }

        /// <summary>
        /// Faturayı onayla/kes
        /// </summary>
        [RelayCommand]
        private async Task IssueInvoiceAsync()
        {
            if (Invoice == null)
            {
                return;
            }

            if (!CanIssue)
            {
                return;
            }

            // The dialog is modal and owned by the main window; anything other than a true result,
            // including closing it, counts as declined.
            var confirmed = new ConfirmDialog("Bu faturayı kesmek/onaylamak istediğinize emin misiniz?", "Fatura Onaylama")
            {
                Owner = System.Windows.Application.Current.MainWindow
            }.ShowDialog() == true;

            if (!confirmed)
            {
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                // Only a draft passes the CanIssue check above, so this is the step that moves the
                // invoice out of Draft.
                var result = await _invoiceService.IssueInvoiceAsync(InvoiceId);

                if (result.IsSuccess)
                {
                    // Reloading pulls the new status from the service, so CanIssue and CanEdit
                    // turn false and CanSendEInvoice may become true.
                    await LoadInvoiceAsync();
                    MessageBox.Show("Fatura başarıyla onaylandı!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetError(result.ErrorMessage ?? "Fatura onaylanamadı!");
                }
            }
            catch (Exception ex)
            {
                SetError($"Fatura onaylanırken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Faturayı iptal et
        /// </summary>
        [RelayCommand]
        private async Task CancelInvoiceAsync()
        {
            if (Invoice == null)
            {
                return;
            }

            if (!CanCancel)
            {
                return;
            }

            // The extra true argument is passed only for this irreversible action; the message
            // warns that the cancellation cannot be undone.
            var confirmed = new ConfirmDialog("Bu faturayı iptal etmek istediğinize emin misiniz?\nBu işlem geri alınamaz!", "Fatura İptali", true)
            {
                Owner = System.Windows.Application.Current.MainWindow
            }.ShowDialog() == true;

            if (!confirmed)
            {
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                var result = await _invoiceService.CancelInvoiceAsync(InvoiceId);

                if (result.IsSuccess)
                {
                    // After the reload IsCancelled is true, so CanCancel turns false and the
                    // command's own guard stops a second cancellation.
                    await LoadInvoiceAsync();
                    MessageBox.Show("Fatura başarıyla iptal edildi!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetError(result.ErrorMessage ?? "Fatura iptal edilemedi!");
                }
            }
            catch (Exception ex)
            {
                SetError($"Fatura iptal edilirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// e-Fatura GİB'e gönder
        /// </summary>
        [RelayCommand]
        private async Task SendEInvoiceAsync()
        {
            if (Invoice == null)
            {
                return;
            }

            // Blocks sending when the status is not Sent or Approved or when a UUID already
            // exists, so the same invoice is not sent twice.
            if (!CanSendEInvoice)
            {
                return;
            }

            var confirmed = new ConfirmDialog("e-Faturayı GİB'e göndermek istediğinize emin misiniz?", "e-Fatura Gönder")
            {
                Owner = System.Windows.Application.Current.MainWindow
            }.ShowDialog() == true;

            if (!confirmed)
            {
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                // The e-invoice is generated and sent by the service in one call; this view model
                // stores nothing from the result.
                var result = await _invoiceService.GenerateEInvoiceAsync(InvoiceId);

                if (result.IsSuccess)
                {
                    await LoadInvoiceAsync();
                    // Reads InvoiceNumber from the invoice as it stands after the reload above.
                    MessageBox.Show($"e-Fatura başarıyla gönderildi!\n\nFatura No: {Invoice.InvoiceNumber}", "e-Fatura Gönderildi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetError(result.ErrorMessage ?? "e-Fatura gönderilemedi!");
                }
            }
            catch (Exception ex)
            {
                SetError($"e-Fatura gönderilirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// e-Fatura durumunu sorgula
        /// </summary>
        [RelayCommand]
        private async Task CheckEInvoiceStatusAsync()
        {
            if (Invoice == null)
            {
                return;
            }

            // A status query only makes sense once a UUID exists, so invoices that were never sent
            // stop here without a message.
            if (!HasEInvoice)
            {
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                var result = await _invoiceService.CheckEInvoiceStatusAsync(InvoiceId);

                // The service's Data is a text status that is shown to the user as it is, after
                // the reload has refreshed the bound fields.
                if (result.IsSuccess && result.Data != null)
                {
                    // Durumu güncelle
                    await LoadInvoiceAsync();

                    MessageBox.Show(result.Data, "e-Fatura Durumu", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetError(result.ErrorMessage ?? "e-Fatura durumu sorgulanamadı!");
                }
            }
            catch (Exception ex)
            {
                SetError($"e-Fatura durumu sorgulanırken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Geri dön
        /// </summary>
        [RelayCommand]
        private void NavigateBack()
        {
            // Going back uses the main view model's own navigation history; this view model keeps
            // no history itself.
            var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
            mainVm.GoBack();
        }

        /// <summary>
        /// Bağlı sipariş detayını aç
        /// </summary>
        [RelayCommand]
        private async Task ViewOrderAsync()
        {
            // Does nothing when the invoice is not loaded or has no linked order, which is also
            // when HasOrderStep is false.
            if (Invoice?.SalesOrderId == null) return;
            try
            {
                IsLoading = true;
                ClearError();
                var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
                // The linked order is opened by its id through the main view model; a failure
                // there is shown as an error on this page.
                await mainVm.NavigateToEditSalesOrder(Invoice.SalesOrderId.Value);
            }
            catch (Exception ex)
            {
                SetError($"Sipariş açılamadı: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Bağlı irsaliye detayını aç
        /// </summary>
        [RelayCommand]
        private async Task ViewDeliveryNoteAsync()
        {
            // Mirrors ViewOrderAsync for the linked delivery note and matches HasDeliveryStep.
            if (Invoice?.DeliveryNoteId == null) return;
            try
            {
                IsLoading = true;
                ClearError();
                var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
                await mainVm.NavigateToEditDeliveryNote(Invoice.DeliveryNoteId.Value);
            }
            catch (Exception ex)
            {
                SetError($"İrsaliye açılamadı: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Raises a change notice for every computed property that reads Invoice. A property added
        /// above that depends on Invoice also has to be listed here, or its binding keeps showing
        /// the value from the previous load.
        /// </summary>
        private void NotifyStatusChanged()
        {
            OnPropertyChanged(nameof(IsDraft));
            OnPropertyChanged(nameof(IsSent));
            OnPropertyChanged(nameof(IsApproved));
            OnPropertyChanged(nameof(IsPaid));
            OnPropertyChanged(nameof(IsCancelled));
            OnPropertyChanged(nameof(CanIssue));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(IsGridReadOnly));
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(CanSendEInvoice));
            OnPropertyChanged(nameof(HasEInvoice));
            OnPropertyChanged(nameof(IsOverdue));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(PaymentStatusText));
            OnPropertyChanged(nameof(PaymentStatusColor));
            OnPropertyChanged(nameof(HasOrderStep));
            OnPropertyChanged(nameof(HasDeliveryStep));
            OnPropertyChanged(nameof(HasEInvoiceStep));
            OnPropertyChanged(nameof(HasPaymentStep));
            OnPropertyChanged(nameof(ShowTimeline));
        }
    }
}
