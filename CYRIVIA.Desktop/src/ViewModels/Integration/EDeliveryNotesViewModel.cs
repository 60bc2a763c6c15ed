/*
 * Drives the e-despatch note (e-irsaliye) page: it lists locally stored notes filtered by date
 * range, type, status and text, and runs commands that call the despatch service and then write
 * the outcome back to the database. Each command opens its own short-lived DbContext from the
 * factory, updates the row found by the selected note's Id, saves, and then calls LoadDataAsync,
 * which reloads the list and reselects the same note by Id. Importing an incoming note is a
 * two-step flow. ImportSelectedDespatchAsync fills the import modal state with warehouses,
 * supplier and matched lines, the user may fix matches through the product search panel, and
 * ConfirmDespatchImportAsync sends the matched lines to the import service. IsLoading, or
 * ImportIsProcessing inside the modal, is set on entry and reset in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration
{
    /// <summary>
    /// e-İrsaliye Sayfası
    /// </summary>
    public partial class EDeliveryNotesViewModel : PageViewModel
    {
        /// <summary>
        /// Permission code the base page checks before this page can be shown.
        /// </summary>
        public override string RequiredPermissionCode => "INT.EDELIVERY.VIEW";
        /// <summary>
        /// The factory is used instead of one long-lived context, so each command works on a fresh
        /// context that is disposed when the command ends.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        /// <summary>
        /// Remote e-despatch operations: send, status queries, accept/reject, PDF, inbox/outbox
        /// listing and user lookup.
        /// </summary>
        private readonly IEDespatchService _despatchService;
        /// <summary>
        /// Checks whether a despatch was already imported, matches its lines to products and
        /// creates the goods receipt.
        /// </summary>
        private readonly IEDocumentImportService _importService;

        /// <summary>
        /// Replaced with a new collection on every load rather than cleared, so bindings see a new
        /// instance each time.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<EDeliveryNote> deliveryNotes = new();

        /// <summary>
        /// Target of all note commands. After a reload it is re-pointed to the new object with the
        /// same Id, or set to null if that note no longer passes the filters.
        /// </summary>
        [ObservableProperty]
        private EDeliveryNote? selectedNote;

        /// <summary>
        /// Matched with Contains against the note number, partner name and partner VKN. Blank or
        /// whitespace means no text filter.
        /// </summary>
        [ObservableProperty]
        private string searchText = string.Empty;

        /// <summary>
        /// Set by successful commands. Nothing in this class clears it.
        /// </summary>
        [ObservableProperty]
        private string? successMessage;

        /// <summary>
        /// Defaults to the start of the current week. ClearFiltersAsync restores the same value.
        /// </summary>
        [ObservableProperty]
        private DateTime startDate = Helpers.DateRangeHelper.GetStartOfWeek(DateTime.Today);

        [ObservableProperty]
        private DateTime endDate = Helpers.DateRangeHelper.GetEndOfWeek(DateTime.Today);

        /// <summary>
        /// Null means all types. The same rule holds for SelectedStatus.
        /// </summary>
        [ObservableProperty]
        private EDeliveryNoteType? selectedType;

        [ObservableProperty]
        private EDeliveryNoteStatus? selectedStatus;

        /// <summary>
        /// Counts come from LoadStatisticsAsync and depend only on the date range, not on the type,
        /// status or text filters.
        /// </summary>
        [ObservableProperty]
        private int totalNotes;

        [ObservableProperty]
        private int pendingCount;

        [ObservableProperty]
        private int sentCount;

        [ObservableProperty]
        private int receivedCount;

        /// <summary>
        /// Set only by TestConnectionAsync. It stays false until a test succeeds.
        /// </summary>
        [ObservableProperty]
        private bool isConnected;

        [ObservableProperty]
        private string connectionStatus = "Baglanti kontrol ediliyor...";

        /// <summary>
        /// Every enum value, built again on each read, used as the options of the type filter.
        /// </summary>
        public Array TypeOptions => Enum.GetValues(typeof(EDeliveryNoteType));
        public Array StatusOptions => Enum.GetValues(typeof(EDeliveryNoteStatus));

        // ==================== XML Ice Aktar Modal ====================
        [ObservableProperty]
        private ObservableCollection<ProductMatchLineVM> importLines = new();
        [ObservableProperty]
        private bool isImportModalOpen;
        [ObservableProperty]
        private bool isProductSearchOpen;
        [ObservableProperty]
        private ProductMatchLineVM? selectedImportLine;
        [ObservableProperty]
        private int matchedCount;
        [ObservableProperty]
        private int unmatchedCount;
        [ObservableProperty]
        private string? importSupplierName;
        [ObservableProperty]
        private string? importNoteNumber;
        [ObservableProperty]
        private string? importNoteDate;
        [ObservableProperty]
        private string? importStatusMessage;
        [ObservableProperty]
        private string? importStatusColor;
        /// <summary>
        /// True while ConfirmDespatchImportAsync runs. It is separate from IsLoading so the modal
        /// can show its own progress.
        /// </summary>
        [ObservableProperty]
        private bool importIsProcessing;
        /// <summary>
        /// Zero means no warehouse is chosen. ConfirmDespatchImportAsync refuses to import in that
        /// case.
        /// </summary>
        [ObservableProperty]
        private int selectedWarehouseId;
        [ObservableProperty]
        private ObservableCollection<WarehouseSelectItem> warehouses = new();
        [ObservableProperty]
        private string? productSearchText;
        /// <summary>
        /// Results of the product search panel. Each search replaces the whole list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ProductSearchItem> productSearchResults = new();


        /// <summary>
        /// The three strings passed to the base constructor are the page title, its description and
        /// an icon name.
        /// </summary>
        public EDeliveryNotesViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IEDespatchService despatchService,
            IEDocumentImportService importService)
            : base("E-İrsaliye", "GİB e-irsaliye yönetimi", "FileDocumentMultiple")
        {
            _contextFactory = contextFactory;
            _despatchService = despatchService;
            _importService = importService;
        }

        /// <summary>
        /// Reloads the list with the current filters and then the statistics, reporting any
        /// exception through SetError.
        /// </summary>
        [RelayCommand]
        public async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                // Keep the selected Id before the reload, because the list is rebuilt from new
                // entity objects and the old reference would no longer be in it.
                var seciliId = SelectedNote?.Id;

                using var context = await _contextFactory.CreateDbContextAsync();

                // IsActive excludes deactivated rows. The date bounds are inclusive at both ends.
                var query = context.EDeliveryNotes
                    .Where(n => n.IsActive && n.NoteDate >= StartDate && n.NoteDate <= EndDate)
                    .AsQueryable();

                // Filters are added only when set, so each null filter leaves the query wider.
                if (SelectedType.HasValue)
                    query = query.Where(n => n.Type == SelectedType.Value);
                if (SelectedStatus.HasValue)
                    query = query.Where(n => n.Status == SelectedStatus.Value);
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // The null-forgiving operators only silence compiler warnings. EF translates
                    // this expression to SQL and does not run it in memory.
                    query = query.Where(n =>
                        n.NoteNumber!.Contains(SearchText) ||
                        n.PartnerName!.Contains(SearchText) ||
                        n.PartnerVKN!.Contains(SearchText));
                }

                // Newest note date first.
                var notes = await query.OrderByDescending(n => n.NoteDate).ToListAsync();
                DeliveryNotes = new ObservableCollection<EDeliveryNote>(notes);

                if (seciliId.HasValue)
                    SelectedNote = DeliveryNotes.FirstOrDefault(n => n.Id == seciliId.Value);

                // Uses the same context before it is disposed at the end of the try block.
                await LoadStatisticsAsync(context);
            }
            catch (Exception ex)
            {
                SetError($"Yukleme hatasi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Reloads when the user comes back to this page, so changes made on other pages show up.
        /// The task is not awaited, so navigation does not wait for the query.
        /// </summary>
        public override void OnNavigatedBack()
        {
            _ = TazeleAsync();
        }

        /// <summary>
        /// LoadDataAsync already catches its own exceptions and resets IsLoading. This wrapper is a
        /// further catch, so the unawaited task never ends faulted.
        /// </summary>
        private async Task TazeleAsync()
        {
            try { await LoadDataAsync(); } catch (Exception ex) { SetError("Liste tazelenirken hata: " + ex.Message); } finally { IsLoading = false; }
        }

        /// <summary>
        /// Builds one date-range query and runs four separate COUNT queries on it. For example, 10
        /// notes in the week with 3 Pending, 4 Sent and 2 Received give 10/3/4/2. A note in any
        /// other status adds only to the total.
        /// </summary>
        private async Task LoadStatisticsAsync(CyriviaDbContext context)
        {
            var notesInRange = context.EDeliveryNotes
                .Where(n => n.IsActive && n.NoteDate >= StartDate && n.NoteDate <= EndDate);

            TotalNotes = await notesInRange.CountAsync();
            PendingCount = await notesInRange.CountAsync(n => n.Status == EDeliveryNoteStatus.Pending);
            SentCount = await notesInRange.CountAsync(n => n.Status == EDeliveryNoteStatus.Sent);
            ReceivedCount = await notesInRange.CountAsync(n => n.Status == EDeliveryNoteStatus.Received);
        }

        /// <summary>
        /// Asks the despatch service for a connection test and reflects the result in IsConnected,
        /// ConnectionStatus and either the success message or the error.
        /// </summary>
        [RelayCommand]
        public async Task TestConnectionAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();
                ConnectionStatus = "Baglanti test ediliyor...";

                var result = await _despatchService.TestConnectionAsync();

                // An exception from the service is handled in the catch block and also sets
                // IsConnected to false.
                IsConnected = result.IsSuccess;
                ConnectionStatus = result.IsSuccess
                    ? "Gartevia E-Irsaliye baglantisi basarili"
                    : $"Baglanti hatasi: {result.Message}";

                if (result.IsSuccess)
                    SuccessMessage = ConnectionStatus;
                else
                    SetError(ConnectionStatus);
            }
            catch (Exception ex)
            {
                IsConnected = false;
                ConnectionStatus = $"Baglanti hatasi: {ex.Message}";
                SetError(ConnectionStatus);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Runs a plain reload. The filters are bound properties that LoadDataAsync reads.
        /// </summary>
        [RelayCommand]
        public async Task ApplyFiltersAsync()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// Restores the current week, clears type, status and text, then reloads.
        /// </summary>
        [RelayCommand]
        public async Task ClearFiltersAsync()
        {
            StartDate = Helpers.DateRangeHelper.GetStartOfWeek(DateTime.Today);
            EndDate = Helpers.DateRangeHelper.GetEndOfWeek(DateTime.Today);
            SelectedType = null;
            SelectedStatus = null;
            SearchText = string.Empty;
            await LoadDataAsync();
        }

        /// <summary>
        /// Sends the selected note to GİB through the service and, on success, marks the stored row
        /// as Sent with the envelope Id and the response status.
        /// </summary>
        [RelayCommand]
        public async Task SendNoteAsync()
        {
            if (SelectedNote == null) return;
            // Only Draft and Pending notes may be sent. Any other status stops here with an error.
            if (SelectedNote.Status != EDeliveryNoteStatus.Draft &&
                SelectedNote.Status != EDeliveryNoteStatus.Pending)
            {
                SetError("Sadece taslak veya bekleyen irsaliyeler gonderilebilir");
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                // Bağlı satış irsaliyesinin kalemleri DeliveryNoteService'teki gibi satır olarak gider.
                List<DespatchLineInput>? lines = null;
                // Lines are built only when the note is linked to a sales delivery note. Otherwise
                // null is passed and the service gets no explicit line list.
                if (SelectedNote.DeliveryNoteId.HasValue)
                {
                    using var linesContext = await _contextFactory.CreateDbContextAsync();
                    // The details are loaded first and projected in memory, because MapUnitCode
                    // and the null-conditional fallbacks are plain C# and not SQL. They are
                    // ordered by Id so the line order is stable.
                    lines = (await linesContext.DeliveryNoteDetails.AsNoTracking()
                        .Include(d => d.Product).Include(d => d.Unit)
                        .Where(d => d.DeliveryNoteId == SelectedNote.DeliveryNoteId.Value)
                        .OrderBy(d => d.Id).ToListAsync())
                        .Select(d => new DespatchLineInput
                        {
                            ProductName = d.Product?.ProductName ?? "Ürün",
                            Quantity = d.QuantityShipped,
                            UnitCode = DespatchLineInput.MapUnitCode(d.Unit?.UnitCode, d.Unit?.UnitName),
                            SellerProductCode = d.Product?.ProductCode,
                            Note = string.IsNullOrWhiteSpace(d.LotNumber) ? null : $"Lot: {d.LotNumber}"
                        }).ToList();
                }

                // SelectedNote itself is not changed. The stored row is updated below and the
                // change reaches the screen through the reload.
                var result = await _despatchService.SendDespatchAsync(SelectedNote, lines);

                // Success alone is not enough: without result data there is no envelope Id, so
                // this path is also treated as a failure.
                if (result.IsSuccess && result.Data != null)
                {
                    using var context = await _contextFactory.CreateDbContextAsync();
                    // FindAsync looks up the row by primary key in this new context. If the row is
                    // gone, nothing is saved but the success message is still shown.
                    var note = await context.EDeliveryNotes.FindAsync(SelectedNote.Id);
                    if (note != null)
                    {
                        note.Status = EDeliveryNoteStatus.Sent;
                        note.SendDate = DateTime.Now;
                        note.GIBEnvelopeId = result.Data.EnvelopeId;
                        note.GIBResponse = result.Data.Status;
                        note.ModifiedDate = DateTime.Now;
                        await context.SaveChangesAsync();
                    }

                    SuccessMessage = $"E-Irsaliye basariyla gonderildi. Zarf ID: {result.Data.EnvelopeId}";
                    await LoadDataAsync();
                }
                else
                {
                    SetError($"Gonderme hatasi: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                SetError($"Gonderme hatasi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Fetches the current GİB status of the selected note and copies the response fields onto
        /// the stored row.
        /// </summary>
        [RelayCommand]
        public async Task QueryStatusAsync()
        {
            if (SelectedNote == null) return;

            try
            {
                IsLoading = true;
                ClearError();

                ServiceResult<EDespatchStatusResult> result;
                // Outgoing notes are queried in the outbox and every other type in the inbox.
                if (SelectedNote.Type == EDeliveryNoteType.Outgoing)
                {
                    result = await _despatchService.QueryOutboxStatusAsync(SelectedNote.UUID);
                }
                else
                {
                    result = await _despatchService.QueryInboxStatusAsync(SelectedNote.UUID);
                }

                if (result.IsSuccess && result.Data != null)
                {
                    using var context = await _contextFactory.CreateDbContextAsync();
                    var note = await context.EDeliveryNotes.FindAsync(SelectedNote.Id);
                    if (note != null)
                    {
                        note.GIBResponse = result.Data.Status;
                        note.GIBResponseCode = result.Data.GibResponseCode;
                        note.ResponseDate = result.Data.ResponseDate;

                        // Status becomes Received when StatusCode is 200 or the status text is
                        // KABUL. Any other answer updates the response fields but keeps the
                        // current status.
                        if (result.Data.StatusCode == 200 || result.Data.Status == "KABUL")
                            note.Status = EDeliveryNoteStatus.Received;

                        note.ModifiedDate = DateTime.Now;
                        await context.SaveChangesAsync();
                    }

                    SuccessMessage = $"Durum: {result.Data.Status} - {result.Data.StatusDescription}";
                    await LoadDataAsync();
                }
                else
                {
                    SetError($"Sorgulama hatasi: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                SetError($"Sorgulama hatasi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Sends an acceptance for an incoming note, then marks it Received with response KABUL and
        /// writes an audit entry in the same save.
        /// </summary>
        [RelayCommand]
        public async Task AcceptNoteAsync()
        {
            if (SelectedNote == null) return;
            // Acceptance applies only to notes of type Incoming.
            if (SelectedNote.Type != EDeliveryNoteType.Incoming)
            {
                SetError("Sadece gelen irsaliyeler kabul edilebilir");
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                var result = await _despatchService.AcceptDespatchAsync(SelectedNote.UUID);

                if (result.IsSuccess)
                {
                    using var context = await _contextFactory.CreateDbContextAsync();
                    var note = await context.EDeliveryNotes.FindAsync(SelectedNote.Id);
                    if (note != null)
                    {
                        note.Status = EDeliveryNoteStatus.Received;
                        note.GIBResponse = "KABUL";
                        note.ResponseDate = DateTime.Now;
                        note.ModifiedDate = DateTime.Now;

                        // Ucuncu taraf/gelen e-belge KABUL aksiyonu: izlenir (sistem ici kayit oku degildir — denetim kaydi yazilir).
                        context.Denetle("eBelge", "Approve", "EDeliveryNote", note.Id,
                            $"Gelen e-İrsaliye GİB KABUL edildi: {note.NoteNumber} — {note.PartnerName}",
                            note.NoteNumber, "WARN");

                        // The audit entry is saved in the same SaveChangesAsync as the status
                        // change.
                        await context.SaveChangesAsync();
                    }

                    SuccessMessage = "E-Irsaliye kabul edildi";
                    await LoadDataAsync();
                }
                else
                {
                    SetError($"Kabul hatasi: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                SetError($"Kabul hatasi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Asks for a reason, sends a rejection for an incoming note, then marks it Cancelled with
        /// response RED and keeps the reason in Notes.
        /// </summary>
        [RelayCommand]
        public async Task RejectNoteAsync()
        {
            if (SelectedNote == null) return;
            if (SelectedNote.Type != EDeliveryNoteType.Incoming)
            {
                SetError("Sadece gelen irsaliyeler reddedilebilir");
                return;
            }

            // The input box runs before the try block and before IsLoading is set, so the UI
            // thread waits here for the user.
            var reason = Microsoft.VisualBasic.Interaction.InputBox(
                "Reddetme nedenini giriniz:", "E-Irsaliye Reddi", "");
            // Cancelling the input box returns an empty string, so it is handled the same as
            // entering no reason.
            if (string.IsNullOrWhiteSpace(reason))
            {
                SetError("Reddetme nedeni girilmelidir");
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                var result = await _despatchService.RejectDespatchAsync(SelectedNote.UUID, reason);

                if (result.IsSuccess)
                {
                    using var context = await _contextFactory.CreateDbContextAsync();
                    var note = await context.EDeliveryNotes.FindAsync(SelectedNote.Id);
                    if (note != null)
                    {
                        note.Status = EDeliveryNoteStatus.Cancelled;
                        note.GIBResponse = "RED";
                        note.ResponseDate = DateTime.Now;
                        // Notes is overwritten, not appended to, so any earlier text in it is
                        // replaced.
                        note.Notes = $"Red nedeni: {reason}";
                        note.ModifiedDate = DateTime.Now;

                        // Ucuncu taraf/gelen e-belge RED aksiyonu: izlenir (sistem ici kayit oku degildir — denetim kaydi yazilir).
                        context.Denetle("eBelge", "Reject", "EDeliveryNote", note.Id,
                            $"Gelen e-İrsaliye GİB RED edildi: {note.NoteNumber} — {note.PartnerName}. Neden: {reason}",
                            note.NoteNumber, "WARN");

                        await context.SaveChangesAsync();
                    }

                    SuccessMessage = "E-Irsaliye reddedildi";
                    await LoadDataAsync();
                }
                else
                {
                    SetError($"Reddetme hatasi: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                SetError($"Reddetme hatasi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// After a Yes/No confirmation, marks the note Cancelled in the local database only. No
        /// despatch service call is made here.
        /// </summary>
        [RelayCommand]
        public async Task CancelNoteAsync()
        {
            if (SelectedNote == null) return;

            var result = System.Windows.MessageBox.Show(
                $"{SelectedNote.UUID} numarali e-irsaliyeyi iptal etmek istediginize emin misiniz?",
                "Iptal Onay",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, leaves the note unchanged.
            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;
                ClearError();

                using var context = await _contextFactory.CreateDbContextAsync();
                var note = await context.EDeliveryNotes.FindAsync(SelectedNote.Id);
                if (note != null)
                {
                    note.Status = EDeliveryNoteStatus.Cancelled;
                    note.ModifiedDate = DateTime.Now;
                    await context.SaveChangesAsync();
                }

                SuccessMessage = "E-Irsaliye iptal edildi";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Iptal hatasi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Opens the note's PDF with the default shell handler. A PDF file already saved locally is
        /// used first, and otherwise the PDF is downloaded and its path is stored.
        /// </summary>
        [RelayCommand]
        public async Task ViewPDFAsync()
        {
            if (SelectedNote == null)
            {
                SetError("Lutfen bir irsaliye seciniz");
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                // A stored path whose file was deleted is ignored and the PDF is fetched again.
                if (!string.IsNullOrEmpty(SelectedNote.PDFPath) && System.IO.File.Exists(SelectedNote.PDFPath))
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(SelectedNote.PDFPath) { UseShellExecute = true });
                    // This return is inside try, so the finally block still resets IsLoading.
                    return;
                }

                // The service needs the direction to know whether to fetch an incoming or an
                // outgoing PDF.
                var isIncoming = SelectedNote.Type == EDeliveryNoteType.Incoming;
                var result = await _despatchService.GetDespatchPdfAsync(SelectedNote.UUID, isIncoming);

                if (result.IsSuccess && result.Data != null)
                {
                    // The file name depends only on the UUID, so fetching the same note again
                    // overwrites the earlier temp file.
                    var tempPath = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), $"EIrsaliye_{SelectedNote.UUID}.pdf");
                    await System.IO.File.WriteAllBytesAsync(tempPath, result.Data);
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });

                    // Saving the temp path lets later calls open the local file without fetching
                    // it again, as long as the file still exists.
                    using var context = await _contextFactory.CreateDbContextAsync();
                    var note = await context.EDeliveryNotes.FindAsync(SelectedNote.Id);
                    if (note != null)
                    {
                        note.PDFPath = tempPath;
                        note.ModifiedDate = DateTime.Now;
                        await context.SaveChangesAsync();
                    }
                }
                else
                {
                    SetError($"PDF alinamadi: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                SetError($"PDF acilamadi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        // ==================== GELEN E-IRSALIYE CEKME ====================

        [RelayCommand]
        public async Task FetchInboxAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                // The date range comes from the filter. 0 and 100 are fixed arguments of the
                // service call.
                var result = await _despatchService.GetInboxDespatchesAsync(
                    StartDate, EndDate, 0, 100);

                if (result.IsSuccess && result.Data != null)
                {
                    // Shows how many were found. If new rows are saved, this message is replaced
                    // below.
                    SuccessMessage = $"{result.Data.Count} adet gelen irsaliye bulundu";

                    using var context = await _contextFactory.CreateDbContextAsync();
                    int newCount = 0;

                    // UUIDs of active notes are loaded once into memory and each incoming item is
                    // checked against this list.
                    var existingUuids = await context.EDeliveryNotes
                        .Where(n => n.IsActive)
                        .Select(n => n.UUID)
                        .ToListAsync();

                    foreach (var despatch in result.Data)
                    {
                        // Items without a UUID are skipped.
                        if (despatch.Uuid != null && !existingUuids.Contains(despatch.Uuid))
                        {
                            var note = new EDeliveryNote
                            {
                                UUID = despatch.Uuid,
                                NoteNumber = despatch.DespatchNumber,
                                Type = EDeliveryNoteType.Incoming,
                                Status = EDeliveryNoteStatus.Pending,
                                PartnerVKN = despatch.TargetVknTckn ?? "",
                                PartnerName = despatch.TargetTitle ?? "",
                                NoteDate = despatch.DespatchDate ?? DateTime.Now,
                                VehiclePlate = despatch.VehiclePlate,
                                DriverName = despatch.DriverName,
                                GIBEnvelopeId = despatch.EnvelopeId,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            context.EDeliveryNotes.Add(note);
                            newCount++;
                        }
                    }

                    // SaveChangesAsync runs only when something was added. For example, 5 found
                    // with 2 new gives the message that 2 new notes were saved. 5 found with 0 new
                    // keeps the found message.
                    if (newCount > 0)
                    {
                        await context.SaveChangesAsync();
                        SuccessMessage = $"{newCount} yeni gelen irsaliye kaydedildi";
                    }

                    await LoadDataAsync();
                }
                else
                {
                    SetError($"Gelen irsaliyeler alinamadi: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                SetError($"Gelen irsaliyeler alinamadi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Lists outgoing despatches for the date range and reports how many there are. The result
        /// is not written to the database. The local list is only reloaded.
        /// </summary>
        [RelayCommand]
        public async Task FetchOutboxAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                var result = await _despatchService.GetOutboxDespatchesAsync(
                    StartDate, EndDate, 0, 100);

                if (result.IsSuccess && result.Data != null)
                {
                    SuccessMessage = $"{result.Data.Count} adet giden irsaliye bulundu";
                    await LoadDataAsync();
                }
                else
                {
                    SetError($"Giden irsaliyeler alinamadi: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                SetError($"Giden irsaliyeler alinamadi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Asks for a VKN/TCKN and reports whether the service knows it as an e-despatch user.
        /// </summary>
        [RelayCommand]
        public async Task CheckVknAsync()
        {
            var vkn = Microsoft.VisualBasic.Interaction.InputBox(
                "E-Irsaliye kullanicisi kontrolu icin VKN/TCKN giriniz:",
                "VKN Kontrol", "");
            // A blank entry or a cancelled box ends the command without a message.
            if (string.IsNullOrWhiteSpace(vkn)) return;

            try
            {
                IsLoading = true;
                ClearError();

                var result = await _despatchService.IsEDespatchUserAsync(vkn);

                // result.Data is the yes/no answer. It is read only when the call succeeded.
                if (result.IsSuccess)
                {
                    var isUser = result.Data;
                    SuccessMessage = isUser
                        ? $"{vkn} E-Irsaliye kullanicisidir"
                        : $"{vkn} E-Irsaliye kullanicisi DEGILDIR";
                }
                else
                {
                    SetError($"Kontrol hatasi: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                SetError($"Kontrol hatasi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        // ==================== IRSALIYEYEN ICERI AKTAR ====================

        [RelayCommand]
        private async Task ImportSelectedDespatchAsync()
        {
            if (SelectedNote == null)
            {
                SetError("Lütfen bir irsaliye seçiniz!");
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                // The UUID is copied now because it is also the key used by the import check and
                // the line fetch.
                string uuid = SelectedNote.UUID;

                // Zaten aktarilmis mi kontrol
                var alreadyImported = await _importService.IsDespatchImportedAsync(uuid);
                if (alreadyImported)
                {
                    // This return is inside try, so IsLoading is still reset by finally.
                    SetError("Bu irsaliye daha önce sisteme aktarılmış!");
                    return;
                }

                // Tedarikci bilgisi
                ImportSupplierName = SelectedNote.PartnerName;
                ImportNoteNumber = SelectedNote.NoteNumber;
                ImportNoteDate = SelectedNote.NoteDate.ToString("dd.MM.yyyy");

                using (var context = await _contextFactory.CreateDbContextAsync())
                {
                    // Depoları yükle
                    var warehouseList = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                        .Where(w => w.IsActive && !w.IsDeleted)
                        .OrderBy(w => w.WarehouseName)
                        .Select(w => new WarehouseSelectItem { Id = w.Id, Name = w.WarehouseName })
                        .AsNoTracking()
                        .ToListAsync();

                    Warehouses.Clear();
                    foreach (var warehouse in warehouseList)
                        Warehouses.Add(warehouse);

                    // The first warehouse in name order is selected by default. With no warehouses
                    // SelectedWarehouseId keeps its current value.
                    if (warehouseList.Count > 0)
                        SelectedWarehouseId = warehouseList[0].Id;

                    // Tedarikci bul (VKN ile)
                    int? supplierId = null;
                    if (!string.IsNullOrEmpty(SelectedNote.PartnerVKN))
                    {
                        // The supplier must have the same tax number and be active. With no match
                        // supplierId stays null, and product matching runs without a supplier.
                        var supplier = await context.BusinessPartners
                            .FirstOrDefaultAsync(bp => bp.TaxNumber == SelectedNote.PartnerVKN && bp.IsActive);
                        if (supplier != null)
                            supplierId = supplier.Id;
                    }

                    // Kalemleri API'den cek
                    var linesResult = await _despatchService.GetInboxDespatchLinesAsync(uuid);
                    // A failed line fetch is treated the same as an empty one instead of stopping
                    // the import.
                    var despatchLines = linesResult.IsSuccess && linesResult.Data != null
                        ? linesResult.Data
                        : new List<IncomingLineItem>();

                    // Eger kalem yoksa, bilgi amacli satir ekle
                    if (despatchLines.Count == 0)
                    {
                        despatchLines.Add(new IncomingLineItem
                        {
                            LineNumber = 1,
                            ProductName = $"İrsaliye: {SelectedNote.NoteNumber} (Kalem detayı alınamadı)",
                            Quantity = 0,
                            UnitCode = "C62"
                        });
                    }

                    // Urun eslestirme
                    var matchResults = await _importService.MatchProductsAsync(despatchLines, supplierId);

                    ImportLines.Clear();
                    foreach (var m in matchResults)
                    {
                        // Copies each match result into an editable row. IsMatched is true exactly
                        // when a product Id came back.
                        var vm = new ProductMatchLineVM
                        {
                            LineNumber = m.LineNumber,
                            SupplierProductCode = m.SourceLine.SellerProductCode ?? "",
                            ProductName = m.SourceLine.ProductName,
                            Quantity = m.SourceLine.Quantity,
                            UnitCode = m.SourceLine.UnitCode,
                            UnitPrice = m.SourceLine.UnitPrice,
                            LineTotal = m.SourceLine.LineTotal,
                            MatchedProductId = m.MatchedProductId,
                            MatchedProductCode = m.MatchedProductCode,
                            MatchedProductName = m.MatchedProductName,
                            MatchType = m.MatchType == ProductMatchType.Auto ? "Otomatik"
                                : m.MatchType == ProductMatchType.Manual ? "Manuel"
                                : "Eşleşmedi",
                            IsMatched = m.MatchedProductId.HasValue
                        };
                        ImportLines.Add(vm);
                    }

                    UpdateImportMatchCounts();
                    // The red message tells the user early that ConfirmDespatchImportAsync will
                    // refuse to import without a supplier.
                    ImportStatusMessage = supplierId.HasValue
                        ? $"Satıcı eşleşti: {SelectedNote.PartnerName}"
                        : "Satıcı VKN ile eşleştirilemedi!";
                    ImportStatusColor = supplierId.HasValue ? "#43A047" : "#E53935";
                    ImportIsProcessing = false;
                    IsImportModalOpen = true;
                }
            }
            catch (Exception ex)
            {
                SetError($"İçeri aktarma hatası: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Closes the modal and the search panel. ImportLines and the other import fields are kept
        /// until the next import fills them again.
        /// </summary>
        [RelayCommand]
        private void CancelDespatchImport()
        {
            IsImportModalOpen = false;
            IsProductSearchOpen = false;
        }

        /// <summary>
        /// Second step of the import. It sends the matched rows with the resolved supplier and
        /// warehouse to the import service, and handles the over-receipt case by asking the user
        /// and retrying.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmDespatchImportAsync()
        {
            try
            {
                ImportIsProcessing = true;
                ImportStatusMessage = "Aktarılıyor...";
                ImportStatusColor = "#1E88E5";

                // This return happens after ImportIsProcessing was set, and finally resets it.
                if (SelectedNote == null) return;
                string uuid = SelectedNote.UUID;

                // Eslestirilmis satirlari sec
                var matchedLines = ImportLines
                    .Where(l => l.IsMatched && l.MatchedProductId.HasValue)
                    .Select(l => new CYRIVIA.Infrastructure.Services.Gartevia.ProductMatchResult
                    {
                        LineNumber = l.LineNumber,
                        SourceLine = new IncomingLineItem
                        {
                            LineNumber = l.LineNumber,
                            ProductName = l.ProductName,
                            Quantity = l.Quantity,
                            UnitCode = l.UnitCode,
                            SellerProductCode = l.SupplierProductCode
                        },
                        MatchedProductId = l.MatchedProductId,
                        MatchedProductCode = l.MatchedProductCode
                    })
                    .ToList();

                // Tedarikci cozumle
                int supplierId = 0;
                // The supplier is looked up again by VKN and does not reuse the lookup made when
                // the modal opened. Zero means no active supplier was found.
                if (!string.IsNullOrEmpty(SelectedNote.PartnerVKN))
                {
                    using var context = await _contextFactory.CreateDbContextAsync();
                    var supplier = await context.BusinessPartners
                        .FirstOrDefaultAsync(bp => bp.TaxNumber == SelectedNote.PartnerVKN && bp.IsActive);
                    if (supplier != null)
                        supplierId = supplier.Id;
                }

                if (supplierId == 0)
                {
                    ImportStatusMessage = "Satıcı VKN ile eşleştirilemedi!";
                    ImportStatusColor = "#E53935";
                    ImportIsProcessing = false;
                    return;
                }

                if (SelectedWarehouseId == 0)
                {
                    ImportStatusMessage = "Lütfen bir depo seçiniz!";
                    ImportStatusColor = "#E53935";
                    ImportIsProcessing = false;
                    return;
                }

                // The note number falls back to an empty string when it is null.
                var result = await _importService.ImportEDespatchAsync(
                    uuid,
                    matchedLines,
                    supplierId,
                    SelectedWarehouseId,
                    SelectedNote.NoteNumber ?? "",
                    SelectedNote.NoteDate);
                // Sipariş miktarı aşılırsa kullanıcıya Fazla Alım seçeneği sorulur.
                if (!result.IsSuccess && (result.ErrorMessage ?? "").StartsWith("OVER_RECEIPT|", StringComparison.Ordinal))
                {
                    var act = Views.Dialogs.OverReceiptDialog.Sor(result.ErrorMessage!.Substring("OVER_RECEIPT|".Length));
                    // A null choice means the user cancelled. The import is then abandoned with a
                    // red message and no second call is made.
                    if (!act.HasValue)
                    {
                        ImportStatusMessage = "Aktarım iptal edildi — sipariş miktarı aşılıyordu.";
                        ImportStatusColor = "#E53935";
                        return;
                    }
                    // The import runs again with the same arguments plus the user's chosen action.
                    // Its result replaces the first one.
                    result = await _importService.ImportEDespatchAsync(
                        uuid, matchedLines, supplierId, SelectedWarehouseId,
                        SelectedNote.NoteNumber ?? "", SelectedNote.NoteDate,
                        overReceiptAction: act.Value);
                }

                if (result.IsSuccess)
                {
                    // On success result.Data is shown as the goods receipt Id.
                    ImportStatusMessage = $"Başarıyla aktarıldı! Mal Kabul ID: {result.Data}";
                    ImportStatusColor = "#43A047";
                }
                else
                {
                    ImportStatusMessage = result.ErrorMessage ?? "Aktarım hatası!";
                    ImportStatusColor = "#E53935";
                }
            }
            catch (Exception ex)
            {
                ImportStatusMessage = $"Hata: {ex.Message}";
                ImportStatusColor = "#E53935";
            }
            finally
            {
                ImportIsProcessing = false;
            }
        }

        // ==================== ITEM DUZELTME (Urun Arama) ====================

        [RelayCommand]
        private async Task OpenDespatchProductSearchAsync(ProductMatchLineVM line)
        {
            if (line is null) return;
            SelectedImportLine = line;
            ProductSearchResults.Clear();
            // Both names may be null, so the text falls back to an empty string and is trimmed.
            ProductSearchText = (line.MatchedProductName ?? line.ProductName ?? "").Trim();
            IsProductSearchOpen = true;
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();
                // The panel opens before this await, so it shows an empty list until the
                // suggestions arrive.
                foreach (var r in await Helpers.ProductMatchSearch.AcilisDolgusuAsync(context, line.Candidates, line.SupplierProductCode, line.ProductName)) ProductSearchResults.Add(r);
            }
            catch (Exception ex) { SetError("Ürün önerileri yüklenemedi: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Runs a free-text product search, passing the current row's supplier code and name to the
        /// helper together with the text.
        /// </summary>
        [RelayCommand]
        private async Task SearchDespatchProductsAsync()
        {
            // A blank search does nothing, and the earlier results stay in place.
            if (string.IsNullOrWhiteSpace(ProductSearchText)) return;
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();
                var results = await Helpers.ProductMatchSearch.AraAsync(context, ProductSearchText, SelectedImportLine?.SupplierProductCode, SelectedImportLine?.ProductName);
                ProductSearchResults.Clear();
                foreach (var r in results) ProductSearchResults.Add(r);
            }
            catch (Exception ex)
            {
                SetError($"Ürün araması başarısız: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Assigns the chosen product to the row being edited, marks the match as manual and to be
        /// remembered, recounts and closes the panel.
        /// </summary>
        [RelayCommand]
        private void AssignDespatchProduct(ProductSearchItem product)
        {
            // Without a row being edited there is nothing to assign to, so the click is ignored.
            if (product == null || SelectedImportLine == null) return;
            SelectedImportLine.MatchedProductId = product.Id;
            SelectedImportLine.MatchedProductCode = product.ProductCode;
            SelectedImportLine.MatchedProductName = product.ProductName;
            SelectedImportLine.MatchType = "Manuel";
            SelectedImportLine.IsMatched = true;
            SelectedImportLine.RememberMatch = true;
            UpdateImportMatchCounts();
            IsProductSearchOpen = false;
        }

        /// <summary>
        /// Every row is counted in exactly one of the two totals, so together they always equal
        /// ImportLines.Count. For example, 7 rows with 5 matched give 5 and 2.
        /// </summary>
        private void UpdateImportMatchCounts()
        {
            MatchedCount = ImportLines.Count(l => l.IsMatched);
            UnmatchedCount = ImportLines.Count(l => !l.IsMatched);
        }
    }
}
