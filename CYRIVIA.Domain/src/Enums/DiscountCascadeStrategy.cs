/*
 * Names three ways to chain successive discounts, numbered from 1, so the default 0 matches none.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// İskonto zincirleme stratejisi
/// </summary>
public enum DiscountCascadeStrategy
{
    [Description("Çarpımsal")]
    Multiplicative = 1,
    [Description("Toplamsal")]
    Additive = 2,
    [Description("En İyi Eşleşme")]
    BestMatch = 3
}
