/*
 * Holds the observable state for importing one inbound e-invoice: matched product lines and their
 * counts, header fields shown as text, status messages, an accounting voucher preview with debit
 * and credit totals, the resolved counterpart cari, the posting target, and supplier branch data.
 * The CommunityToolkit generator turns each field into a public property that raises change
 * notifications, so bound views refresh when any of them is set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEInvoicesViewModel : PageViewModel
{
    [ObservableProperty] private bool _hasReturnReceiptCandidates;

    // varsayılan KAPALI (güvenli).
    [ObservableProperty] private bool _otomatikSiparisUret = false;

    [ObservableProperty] private ProductMatchLineVM? _selectedImportLine;
    /// <summary>
    /// Counts of matched and unmatched import lines, kept as plain integers for display.
    /// </summary>
    [ObservableProperty] private int _matchedCount;
    [ObservableProperty] private int _unmatchedCount;
    [ObservableProperty] private string? _importSupplierName;
    [ObservableProperty] private string? _importInvoiceNumber;
    /// <summary>
    /// Date and total are stored as already formatted strings, not as date or decimal values.
    /// </summary>
    [ObservableProperty] private string? _importInvoiceDate;
    [ObservableProperty] private string? _importTotalAmount;
    [ObservableProperty] private string? _importInvoiceTypeLabel;
    [ObservableProperty] private string? _importScenarioLabel;
    [ObservableProperty] private bool _importTypeNeedsAttention;
    [ObservableProperty] private string? _importTypeAttentionNote;
    [ObservableProperty] private string? _importStatusMessage;
    [ObservableProperty] private string? _importStatusColor;
    [ObservableProperty] private bool _importIsProcessing = false;
    [ObservableProperty] private ObservableCollection<AccountingPreviewVoucherRow> _accountingVoucherRows = new();
    [ObservableProperty] private decimal _accountingTotalDebit;
    [ObservableProperty] private decimal _accountingTotalCredit;
    /// <summary>
    /// Starts true, so an empty preview reads as balanced until another value is set.
    /// </summary>
    [ObservableProperty] private bool _accountingBalanced = true;
    [ObservableProperty] private bool _hasAccountingPreview;
    /// <summary>
    /// Nullable, so the state can also hold no supplier id at all.
    /// </summary>
    [ObservableProperty] private int? _importSupplierId;
    [ObservableProperty] private string? _importSupplierVkn;
    /// <summary>Carinin 120 (Alıcı) veya 320 (Satıcı) hesabı etiketi.
    /// yalnız display.</summary>
    [ObservableProperty] private string _importCariAccountLabel;

    // ═══ Counterpart Cari Resolution ═══════════════════════════

    /// <summary>Cari kodu (ör. GK-0014-CSR-4309).</summary>
    [ObservableProperty]
    private string? _importSupplierCode;

    [ObservableProperty] private BusinessPartnerType? _importSupplierPartnerType;
    [ObservableProperty] private bool _hasCounterpartCari;

    // ═══ PostingResolver — Manuel karar ════════════════════════
    [ObservableProperty] private string _importPostingTarget = "MIRO"; // "MIRO" | "PURCHASE_INVOICE"
    /// <summary>
    /// Starts false while the posting target still holds its "MIRO" default.
    /// </summary>
    [ObservableProperty] private bool _importPostingExplicit;

    // ═══ Mockup defaults — şubeli cari UI ═══════════════════════════════
    [ObservableProperty]
    private bool _isEditingSupplier;

    [ObservableProperty]
    private bool _importSupplierMatchedByVkn;

    /// <summary>
    /// Setting the branch id also raises a change for HasImportSupplierBranch; without this
    /// attribute, bindings to that property would not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImportSupplierBranch))]
    private int? _importSupplierBranchId;

    [ObservableProperty] private string? _importSupplierBranchName;
    [ObservableProperty] private string? _importBranchMethod;

    // Fuzzy match adayları listesi
    [ObservableProperty] private ObservableCollection<BranchCandidate> _importBranchCandidates = new();
}
