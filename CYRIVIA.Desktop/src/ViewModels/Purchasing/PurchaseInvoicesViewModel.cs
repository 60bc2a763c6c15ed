/*
 * Lets the user attach scanned documents to the selected purchase invoice and view them, and
 * declares the page's observable state: paging, filters, statistics, selection and e-invoice modal
 * fields. Both commands read SelectedInvoice, build a PurchaseInvoiceAttachmentService from
 * _contextFactory, set IsLoading for the duration and send failures to SetError. Each
 * [ObservableProperty] field is turned by the CommunityToolkit source generator into a public
 * property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Desktop.ViewModels.HR;
using CYRIVIA.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.ViewModels.Purchasing
{
    public partial class PurchaseInvoicesViewModel : PageViewModel
    {
        // -----------------------------------------------------------------
        // Tarama/Belge Ekleri (PurchaseInvoiceAttachment)
        // -----------------------------------------------------------------
        [RelayCommand]
        private async Task AttachDocumentAsync()
        {
            // Copying the selection into a local keeps the same invoice across the awaits below,
            // even if the user selects another row meanwhile.
            var inv = SelectedInvoice;
            if (inv == null) { SetError("Lütfen bir fatura seçiniz!"); return; }

            // Multiselect lets several scans be added in one pass, and the filter limits the
            // choice to PDF and common image formats.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Fatura taramasını seçin",
                Filter = "Belge/Görsel (*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff)|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff",
                Multiselect = true
            };
            // ShowDialog returns a nullable bool, so a cancel or a closed dialog (false or null)
            // ends the command before any loading state is set.
            if (dlg.ShowDialog() != true) return;

            try
            {
                IsLoading = true;
                ClearError();
                var servis = new PurchaseInvoiceAttachmentService(_contextFactory);
                // Falls back to user id 0 when there is no auth service or no signed-in user.
                int userId = _authService?.CurrentUser?.Id ?? 0;
                int basarili = 0;
                var hatalar = new List<string>();

                // Files are added one at a time, in order. A failure reported by the service is
                // collected and the loop continues, but a thrown exception skips the remaining
                // files and the summary, going straight to the catch.
                foreach (var dosya in dlg.FileNames)
                {
                    var (ok, mesaj, id) = await servis.EkleAsync(inv.Id, dosya, null, userId);
                    if (ok) basarili++; else hatalar.Add(mesaj);
                }

                // For example, 3 files with one failure give "2 belge eklendi." followed by that
                // file's message, and the box uses the Warning icon.
                string msg = basarili + " belge eklendi.";
                if (hatalar.Count > 0) msg += Environment.NewLine + string.Join(Environment.NewLine, hatalar);
                MessageBox.Show(msg, "Fatura Eki", MessageBoxButton.OK, hatalar.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex) { SetError("Belge eklenemedi: " + ex.Message); }
            finally { IsLoading = false; }
        }

        // -----------------------------------------------------------------
        // Ekleri Gör (listele, ilk belgeyi aç)
        // -----------------------------------------------------------------
        [RelayCommand]
        private async Task ShowDocumentsAsync()
        {
            var inv = SelectedInvoice;
            if (inv == null) { SetError("Lütfen bir fatura seçiniz!"); return; }

            try
            {
                IsLoading = true;
                var servis = new PurchaseInvoiceAttachmentService(_contextFactory);
                // Fetches every attachment of the invoice, and an empty list ends the command with
                // a hint instead of an error.
                var ekler = await servis.ListeleAsync(inv.Id);
                if (ekler.Count == 0)
                {
                    MessageBox.Show("Bu faturaya henüz belge eklenmemiş." + Environment.NewLine + "Sağ-tık → 'Belge Ekle (Tarama)' ile PDF/JPG ekleyebilirsiniz.", "Fatura Ekleri", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Entries are numbered from 1 and sizes are shown in whole KB, so 153600 bytes
                // appears as "150 KB".
                string liste = string.Join(Environment.NewLine, ekler.Select((e, i) => $"  {i + 1}) {e.FileName}  ({e.FileSize / 1024.0:N0} KB)"));
                // Any answer other than Yes leaves the list shown without opening anything.
                if (MessageBox.Show($"{inv.InvoiceNumber} — {ekler.Count} belge:{Environment.NewLine}{liste}{Environment.NewLine}{Environment.NewLine}İlk belgeyi açmak ister misiniz?",
                        "Fatura Ekleri", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                    return;

                // Only the first listed attachment is exported; the service returns the full path
                // of the exported file.
                var (ok, mesaj, tamYol) = await servis.DisaAktarAsync(ekler[0].Id);
                // A missing path counts as a failure even when ok is true, because Process.Start
                // needs a file to open.
                if (!ok || tamYol == null) { SetError(mesaj); return; }
                // UseShellExecute hands the path to the operating system so the file opens in its
                // associated viewer, since a PDF or image is not an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tamYol) { UseShellExecute = true });
            }
            catch (Exception ex) { SetError("Belgeler açılamadı: " + ex.Message); }
            finally { IsLoading = false; }
        }

        // -----------------------------------------------------------------
        // OBSERVABLE PROPERTIES
        // -----------------------------------------------------------------

        [ObservableProperty]
        private ObservableCollection<PurchaseInvoice> _invoices;

        /// <summary>
        /// Both attachment commands act on this invoice and stop with an error when it is null.
        /// </summary>
        [ObservableProperty]
        private PurchaseInvoice? _selectedInvoice;

        [ObservableProperty] private int _totalCount;
        /// <summary>
        /// Paging starts at page 1 with 50 rows per page.
        /// </summary>
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private int _pageSize = 50;
        [ObservableProperty] private int _totalPages;

        // -----------------------------------------------------------------
        // FILTER PROPERTIES
        // -----------------------------------------------------------------
        [ObservableProperty]
        private string _searchText = "";

        [ObservableProperty]
        private DateTime? _startDate;

        [ObservableProperty]
        private DateTime? _endDate;

        [ObservableProperty]
        private PurchaseInvoiceStatus? _filterStatus;

        [ObservableProperty]
        private string? _filterInvoiceType;

        [ObservableProperty]
        private decimal? _minAmount;

        [ObservableProperty]
        private decimal? _maxAmount;

        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _filterSuppliers;

        [ObservableProperty]
        private BusinessPartner? _selectedFilterSupplier;

        // -----------------------------------------------------------------
        // STATISTICS
        // -----------------------------------------------------------------
        [ObservableProperty]
        private int _totalInvoices;

        [ObservableProperty]
        private decimal _totalAmount;

        [ObservableProperty]
        private decimal _paidAmount;

        [ObservableProperty]
        private decimal _pendingAmount;

        [ObservableProperty]
        private int _overdueCount;

        // -----------------------------------------------------------------
        // SELECTION
        // -----------------------------------------------------------------
        [ObservableProperty]
        private bool _isAllSelected;

        // -----------------------------------------------------------------
        // E-FATURA UI STATE
        // -----------------------------------------------------------------
        [ObservableProperty]
        private bool _isEInvoiceModalOpen;

        /// <summary>
        /// Separates the modal opened for several invoices from the one opened for a single
        /// invoice.
        /// </summary>
        [ObservableProperty]
        private bool _isMultiEInvoiceModal;

        [ObservableProperty]
        private string? _eInvoiceUUID;

        [ObservableProperty]
        private string? _eInvoiceModalStatus;

        [ObservableProperty]
        private string? _eInvoiceSentDate;

        [ObservableProperty]
        private string? _eInvoiceGIBEnvelopeId;

        // E-Fatura gönderim modalında bilgilendirme amacıyla gösterilen Belge No(s) ve Tedarikçi
        [ObservableProperty]
        private string? _eInvoiceInvoiceNumber;

        /// <summary>
        /// Like the invoice-number field above, this is filled for display in the e-invoice modal
        /// only.
        /// </summary>
        [ObservableProperty]
        private string? _eInvoiceSupplierName;
    }
}
