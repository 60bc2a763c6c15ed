/*
 * Maintains tax definitions directly on CrudViewModel, without a product filter. Every row from
 * Taxes is listed, searched by code, name or type, and sorted by code. New entries need a code and
 * a name before saving.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Vergi tanımları (KDV, ÖTV, stopaj, tevkifat): oran ve muhasebe hesap kodları.</summary>
public partial class TaxesViewModel : CrudViewModel<Tax>
{
    public override string RequiredPermissionCode => "MDM.TAXES.VIEW";

    /// <summary>
    /// Fixed set of tax type strings offered by the form. Search treats TaxType as free text, so it
    /// also finds stored values outside this list.
    /// </summary>
    public IReadOnlyList<string> TaxTypes { get; } = new[] { "KDV", "ÖTV", "Stopaj", "Tevkifat" };

    public TaxesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Vergiler", "Vergi oranları ve hesap kodları", "Percent")
    {
        // Loading starts in the constructor and is not awaited.
        _ = InitializeAsync();
    }

    /// <summary>
    /// No IsDeleted condition is applied here, unlike the product-record screens, so the query
    /// returns every row in Taxes.
    /// </summary>
    protected override IQueryable<Tax> GetBaseQuery(CyriviaDbContext context) => context.Taxes.AsNoTracking();

    protected override IQueryable<Tax> ApplySearchFilter(IQueryable<Tax> query, string searchText)
    {
        var arama = searchText.ToLower();
        // The lower-cased term must appear in the code, the name or the type. For example, "kdv"
        // matches any row whose type is KDV.
        return query.Where(t => t.TaxCode.ToLower().Contains(arama) || t.TaxName.ToLower().Contains(arama) || t.TaxType.ToLower().Contains(arama));
    }

    protected override System.Linq.Expressions.Expression<Func<Tax, object>> GetDefaultOrderExpression() => t => t.TaxCode;

    /// <summary>
    /// Code and name start as empty strings, so the form binds to empty text and ValidateEntity
    /// rejects the entry until both are filled.
    /// </summary>
    protected override Tax CreateNewEntity() => new() { TaxCode = string.Empty, TaxName = string.Empty };

    protected override Tax CloneEntity(Tax source) => MdmLookups.ScalarCopy(source);

    protected override bool ValidateEntity(Tax entity)
    {
        if (string.IsNullOrWhiteSpace(entity.TaxCode) || string.IsNullOrWhiteSpace(entity.TaxName))
        {
            SetError("Vergi kodu ve adı zorunludur.");
            return false;
        }
        return true;
    }
}
