using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Infrastructure.Services.Warehouse;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RelayCommand      = CommunityToolkit.Mvvm.Input.RelayCommand;
using AsyncRelayCommand = CommunityToolkit.Mvvm.Input.AsyncRelayCommand;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>
/// e-Fatura gelen kutusu. Gartevia'tan çekilen faturalar burada listelenir.
/// </summary>
public partial class InboxEInvoicesViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IEInvoiceService _eInvoiceService;
    private readonly IEDocumentImportService _importService;
    private readonly IReturnReceiptService _returnReceiptService;

    [ObservableProperty] private EInvoiceSummary? _selectedInvoice;

    /// <summary>
    /// Resolved type label and return flag of the selected invoice, filled in once type resolution
    /// for it completes.
    /// </summary>
    [ObservableProperty] private string? _selectedResolvedTypeLabel;
    [ObservableProperty] private bool _selectedIsReturn;

    /// <summary>
    /// True while the selected invoice's real type is being resolved, so the type label and return
    /// flag are still pending.
    /// </summary>
    [ObservableProperty] private bool _selectedTypeResolving;

    [ObservableProperty] private bool _isDetectingReturns;

    /// <summary>Toplam tarama ilerlemesi (<see cref="DetectTotal"/>).</summary>
    [ObservableProperty] private int _detectProgress;
    /// <summary>
    /// Upper bound for DetectProgress; the pair reads as "DetectProgress of DetectTotal" while
    /// returns are being scanned.
    /// </summary>
    [ObservableProperty] private int _detectTotal;

    /// <summary>Gartevia'tan çekilen fatura aralığının görülebilir özeti.</summary>
    [ObservableProperty] private string? _fetchedRangeText;

    [ObservableProperty] private string? _searchText;

    // Özet alanları (üst bilgi)
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _waitingCount;
    [ObservableProperty] private int _acceptedCount;
    [ObservableProperty] private int _rejectedCount;
    [ObservableProperty] private decimal _totalAmount;
    [ObservableProperty] private int _importedCount;
    [ObservableProperty] private int _pendingImportCount;

    // Bağlantı
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _connectionStatus = "Bağlantı bekleniyor";
    [ObservableProperty] private IntegratorSettings? _activeIntegrator;
    [ObservableProperty] private string? _successMessage;

    /// <summary>
    /// Used to create services for modal work instead of injecting all of them up front.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    // İlk yüklemede çekilecek toplam fatura üst sınırı.
    private const int MaxFetch = 3000;
    /// <summary>
    /// Page size for each request while fetching; with MaxFetch at 3000 the first load makes at
    /// most 30 pages of 100.
    /// </summary>
    private const int FetchPageSize = 100;

    /// <summary>
    /// Fetch generation counter: a fetch that finishes after a newer one has started can compare
    /// its captured value against this and drop its results.
    /// </summary>
    private int _fetchNesli;
    /// <summary>
    /// Set while several filter properties are changed together, so the per-property change
    /// handlers can skip refreshing until the batch is done.
    /// </summary>
    private bool _topluFiltreGuncelleme;

    [ObservableProperty] private bool _isImportModalOpen;
    [ObservableProperty] private bool _isProductSearchOpen;
    [ObservableProperty] private bool _isAccountSearchOpen;
    [ObservableProperty] private string? _accountSearchText;

    [ObservableProperty] private bool _isReturnImportPreview;

    [ObservableProperty] private string? _returnReceiptSummary;

    [ObservableProperty] private string? _returnReceiptInfo;
    [ObservableProperty] private bool _hasReturnReceiptWarning;

    [ObservableProperty] private ReturnReceiptCandidate? _selectedReturnReceiptCandidate;
    [ObservableProperty] private bool _hasReturnReceiptCandidates;

    /// <summary>
    /// Order reference read from the open invoice, kept for matching it against return receipts.
    /// </summary>
    private string? _currentOrderReference;

    /// <summary>
    /// Generation counter for return-receipt matching, so a lookup started for an earlier invoice
    /// can discard its result once a newer one has begun.
    /// </summary>
    private int _returnMatchGeneration;

    [ObservableProperty] private ProductMatchLineVM? _selectedImportLine;
    [ObservableProperty] private int _matchedCount;
    [ObservableProperty] private int _unmatchedCount;
    [ObservableProperty] private string? _importSupplierName;
    [ObservableProperty] private string? _importInvoiceNumber;
    [ObservableProperty] private string? _importInvoiceDate;
    [ObservableProperty] private string? _importTotalAmount;
    [ObservableProperty] private string? _importInvoiceTypeLabel;
    [ObservableProperty] private string? _importScenarioLabel;
    [ObservableProperty] private bool _importTypeNeedsAttention;
    [ObservableProperty] private string? _importTypeAttentionNote;
    [ObservableProperty] private string? _importStatusMessage;
    [ObservableProperty] private string? _importStatusColor;
    [ObservableProperty] private bool _importIsProcessing;
    [ObservableProperty] private decimal _accountingTotalDebit;
    [ObservableProperty] private decimal _accountingTotalCredit;
    [ObservableProperty] private bool _accountingBalanced;
    [ObservableProperty] private bool _hasAccountingPreview;
    [ObservableProperty] private int? _importSupplierId;
    [ObservableProperty] private string? _importSupplierVkn;
    [ObservableProperty] private string? _importSupplierCode;
    [ObservableProperty] private BusinessPartnerType? _importSupplierPartnerType;
    [ObservableProperty] private bool _hasCounterpartCari;
    /// <summary>
    /// True when the user has explicitly chosen how the import is posted, instead of accepting the
    /// default.
    /// </summary>
    [ObservableProperty] private bool _importPostingExplicit;
    [ObservableProperty] private bool _isEditingSupplier;
    [ObservableProperty] private bool _importSupplierMatchedByVkn;

    /// <summary>
    /// Changing the branch id also raises HasImportSupplierBranch, so bindings that show or hide
    /// branch details update with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("HasImportSupplierBranch")]
    private int? _importSupplierBranchId;

    [ObservableProperty] private string? _importSupplierBranchName;
    [ObservableProperty] private string? _importBranchMethod;
    [ObservableProperty] private bool _showBranchPicker;
    [ObservableProperty] private string? _importDocumentNotes;
    [ObservableProperty] private BranchCandidate? _selectedBranchCandidate;

    /// <summary>
    /// Marks that the chosen branch should be remembered for this supplier once the import is
    /// confirmed.
    /// </summary>
    private bool _branchLearnPending;

    [ObservableProperty] private string? _importSupplierSearchText;
    [ObservableProperty] private bool _hasSupplierSuggestions;
    [ObservableProperty] private bool _isAddPartnerOpen;
    [ObservableProperty] private string? _newPartnerCompanyName;
    [ObservableProperty] private string? _newPartnerVknTckn;
    [ObservableProperty] private string? _newPartnerTaxOffice;
    [ObservableProperty] private bool _newPartnerIsCustomer;
    [ObservableProperty] private string? _newPartnerEmail;
    [ObservableProperty] private string? _newPartnerPhone;
    [ObservableProperty] private string? _addPartnerStatus;
    [ObservableProperty] private bool _addPartnerIsBusy;
    [ObservableProperty] private bool _isImportSupplierResultsOpen;
    [ObservableProperty] private string? _productSearchText;

    // Otomatik tür çözümü sırasında aynı anda devam eden istek sayısı
    private const int BulkConcurrency = 4;

    /// <summary>
    /// Plain int field behind DetectProgress so worker tasks can count with Interlocked and push
    /// the value to the UI property separately.
    /// </summary>
    private int _detectProgressBacking;

    // Arka plan otomatik-tespit döngüsünün iptal sinyali
    private CancellationTokenSource? _autoDetectCts;

    /// <summary>
    /// Type code, profile and full detail of the invoice open in the import modal, kept so later
    /// steps don't fetch it again.
    /// </summary>
    private string? _currentInvoiceTypeCode;
    private string? _currentProfileId;
    private InvoiceDto? _currentInvoiceDetail;

    [ObservableProperty] private ProductSearchItem? _selectedProductSearchResult;
    [ObservableProperty] private bool _isCreateFromTemplateOpen;
    [ObservableProperty] private string? _createFromTemplateName;
    [ObservableProperty] private string? _createFromTemplateCode;
    [ObservableProperty] private bool _createFromTemplateBusy;
    [ObservableProperty] private string? _createFromTemplateError;
    [ObservableProperty] private Unit? _createFromTemplateSelectedUnit;
    [ObservableProperty] private bool _createFromTemplateUnitDiffers;

    /// <summary>
    /// When set, the account picked in the account search goes to the debit side instead of the
    /// default side.
    /// </summary>
    private bool _accountSearchDebitOverride;

    [ObservableProperty] private bool _isUnitConversionModalOpen;
    [ObservableProperty] private string? _unitConversionError;
}
