/*
 * Holds plain data for editing customer discount policies: an editable tier row that raises change
 * notifications, a record of one tier's before, discount and after prices, and value-plus-label
 * pairs for three enums.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// 티어 내 줄 편집 ObservableObject 래퍼.
/// Category: ViewModel
/// </summary>
public partial class EditableTier : ObservableObject
{
    /// <summary>
    /// The toolkit's source generator turns these fields into public properties that raise change
    /// notifications.
    /// </summary>
    [ObservableProperty] private int _tierSequence;
    [ObservableProperty] private string _tierName;
    [ObservableProperty] private decimal _discountPercentage;

    /// <summary>
    /// Id is a plain property, so changing it raises no notification.
    /// </summary>
    public int Id { get; set; }
}

/// <summary>
/// 계산 근거 시각화 데이터 모델
/// Category: ViewModel
/// </summary>
public class TierCalculationStep
{
    public string TierName { get; set; } = string.Empty;
    public decimal Percentage { get; set; }
    public decimal BeforePrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal AfterPrice { get; set; }
}

/// <summary>
/// Each item pairs an enum value with its display text, which defaults to empty.
/// </summary>
public class DiscountTypeItem { public CustomerDiscountType Value { get; set; } public string DisplayText { get; set; } = string.Empty; }
public class CascadeStrategyItem { public DiscountCascadeStrategy Value { get; set; } public string DisplayText { get; set; } = string.Empty; }
public class ExclusionScopeItem { public ExclusionScope Value { get; set; } public string DisplayText { get; set; } = string.Empty; }
