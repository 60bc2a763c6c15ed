/*
 * Lists e-invoices stored in the local database for a date range, lets the user filter them, and
 * sends, queries, cancels and opens them through IEInvoiceService. Each database operation opens
 * its own short-lived context from the factory, so no entity instance is kept between operations.
 * Every command that changes a record saves the change, writes an EDocumentLog row in the same
 * context, and then calls LoadDataAsync so the grid and counters are rebuilt from the database.
 * Commands share IsLoading, the error state from the base class and SuccessMessage as their
 * feedback channel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class EInvoicesViewModel : PageViewModel
{
    /// <summary>
    /// Produces a new CyriviaDbContext per operation; each method disposes its context with await
    /// using before returning.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Remote e-invoice operations go through this service; its results expose IsSuccess, Message
    /// and Data, and the code reads Data only after IsSuccess is true.
    /// </summary>
    private readonly IEInvoiceService _eInvoiceService;

    /// <summary>
    /// Permission code this page reports through the base class override.
    /// </summary>
    public override string RequiredPermissionCode => "INT.EINVOICE.VIEW";

    /// <summary>
    /// The toolkit generates a public Invoices property with change notification; LoadDataAsync
    /// swaps in a whole new collection instead of editing this one.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<EInvoice> _invoices = new();

    /// <summary>
    /// Target of the send, query, cancel and PDF commands; each of them returns early or reports an
    /// error when it is null.
    /// </summary>
    [ObservableProperty]
    private EInvoice? _selectedInvoice;

    /// <summary>
    /// Free-text search applied in LoadDataAsync to invoice number, UUID, partner VKN and partner
    /// name.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Status text shown to the user, set both for progress ("sorgulanıyor") and for completed
    /// actions.
    /// </summary>
    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// Set only by TestConnectionAsync; no other command updates it.
    /// </summary>
    [ObservableProperty]
    private bool _isConnected;

    /// <summary>
    /// Connection text that TestConnectionAsync overwrites in stages: testing, then success or
    /// error, then success with the system date.
    /// </summary>
    [ObservableProperty]
    private string? _connectionStatus;

    // Filtreler
    [ObservableProperty]
    private DateTime _startDate = CYRIVIA.Desktop.Helpers.DateRangeHelper.GetStartOfWeek(DateTime.Today);

    /// <summary>
    /// Together with StartDate, defaults to the week containing today as computed by
    /// DateRangeHelper; ClearFiltersAsync restores the same defaults.
    /// </summary>
    [ObservableProperty]
    private DateTime _endDate = CYRIVIA.Desktop.Helpers.DateRangeHelper.GetEndOfWeek(DateTime.Today);

    /// <summary>
    /// A null value means "all types"; the filter is added only when HasValue is true.
    /// </summary>
    [ObservableProperty]
    private EInvoiceType? _selectedType;

    /// <summary>
    /// Null means no status filter.
    /// </summary>
    [ObservableProperty]
    private EInvoiceStatus? _selectedStatus;

    /// <summary>
    /// Null means both incoming and outgoing invoices.
    /// </summary>
    [ObservableProperty]
    private EInvoiceDirection? _selectedDirection;

    // Sayaçlar
    [ObservableProperty]
    private int _totalInvoices;

    /// <summary>
    /// Counters are filled by LoadStatisticsAsync from the date range only, so they ignore the
    /// type, status, direction and search filters applied to the list.
    /// </summary>
    [ObservableProperty]
    private int _pendingCount;

    /// <summary>
    /// Counts both Sent and Approved invoices.
    /// </summary>
    [ObservableProperty]
    private int _sentCount;

    /// <summary>
    /// Sum of GrandTotal over the same date range.
    /// </summary>
    [ObservableProperty]
    private decimal _totalAmount;

    // VKN sorgu
    [ObservableProperty]
    private string _vknToCheck = string.Empty;

    /// <summary>
    /// Result text of CheckVknAsync; that command writes its errors here and does not use SetError.
    /// </summary>
    [ObservableProperty]
    private string? _vknCheckResult;

    // Combobox seçenekleri
    public Array TypeOptions => Enum.GetValues(typeof(EInvoiceType));
    /// <summary>
    /// Enum.GetValues builds a new array on every get, listing all values of the enum for the combo
    /// box.
    /// </summary>
    public Array StatusOptions => Enum.GetValues(typeof(EInvoiceStatus));
    /// <summary>
    /// Same pattern as the other option lists, for the direction combo box.
    /// </summary>
    public Array DirectionOptions => Enum.GetValues(typeof(EInvoiceDirection));

    /// <summary>
    /// Passes three fixed strings to the PageViewModel base constructor and stores the injected
    /// dependencies.
    /// </summary>
    public EInvoicesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IEInvoiceService eInvoiceService)
        : base("E-Fatura", "Gartevia E-Fatura Entegrasyonu", "FileDocument")
    {
        _contextFactory = contextFactory;
        _eInvoiceService = eInvoiceService;
    }

    /// <summary>
    /// The toolkit generates LoadDataCommand from this method, dropping the Async suffix; the same
    /// naming applies to the other commands.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            // Commands that call LoadDataAsync at their end see IsLoading set back to false by its
            // finally before their own finally runs.
            IsLoading = true;
            ClearError();

            // The selection's Id is captured before the collection is replaced, because the new
            // list holds new entity instances and the old reference cannot match any of them.
            var seciliId = SelectedInvoice?.Id;

            // Both the list query and the statistics use this context, so they run against the
            // same connection.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // The base query keeps active invoices whose InvoiceDate falls between StartDate and
            // EndDate, both ends inclusive; the optional filters below narrow it with AND.
            var query = context.EInvoices
                .Where(i => i.IsActive &&
                           i.InvoiceDate >= StartDate &&
                           i.InvoiceDate <= EndDate)
                .AsQueryable();

            // Yön filtresi (Gelen/Giden)
            if (SelectedDirection.HasValue)
                query = query.Where(i => i.Direction == SelectedDirection.Value);

            // Tip filtresi
            if (SelectedType.HasValue)
                query = query.Where(i => i.Type == SelectedType.Value);

            // Durum filtresi
            if (SelectedStatus.HasValue)
                query = query.Where(i => i.Status == SelectedStatus.Value);

            // Arama
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The search text is lowercased once; invoice number, UUID and partner name are
                // lowercased in the query, but PartnerVKN is compared as stored. For example,
                // "abc" matches invoice number "ABC-1".
                var search = SearchText.ToLowerInvariant();
                // Any one of the four fields containing the text is enough for a match.
                query = query.Where(i =>
                    i.InvoiceNumber.ToLower().Contains(search) ||
                    i.UUID.ToLower().Contains(search) ||
                    i.PartnerVKN.Contains(search) ||
                    i.PartnerName.ToLower().Contains(search));
            }

            // Newest invoice date first, ties broken by descending invoice number, and at most 500
            // rows are loaded.
            var results = await query
                .OrderByDescending(i => i.InvoiceDate)
                .ThenByDescending(i => i.InvoiceNumber)
                .Take(500)
                .ToListAsync();

            // GİB sorgusu yapmadan veritabanından direkt yükle
            Invoices = new ObservableCollection<EInvoice>(results);

            // If the previously selected invoice is no longer in the filtered result,
            // FirstOrDefault returns null and the selection is cleared.
            if (seciliId.HasValue)
                SelectedInvoice = Invoices.FirstOrDefault(i => i.Id == seciliId.Value);

            // Statistics are loaded only after the list succeeds; an exception in either lands in
            // the catch below.
            await LoadStatisticsAsync(context);
        }
        catch (Exception ex)
        {
            // Errors are shown through SetError and never rethrown, so callers awaiting this
            // method continue normally.
            SetError($"Liste tazelenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Called when the user returns to this page; the list reloads so changes made elsewhere show
    /// up.
    /// </summary>
    public override void OnNavigatedBack()
    {
        // The task is discarded so navigation is not blocked; TazeleAsync handles its own
        // exceptions so none are lost unobserved.
        _ = TazeleAsync();
    }

    /// <summary>
    /// Wrapper for a fire-and-forget reload that records any exception escaping LoadDataAsync and
    /// clears IsLoading in every case.
    /// </summary>
    private async Task TazeleAsync()
    {
        try { await LoadDataAsync(); }
        catch (Exception ex) { SetError($"Liste tazelenirken hata: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Runs four separate aggregate queries on the shared, not yet executed date-range query.
    /// </summary>
    private async Task LoadStatisticsAsync(CyriviaDbContext context)
    {
        // IQueryable is reused; each CountAsync or SumAsync below sends its own database query.
        var invoicesInRange = context.EInvoices
            .Where(i => i.IsActive &&
                       i.InvoiceDate >= StartDate &&
                       i.InvoiceDate <= EndDate);

        // For example, 10 invoices in range, 3 Pending, 4 Sent and 2 Approved give TotalInvoices
        // 10, PendingCount 3 and SentCount 6.
        TotalInvoices = await invoicesInRange.CountAsync();
        PendingCount = await invoicesInRange.CountAsync(i => i.Status == EInvoiceStatus.Pending);
        SentCount = await invoicesInRange.CountAsync(i => i.Status == EInvoiceStatus.Sent || i.Status == EInvoiceStatus.Approved);
        // Sums GrandTotal of all active invoices in the date range, whatever their status or
        // direction.
        TotalAmount = await invoicesInRange.SumAsync(i => i.GrandTotal);
    }

    /// <summary>
    /// Checks the service connection and, when it works, also asks for the remote system date.
    /// </summary>
    [RelayCommand]
    public async Task TestConnectionAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // Shown while the service call is pending; overwritten by every outcome below.
            ConnectionStatus = "Bağlantı test ediliyor...";

            // A failed result sets IsConnected false; a thrown exception is handled in the catch
            // and does the same.
            var result = await _eInvoiceService.TestConnectionAsync();

            IsConnected = result.IsSuccess;
            ConnectionStatus = result.IsSuccess
                ? "Gartevia bağlantısı başarılı"
                : $"Bağlantı hatası: {result.Message}";

            // Sistem tarihini de kontrol et
            if (result.IsSuccess)
            {
                // The date query runs only after a successful connection test; if it fails, the
                // plain success text from above remains.
                var dateResult = await _eInvoiceService.GetSystemDateAsync();
                if (dateResult.IsSuccess)
                {
                    // The date is formatted as day.month.year hours:minutes, for example
                    // 05.03.2024 14:30.
                    ConnectionStatus = $"Bağlantı başarılı - Sistem tarihi: {dateResult.Data:dd.MM.yyyy HH:mm}";
                }

                // SuccessMessage is set whether or not the date query succeeded.
                SuccessMessage = "Gartevia bağlantısı başarılı!";
            }
            else
            {
                // A null Message falls back to a fixed text.
                SetError(result.Message ?? "Bağlantı kurulamadı");
            }
        }
        catch (Exception ex)
        {
            // An exception counts as not connected and updates both the status text and the error.
            IsConnected = false;
            ConnectionStatus = $"Bağlantı hatası: {ex.Message}";
            SetError($"Bağlantı test hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Filters are read directly by LoadDataAsync, so applying them only means reloading.
    /// </summary>
    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        await LoadDataAsync();
    }

    /// <summary>
    /// Resets every filter to its default and reloads once at the end.
    /// </summary>
    [RelayCommand]
    public async Task ClearFiltersAsync()
    {
        // Setting the date properties raises change notifications but no reload; only the
        // LoadDataAsync call below queries the database.
        StartDate = CYRIVIA.Desktop.Helpers.DateRangeHelper.GetStartOfWeek(DateTime.Today);
        EndDate = CYRIVIA.Desktop.Helpers.DateRangeHelper.GetEndOfWeek(DateTime.Today);
        SelectedType = null;
        SelectedStatus = null;
        SelectedDirection = null;
        SearchText = string.Empty;
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task SendInvoiceAsync()
    {
        // Without a selection the command does nothing, with no message.
        if (SelectedInvoice == null) return;

        // The confirmation dialog appears before IsLoading is set; answering No returns without
        // touching the database.
        if (System.Windows.MessageBox.Show(
            $"'{SelectedInvoice.InvoiceNumber}' numaralı faturayı Gartevia'a göndermek istediğinize emin misiniz?",
            "E-Fatura Gönder",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            // The entity held in SelectedInvoice is passed to the service as is.
            var result = await _eInvoiceService.SendInvoiceAsync(SelectedInvoice);

            // Success requires both IsSuccess and non-null Data, because the update below reads
            // EnvelopeId and Status from Data.
            if (result.IsSuccess && result.Data != null)
            {
                // A new context is used because SelectedInvoice came from a context that is
                // already disposed; FindAsync loads a tracked copy by Id.
                await using var context = await _contextFactory.CreateDbContextAsync();
                // If the row no longer exists, nothing is updated or logged, but the success
                // message and reload still happen.
                var invoice = await context.EInvoices.FindAsync(SelectedInvoice.Id);

                if (invoice != null)
                {
                    // After a successful send the local status is always Sent, whatever status
                    // text the service returned; that text is kept in GIBResponse.
                    invoice.Status = EInvoiceStatus.Sent;
                    invoice.SendDate = DateTime.Now;
                    invoice.GIBEnvelopeId = result.Data.EnvelopeId;
                    invoice.GIBResponse = result.Data.Status;
                    // A null StatusCode leaves GIBResponseCode null.
                    invoice.GIBResponseCode = result.Data.StatusCode?.ToString();
                    invoice.ModifiedDate = DateTime.Now;
                    // The invoice update is saved before the log is added, so it stays stored even
                    // if saving the log fails.
                    await context.SaveChangesAsync();

                    // GİB gönderim logu
                    context.EDocumentLogs.Add(new EDocumentLog
                    {
                        DocumentType = "EInvoice",
                        DocumentId = invoice.Id,
                        UUID = invoice.UUID,
                        Action = EDocumentAction.Send,
                        IsSuccess = true,
                        Response = $"EnvelopeId: {result.Data.EnvelopeId}, Status: {result.Data.Status}",
                        CreatedDate = DateTime.Now
                    });
                    // The log row's DocumentId and UUID come from the entity just saved.
                    await context.SaveChangesAsync();
                }

                // The UUID in the message comes from the service response, not from the local
                // record.
                SuccessMessage = $"E-Fatura başarıyla gönderildi! UUID: {result.Data.Uuid}";
                // The reload restores the selection by Id, so the updated row stays selected.
                await LoadDataAsync();
            }
            else
            {
                // On failure the invoice row is left unchanged and only a failed log entry with
                // the service message is written.
                SetError($"E-Fatura gönderilemedi: {result.Message}");

                // This save can throw; the outer catch would then replace the error set above with
                // its own text.
                await using var context = await _contextFactory.CreateDbContextAsync();
                context.EDocumentLogs.Add(new EDocumentLog
                {
                    DocumentType = "EInvoice",
                    DocumentId = SelectedInvoice.Id,
                    UUID = SelectedInvoice.UUID,
                    Action = EDocumentAction.Send,
                    IsSuccess = false,
                    ErrorMessage = result.Message,
                    CreatedDate = DateTime.Now
                });
                await context.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            SetError($"Gönderme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Asks the service for the remote status of the selected invoice and copies the answer into
    /// the local record.
    /// </summary>
    [RelayCommand]
    public async Task QueryStatusAsync()
    {
        // Without a selection the command does nothing.
        if (SelectedInvoice == null) return;

        try
        {
            IsLoading = true;
            ClearError();

            // Doğru status query: Giden faturalar için Outbox, Gelen faturalar için Inbox
            var result = SelectedInvoice.Direction == EInvoiceDirection.Outgoing
                ? await _eInvoiceService.QueryOutboxStatusAsync(SelectedInvoice.UUID)
                : await _eInvoiceService.QueryInboxStatusAsync(SelectedInvoice.UUID);

            // Both IsSuccess and non-null Data are required before any field is read.
            if (result.IsSuccess && result.Data != null)
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                // The record is reloaded by Id in a fresh context, as in SendInvoiceAsync.
                var invoice = await context.EInvoices.FindAsync(SelectedInvoice.Id);

                if (invoice != null)
                {
                    invoice.GIBEnvelopeId = result.Data.EnvelopeId;
                    invoice.GIBResponse = result.Data.StatusDescription;
                    invoice.GIBResponseCode = result.Data.StatusCode?.ToString();
                    invoice.ResponseDate = result.Data.ResponseDate;
                    // The local status is derived from the numeric code, so a successful query can
                    // move an invoice back to Pending if the code is missing or unlisted.
                    invoice.Status = MapGibStatusToLocal(result.Data.StatusCode);
                    invoice.ModifiedDate = DateTime.Now;
                    // The status update is saved first; the query log follows in a second save.
                    await context.SaveChangesAsync();

                    // GİB durum sorgulama logu
                    context.EDocumentLogs.Add(new EDocumentLog
                    {
                        DocumentType = "EInvoice",
                        DocumentId = invoice.Id,
                        UUID = invoice.UUID,
                        Action = EDocumentAction.Query,
                        IsSuccess = true,
                        Response = $"Status: {result.Data.Status}, Code: {result.Data.StatusCode}",
                        CreatedDate = DateTime.Now
                    });
                    await context.SaveChangesAsync();
                }

                // Shows the raw status and its description from the service, whether or not the
                // local row was found.
                SuccessMessage = $"Durum: {result.Data.Status} - {result.Data.StatusDescription}";
                await LoadDataAsync();
            }
            else
            {
                SetError($"Durum sorgulanamadı: {result.Message}");
            }
        }
        catch (Exception ex)
        {
            SetError($"Sorgulama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Maps the numeric status code from the service onto the local enum.
    /// </summary>
    private static EInvoiceStatus MapGibStatusToLocal(int? statusCode)
    {
        // For example, 1300 gives Approved, 1500 gives Rejected and 2000 gives Cancelled; null or
        // any code not listed, such as 1250, falls to Pending.
        return statusCode switch
        {
            100 or 200 or 300 => EInvoiceStatus.Pending,
            1000 or 1100 => EInvoiceStatus.Sent,
            1200 or 1300 => EInvoiceStatus.Approved,
            1400 or 1500 => EInvoiceStatus.Rejected,
            2000 => EInvoiceStatus.Cancelled,
            _ => EInvoiceStatus.Pending
        };
    }

    /// <summary>
    /// Marks the selected invoice as Cancelled in the local database after the user confirms.
    /// </summary>
    [RelayCommand]
    public async Task CancelInvoiceAsync()
    {
        if (SelectedInvoice == null) return;

        // The dialog shows the UUID, not the invoice number; any answer other than Yes exits
        // before IsLoading is set.
        if (System.Windows.MessageBox.Show(
            $"{SelectedInvoice.UUID} numaralı e-faturayı iptal etmek istediğinize emin misiniz?",
            "İptal Onay",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            // No IEInvoiceService call is made in this command; only the local row and a log entry
            // change.
            await using var context = await _contextFactory.CreateDbContextAsync();
            var invoice = await context.EInvoices.FindAsync(SelectedInvoice.Id);

            // If the row is missing, nothing is saved, but the success message below is still
            // shown.
            if (invoice != null)
            {
                // The status is set regardless of the current one, including invoices that are
                // already Cancelled.
                invoice.Status = EInvoiceStatus.Cancelled;
                invoice.ModifiedDate = DateTime.Now;
                // The status change and the cancel log are saved separately, status first.
                await context.SaveChangesAsync();

                // GİB İptal logu
                context.EDocumentLogs.Add(new EDocumentLog
                {
                    DocumentType = "EInvoice",
                    DocumentId = invoice.Id,
                    UUID = invoice.UUID,
                    Action = EDocumentAction.Cancel,
                    IsSuccess = true,
                    CreatedDate = DateTime.Now
                });
                await context.SaveChangesAsync();
            }

            // Set after the saves; an exception in either save skips it and shows the error
            // instead.
            SuccessMessage = "E-Fatura iptal edildi";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"İptal hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opens the invoice PDF with the system's default handler, downloading it first when no saved
    /// copy exists.
    /// </summary>
    [RelayCommand]
    public async Task ViewPDFAsync()
    {
        // Unlike the other selection-based commands, this one reports a missing selection as an
        // error.
        if (SelectedInvoice == null)
        {
            SetError("Lütfen bir fatura seçin");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            // Daha önce kaydedilmiş PDF var mı?
            if (!string.IsNullOrEmpty(SelectedInvoice.PDFPath) && System.IO.File.Exists(SelectedInvoice.PDFPath))
            {
                // A stored path is reused only while the file still exists; the return still
                // passes through finally, which clears IsLoading.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = SelectedInvoice.PDFPath,
                    UseShellExecute = true
                });
                // No database or service call happens when a saved copy exists.
                return;
            }

            // Gelen fatura mı yoksa giden mi?
            var isIncoming = SelectedInvoice.Direction == EInvoiceDirection.Incoming;
            // The flag chooses between the incoming and outgoing invoice sources in the service.
            var result = await _eInvoiceService.GetInvoicePdfAsync(SelectedInvoice.UUID, isIncoming);

            // Data holds the PDF bytes; a null Data counts as failure.
            if (result.IsSuccess && result.Data != null)
            {
                // Geçici dosya oluştur
                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                            $"EFatura_{SelectedInvoice.UUID}.pdf");
                // The file name depends only on the UUID, so downloading the same invoice again
                // overwrites the same temp file.
                await System.IO.File.WriteAllBytesAsync(tempPath, result.Data);

                // UseShellExecute lets the operating system open the .pdf with the program
                // registered for it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true
                });

                // PDF yolunu veritabanında güncelle
                await using var context = await _contextFactory.CreateDbContextAsync();
                // The temp path is saved so the next call can open it directly; if the file is
                // later removed, File.Exists fails and the PDF is downloaded again.
                var inv = await context.EInvoices.FindAsync(SelectedInvoice.Id);
                if (inv != null)
                {
                    // Only PDFPath changes; ModifiedDate is left as it was.
                    inv.PDFPath = tempPath;
                    await context.SaveChangesAsync();
                }
            }
            else
            {
                SetError($"PDF alınamadı: {result.Message}");
            }
        }
        catch (Exception ex)
        {
            SetError($"PDF açılamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Checks whether a VKN is an e-invoice user and, if so, lists its aliases; all results go to
    /// VknCheckResult.
    /// </summary>
    [RelayCommand]
    public async Task CheckVknAsync()
    {
        // Blank or whitespace input is rejected before any service call.
        if (string.IsNullOrWhiteSpace(VknToCheck))
        {
            VknCheckResult = "Lütfen VKN/TCKN girin";
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            VknCheckResult = "Sorgulanıyor...";

            // The raw input is sent as typed, without trimming.
            var result = await _eInvoiceService.IsEInvoiceUserAsync(VknToCheck);

            if (result.IsSuccess)
            {
                // Data is the yes/no answer; it is read only after IsSuccess is true.
                if (result.Data)
                {
                    // E-Fatura kullanıcısı, alias'ları göster
                    var aliasesResult = await _eInvoiceService.GetUserAliasesAsync(VknToCheck);
                    // When Data is null, Data?.Count is null and the comparison is false, so the
                    // text falls back to the line without aliases.
                    if (aliasesResult.IsSuccess && aliasesResult.Data?.Count > 0)
                    {
                        // Aliases are joined with commas, for example "a1, a2".
                        var aliases = string.Join(", ", aliasesResult.Data.Select(a => a.Alias));
                        VknCheckResult = $"✓ E-Fatura kullanıcısı\nAlias'lar: {aliases}";
                    }
                    else
                    {
                        VknCheckResult = "✓ E-Fatura kullanıcısı";
                    }
                }
                else
                {
                    VknCheckResult = "✗ E-Fatura kullanıcısı değil";
                }
            }
            else
            {
                // A service failure is reported in the result text, not through SetError.
                VknCheckResult = $"Sorgulama hatası: {result.Message}";
            }
        }
        catch (Exception ex)
        {
            // Exceptions also end up only in VknCheckResult.
            VknCheckResult = $"Hata: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    /// <summary>
    /// Downloads incoming invoice summaries for the current date range and inserts those not
    /// already stored.
    /// </summary>
    [RelayCommand]
    public async Task FetchInboxInvoicesAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = "Gelen faturalar sorgulanıyor...";

            // The date range comes from the filter fields; 0 and 100 are passed as fixed
            // arguments.
            var result = await _eInvoiceService.GetInboxInvoicesAsync(
                StartDate, EndDate, 0, 100);

            // With a null Data the call counts as failed and nothing is inserted.
            if (result.IsSuccess && result.Data != null)
            {
                SuccessMessage = $"{result.Data.Count} adet gelen fatura bulundu";

                // Mevcut UUID'leri kontrol et
                await using var context = await _contextFactory.CreateDbContextAsync();
                // Loads the UUIDs of all stored incoming invoices, active or not and from any
                // date, into memory for the duplicate check below.
                var existingUuids = await context.EInvoices
                    .Where(i => i.Direction == EInvoiceDirection.Incoming)
                    .Select(i => i.UUID)
                    .ToListAsync();

                // A summary with a null Uuid is checked as "" and then given a new random GUID, so
                // it is stored under an identifier that no later fetch will match. Missing amounts
                // become 0, a missing date becomes today, a missing currency becomes "TRY", and
                // the type is always Sales with status Pending.
                var newInvoices = result.Data
                    .Where(s => !existingUuids.Contains(s.Uuid ?? ""))
                    .Select(s => new EInvoice
                    {
                        UUID = s.Uuid ?? Guid.NewGuid().ToString(),
                        InvoiceNumber = s.InvoiceNumber,
                        Type = EInvoiceType.Sales,
                        Status = EInvoiceStatus.Pending,
                        Direction = EInvoiceDirection.Incoming,
                        PartnerVKN = s.TargetVknTckn ?? "",
                        PartnerName = s.TargetTitle ?? "",
                        InvoiceDate = s.InvoiceDate ?? DateTime.Today,
                        SubTotal = s.TotalAmount ?? 0,
                        TaxTotal = s.TaxAmount ?? 0,
                        GrandTotal = s.PayableAmount ?? 0,
                        CurrencyCode = s.CurrencyCode ?? "TRY",
                        GIBEnvelopeId = s.EnvelopeId,
                        GIBResponseCode = s.StatusCode?.ToString(),
                        CreatedDate = DateTime.Now,
                        IsActive = true
                    })
                    .ToList();

                // SaveChangesAsync runs only when there is something to insert.
                if (newInvoices.Count > 0)
                {
                    context.EInvoices.AddRange(newInvoices);
                    await context.SaveChangesAsync();
                    // Replaces the "found" message; when nothing is new, the count of found
                    // invoices stays visible.
                    SuccessMessage = $"{newInvoices.Count} yeni gelen fatura eklendi";
                }

                // The reload applies the current filters, so new rows show only if they match
                // them.
                await LoadDataAsync();
            }
            else
            {
                SetError($"Gelen faturalar alınamadı: {result.Message}");
            }
        }
        catch (Exception ex)
        {
            SetError($"Gelen fatura sorgulama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Queries outgoing invoices for the date range but stores none of them; it only reports how
    /// many were found and reloads the local list.
    /// </summary>
    [RelayCommand]
    public async Task FetchOutboxInvoicesAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = "Giden faturalar sorgulanıyor...";

            // 0, 100 and null are passed as fixed arguments, as in the inbox fetch.
            var result = await _eInvoiceService.GetOutboxInvoicesAsync(
                StartDate, EndDate, 0, 100, null);

            if (result.IsSuccess && result.Data != null)
            {
                SuccessMessage = $"{result.Data.Count} adet giden fatura bulundu";

                // The list shown afterwards comes from the database alone, so it does not reflect
                // the invoices just returned by the service.
                await LoadDataAsync();
            }
            else
            {
                SetError($"Giden faturalar alınamadı: {result.Message}");
            }
        }
        catch (Exception ex)
        {
            SetError($"Giden fatura sorgulama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
