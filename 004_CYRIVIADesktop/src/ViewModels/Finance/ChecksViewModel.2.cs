using System;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common.Interfaces;
using CYRIVIA.Application.Services;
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
        /// Overdue = past DueDate AND not in terminal states (Cleared, Bounced, Endorsed, CollectedInCash).
        /// </summary>
        public static bool IsOverdue(Check check) =>
            check.DueDate < DateTime.Today &&
            check.Status != CheckStatus.Cleared &&
            check.Status != CheckStatus.Bounced &&
            check.Status != CheckStatus.Endorsed &&
            check.Status != CheckStatus.CollectedInCash;
        #endregion Overdue Detection

        #region Properties
        [ObservableProperty] private string? _successMessage;

        // Collection dialog fields
        [ObservableProperty] private bool _isCollectionDialogOpen;
        /// <summary>
        /// Null here means no bank account is picked. Each field generates a public property, such
        /// as SelectedCollectionBankAccountId, that raises PropertyChanged when set.
        /// </summary>
        [ObservableProperty] private int? _selectedCollectionBankAccountId;
        [ObservableProperty] private bool _collectToCash;
        /// <summary>
        /// Kept apart from the bank account id, so both can hold a value at once alongside the
        /// CollectToCash flag.
        /// </summary>
        [ObservableProperty] private int? _selectedCollectionCashRegisterId;
        [ObservableProperty] private string? _collectionDescription;
        [ObservableProperty] private bool _isCollectMode;
        /// <summary>
        /// Until it is assigned, this holds default(DateTime), 0001-01-01, and not today's date, so
        /// a dialog that opens without setting it would show that value.
        /// </summary>
        [ObservableProperty] private DateTime _collectionDate;

        // Endorse dialog fields
        [ObservableProperty] private string? _endorsedToName;
        [ObservableProperty] private string? _endorsedToCode;
        /// <summary>
        /// The count and the amount are separate properties, so each must be set on its own to stay
        /// consistent.
        /// </summary>
        [ObservableProperty] private int _autoCollectedCount;
        [ObservableProperty] private decimal _autoCollectedAmount;
        [ObservableProperty] private bool _isEndorseDialogOpen;
        /// <summary>
        /// The explicit false is the same as the bool default.
        /// </summary>
        [ObservableProperty] private bool _endorseToCustomer = false;

        // Endorse target picker fields
        [ObservableProperty] private string? _endorseTargetType;
        /// <summary>
        /// Null means no target is picked. The id alone does not say whether it refers to a
        /// customer or a supplier.
        /// </summary>
        [ObservableProperty] private int? _selectedEndorseTargetId;
        [ObservableProperty] private string? _endorseSearchText;
        /// <summary>
        /// Holds object items, so bindings cannot assume one element type.
        /// </summary>
        [ObservableProperty] private ObservableCollection<object>? _endorseSearchResults;
        [ObservableProperty] private string? _endorseDescription;
        [ObservableProperty] private string? _endorseExitReceiptNumber;

        // Customer/Supplier picker dialog fields
        [ObservableProperty] private bool _isCariPickerDialogOpen;
        [ObservableProperty] private string? _cariPickerTitle;

        // Reference data
        [ObservableProperty] private ObservableCollection<Currency>? _currencies;
        [ObservableProperty] private ObservableCollection<BusinessPartner>? _customers;
        [ObservableProperty] private ObservableCollection<BusinessPartner>? _suppliers;
        [ObservableProperty] private ObservableCollection<BankAccount>? _bankAccounts;
        [ObservableProperty] private ObservableCollection<AccountOption>? _bankAccountOptions;
        [ObservableProperty] private ObservableCollection<AccountOption>? _cashRegisterOptions;
        [ObservableProperty] private ObservableCollection<Account>? _postingAccounts;
        [ObservableProperty] private string? _ourCompanyName;

        // Check type demarcation
        [ObservableProperty] private string? _selectedCheckType;
        [ObservableProperty] private string? _selectedDirection;
        [ObservableProperty] private string? _selectedStatus;
        #endregion Properties
    }
}
