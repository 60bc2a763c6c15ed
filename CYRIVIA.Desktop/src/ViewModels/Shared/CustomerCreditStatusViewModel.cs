/*
 * Holds one customer's credit figures as observable properties for the view to bind, and turns
 * them into a single status message with a warning flag. Load copies the values from a
 * BusinessPartner and picks the message, and Clear resets everything to the no-customer state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Shared;

/// <summary>
/// Cari kredi durumu gösterimi.
/// credit_limit / credit_used / blocked
/// bilgilerini kullanıcıya uyarı olarak yansıtır.
/// </summary>
public partial class CustomerCreditStatusViewModel : ObservableObject
{
    [ObservableProperty] private decimal? _creditLimit;
    [ObservableProperty] private decimal _creditUsed;
    [ObservableProperty] private decimal? _availableCredit;
    [ObservableProperty] private bool _isBlocked;
    [ObservableProperty] private string? _blockReason;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _hasWarning;
    [ObservableProperty] private bool _hasCustomer;

    public void Load(BusinessPartner customer)
    {
        CreditLimit = customer.CreditLimit;
        CreditUsed = customer.CreditUsed;
        AvailableCredit = customer.AvailableCredit;
        IsBlocked = customer.IsCreditBlocked;
        BlockReason = customer.CreditBlockReason;

        // A block takes priority over the limit checks, so a blocked customer always gets the
        // block message, whatever their usage.
        if (customer.IsCreditBlocked)
        {
            StatusMessage = "⛔ KREDİ BLOKE: " + (customer.CreditBlockReason ?? "Sipariş girişi engellendi");
            HasWarning = true;
        }
        else if (customer.CreditLimit.HasValue)
        {
            // Usage is a percentage of the limit. A zero limit gives 0 instead of dividing by
            // zero, so it shows as normal. For example, a limit of 10,000 with 8,500 used gives
            // 85, which is the near-limit warning "%85".
            var pct = customer.CreditLimit.Value > 0
                ? customer.CreditUsed / customer.CreditLimit.Value * 100
                : 0m;
            // Using exactly the whole limit, such as 10,000 of 10,000, already counts as exceeded.
            if (pct >= 100)
            {
                StatusMessage = $"⚠\uFE0F KREDİ LİMİTİ AŞILDI! Limit: {customer.CreditLimit:N2} ₺, Kullanılan: {customer.CreditUsed:N2} ₺";
                HasWarning = true;
            }
            else if (pct >= 80)
            {
                StatusMessage = $"⚠\uFE0F Kredi limitine yaklaşıldı (%{pct:F0}). Kalan: {customer.AvailableCredit:N2} ₺";
                HasWarning = true;
            }
            else
            {
                StatusMessage = $"✅ Kredi durumu normal. Kalan limit: {customer.AvailableCredit:N2} ₺";
                HasWarning = false;
            }
        }
        else
        {
            StatusMessage = "ℹ\uFE0F Kredi limiti tanımlı değil";
            HasWarning = false;
        }
        HasCustomer = true;
    }

    /// <summary>
    /// Puts back the same defaults a freshly created instance has, with HasCustomer false.
    /// </summary>
    public void Clear()
    {
        CreditLimit = null;
        CreditUsed = 0m;
        AvailableCredit = null;
        IsBlocked = false;
        BlockReason = null;
        StatusMessage = null;
        HasWarning = false;
        HasCustomer = false;
    }
}
