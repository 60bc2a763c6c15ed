/*
 * Holds the editable state of a receipt form's payment lines and open-invoice rows. Each
 * PaymentReceiptLineItem keeps its method and amount along with the cash, bank/POS or instrument
 * details. Every property change except renumbering calls the form's Changed callback. When the
 * method changes, the line switches between bank and POS account lists and re-picks an account
 * whose currency fits the receipt. OpenInvoiceVM copies an invoice DTO and adds a selection flag
 * that calls its own Changed callback. AccountBalanceRow carries before/after balances for
 * display.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Makbuz satırı: ödeme yöntemi, tutar ve yönteme göre kasa / banka-POS hesabı ya da çek-senet
/// bilgileri. Her değişiklikte <see cref="Changed"/> çağrılır (form toplamları tazelenir).
/// </summary>
public partial class PaymentReceiptLineItem : ObservableObject
{
    /// <summary>
    /// These are the methods the line offers for selection, in display order.
    /// </summary>
    public static PaymentMethod[] PaymentMethods { get; } =
        { PaymentMethod.CASH, PaymentMethod.BANK_TRANSFER, PaymentMethod.CREDIT_CARD, PaymentMethod.CHECK, PaymentMethod.PROMISSORY_NOTE };

    [ObservableProperty] private int _lineNumber;
    [ObservableProperty] private PaymentMethod _paymentMethod = PaymentMethod.CASH;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private decimal _commissionAmount;
    [ObservableProperty] private int? _installmentCount;
    [ObservableProperty] private string? _referenceNo;
    [ObservableProperty] private string? _instrumentNumber;
    [ObservableProperty] private string? _bankName;
    [ObservableProperty] private string? _branchName;
    [ObservableProperty] private string? _portfolioNumber;
    [ObservableProperty] private string? _phone;
    [ObservableProperty] private string? _drawerName;
    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private AccountOption? _selectedCash;
    [ObservableProperty] private AccountOption? _selectedBankPos;
    [ObservableProperty] private int? _receiptCurrencyId;

    public ObservableCollection<string> Endorsers { get; } = new();

    public bool IsPaymentMode { get; set; }
    public ObservableCollection<AccountOption> AvailableCashRegisters { get; set; } = new();
    public ObservableCollection<AccountOption> AvailableBankAccounts { get; set; } = new();
    public ObservableCollection<AccountOption> AvailablePosAccounts { get; set; } = new();
    public ObservableCollection<string> AvailableBankNames { get; set; } = new();

    /// <summary>Formun satır değişikliğini izleyen geri çağrısı.</summary>
    public Action? Changed { get; set; }

    /// <summary>Tutarı girilmiş satır; sondaki boş giriş satırı sayılmaz.</summary>
    public bool IsRealLine => Amount > 0m;
    public bool IsCash => PaymentMethod == PaymentMethod.CASH;
    public bool IsPos => PaymentMethod == PaymentMethod.CREDIT_CARD;
    public bool IsBankLike => PaymentMethod is PaymentMethod.BANK_TRANSFER or PaymentMethod.CREDIT_CARD;
    public bool IsInstrument => PaymentMethod is PaymentMethod.CHECK or PaymentMethod.PROMISSORY_NOTE;

    /// <summary>Havale/EFT'de banka hesapları, kredi kartında POS hesapları.</summary>
    public ObservableCollection<AccountOption> BankPosOptions => IsPos ? AvailablePosAccounts : AvailableBankAccounts;

    /// <summary>
    /// The GL code comes from the cash selection for cash, and from the bank/POS selection for
    /// transfer or card. Cheques and promissory notes give null.
    /// </summary>
    public string? GlAccountCode => IsCash ? SelectedCash?.AccountCode : IsBankLike ? SelectedBankPos?.AccountCode : null;
    /// <summary>
    /// These ids read the current selection only and are null when nothing is selected.
    /// </summary>
    public int? CashRegisterId => SelectedCash?.CashRegisterId;
    public int? BankAccountId => SelectedBankPos?.BankAccountId;

    /// <summary>Hesabın para birimi yoksa ya da makbuzunkiyle aynıysa uygundur.</summary>
    public bool IsCurrencyCompatible(AccountOption option)
        => option.CurrencyId == null || ReceiptCurrencyId == null || option.CurrencyId == ReceiptCurrencyId;

    /// <summary>
    /// Returns the first option in list order whose currency fits, or null when none does. An
    /// account in currency 2 is skipped for a receipt in currency 1.
    /// </summary>
    public AccountOption? FirstCompatibleOption(IEnumerable<AccountOption> options)
        => options.FirstOrDefault(IsCurrencyCompatible);

    partial void OnPaymentMethodChanged(PaymentMethod value)
    {
        OnPropertyChanged(nameof(IsCash));
        OnPropertyChanged(nameof(IsPos));
        OnPropertyChanged(nameof(IsBankLike));
        OnPropertyChanged(nameof(IsInstrument));
        OnPropertyChanged(nameof(BankPosOptions));
        // Switching between transfer and card swaps BankPosOptions to the other collection
        // instance. A selection missing from the new list is replaced by the first compatible
        // account, or null. For example, a bank account chosen under BANK_TRANSFER is not in
        // AvailablePosAccounts, so CREDIT_CARD picks the first POS account with a matching or null
        // currency.
        if (SelectedBankPos is null || !BankPosOptions.Contains(SelectedBankPos))
            SelectedBankPos = FirstCompatibleOption(BankPosOptions);
    }

    /// <summary>
    /// Every generated property notice passes through this override. That is how one place can both
    /// add derived notices and notify the form.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // IsRealLine is computed from Amount, so it must be raised whenever Amount changes.
        if (e.PropertyName == nameof(Amount)) base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsRealLine)));
        // Line numbering and the IsRealLine notice return early without Changed, so renumbering
        // lines does not trigger a recalculation of the form's totals.
        if (e.PropertyName is nameof(LineNumber) or nameof(IsRealLine)) return;
        Changed?.Invoke();
    }
}

/// <summary>Açık fatura satırı: fatura bilgileri ve tahsilata seçilip seçilmediği.</summary>
public class OpenInvoiceVM : OpenInvoiceDto, INotifyPropertyChanged
{
    private bool _isSelected;

    /// <summary>
    /// Every DTO field is copied, so the row can replace the DTO in bindings. IsOverdueRow is fixed
    /// here and never changes later.
    /// </summary>
    public OpenInvoiceVM(OpenInvoiceDto inv, bool isOverdue)
    {
        InvoiceId = inv.InvoiceId;
        InvoiceNumber = inv.InvoiceNumber;
        InvoiceDate = inv.InvoiceDate;
        DueDate = inv.DueDate;
        TotalAmount = inv.TotalAmount;
        PaidAmount = inv.PaidAmount;
        CurrencyId = inv.CurrencyId;
        ExchangeRate = inv.ExchangeRate;
        IsExport = inv.IsExport;
        IsOverdueRow = isOverdue;
    }

    public bool IsOverdueRow { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value does nothing, so Changed runs only on a real selection
            // change.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            Changed?.Invoke();
        }
    }

    /// <summary>Seçim değişince formun seçili toplamını tazeler.</summary>
    public Action? Changed { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Makbuz fişinin etkilediği hesabın fişten önceki ve sonraki bakiyesi.</summary>
public sealed class AccountBalanceRow
{
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public decimal Before { get; set; }
    public decimal After { get; set; }
}
