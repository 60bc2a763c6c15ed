using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Hariç tutma kapsamı
/// </summary>
public enum ExclusionScope
{
    /// <summary>
    /// All at 3 widens the scope to everything, rather than combining Product and Category.
    /// </summary>
    [Description("Ürün")]
    Product = 1,
    [Description("Kategori")]
    Category = 2,
    [Description("Tümü")]
    All = 3
}
