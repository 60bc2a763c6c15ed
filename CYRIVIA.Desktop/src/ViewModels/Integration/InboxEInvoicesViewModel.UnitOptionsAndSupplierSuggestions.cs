/*
 * Builds per-line unit choices and supplier suggestions for e-invoice import lines, reading each
 * from a fresh database context. BuildUnitOptionsAsync loads unit names, product base units and
 * unit conversions, then hands each line its options through SetUnitOptions.
 * BuildImportSupplierSuggestionsAsync scores active partners by name similarity and publishes the
 * best matches to the bound suggestion properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEInvoicesViewModel : PageViewModel
{
    private async Task BuildUnitOptionsAsync(IReadOnlyCollection<ProductMatchLineVM>? only = null)
    {
        // Passing only restricts the rebuild to those lines; excluded lines are always skipped.
        var lines = (only ?? ImportLines).Where(l => !l.IsExcluded).ToList();
        // An empty set returns before any database context is opened.
        if (lines.Count == 0) return;
        try
        {
            using var ctx = await _contextFactory.CreateDbContextAsync();
            var unitNames = await ctx.Set<Unit>()
                .Where(u => !u.IsDeleted)
                .Select(u => new { u.Id, u.UnitName })
                .AsNoTracking()
                .ToDictionaryAsync(u => u.Id, u => u.UnitName);

            // Every remaining line is assumed to have a matched product, since the id is read with
            // ! and .Value.
            var pids = lines.Select(l => l.MatchedProductId!.Value).Distinct().ToList();
            var productBaseUnits = await ctx.Set<Product>()
                .Where(p => pids.Contains(p.Id))
                .Select(p => new { p.Id, p.BaseUnitId })
                .AsNoTracking()
                .ToDictionaryAsync(p => p.Id, p => p.BaseUnitId);
            var convs = (await ctx.Set<ProductUnitConversion>()
                .Where(c => pids.Contains(c.ProductId))
                .AsNoTracking()
                .ToListAsync())
                .GroupBy(c => c.ProductId)
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var line in lines)
            {
                // A product missing from the lookup leaves that line's earlier unit data and
                // options untouched.
                if (!productBaseUnits.TryGetValue(line.MatchedProductId!.Value, out var baseUnitId)) continue;
                // A deleted or unknown base unit falls back to the label "Adet".
                line.BaseUnitName = unitNames.TryGetValue(baseUnitId, out var bn) ? bn : "Adet";
                line.BaseUnitId = baseUnitId;
                var opts = new List<LineUnitOption> { new() { Label = line.BaseUnitName, Multiplier = 1m, IsBase = true } };
                if (convs.TryGetValue(line.MatchedProductId!.Value, out var clist))
                {
                    // Only conversions pointing into the base unit count, so ConversionFactor is
                    // the number of base units per option unit.
                    foreach (var c in clist.Where(c => c.ToUnitId == baseUnitId && c.FromUnitId != baseUnitId))
                    {
                        var uName = unitNames.TryGetValue(c.FromUnitId, out var un) ? un : "Birim";
                        // Options are deduplicated by multiplier: a factor of 1 collides with the
                        // base option, and a second conversion of 12 is dropped after the first.
                        if (!opts.Any(o => Math.Abs(o.Multiplier - c.ConversionFactor) < 0.0001m))
                            opts.Add(new LineUnitOption { Label = $"{uName} ×{c.ConversionFactor:0.##}", Multiplier = c.ConversionFactor });
                    }
                }
                // The Koli option is added only for a factor of 2 or more and only when no
                // existing label already starts with "Koli".
                if (line.KoliFactor >= 2 && !opts.Any(o => o.Label.StartsWith("Koli")))
                    opts.Add(new LineUnitOption { Label = $"Koli ×{line.KoliFactor}", Multiplier = line.KoliFactor });
                line.SetUnitOptions(opts);
            }
        }
        catch { /* birim adları opsiyonel — sessizce yoksay */ }
    }

    private async Task BuildImportSupplierSuggestionsAsync(string? invoiceSupplierName, BusinessPartnerType priorityType)
    {
        // A blank supplier name leaves the current suggestions as they are.
        if (!string.IsNullOrWhiteSpace(invoiceSupplierName))
        {
        try
        {
            using var ctx = await _contextFactory.CreateDbContextAsync();
            var candidates = await ctx.BusinessPartners
                .Where(bp => bp.IsActive && !bp.IsDeleted)
                .Select(bp => new { bp.Id, bp.CompanyName, bp.TaxNumber, bp.PartnerType, bp.PartnerCode })
                .AsNoTracking()
                .ToListAsync();

            // Matches scoring under 0.4 are dropped, and partners of priorityType sort ahead of
            // all others, so a 0.5 match of that type outranks a 0.9 match of another type; at
            // most five are kept.
            var scored = candidates
                .Select(c => new { c, score = CYRIVIA.Shared.Extensions.NameSimilarity.Score(invoiceSupplierName, c.CompanyName) })
                .Where(x => x.score >= 0.4)
                .OrderByDescending(x => x.c.PartnerType == priorityType ? 1 : 0)
                .ThenByDescending(x => x.score)
                .Take(5)
                .Select(x => new SupplierSearchItem
                {
                    Id = x.c.Id,
                    CompanyName = x.c.CompanyName,
                    TaxNumber = x.c.TaxNumber,
                    PartnerCode = x.c.PartnerCode,
                    PartnerType = x.c.PartnerType
                })
                .ToList();

            // A new collection instance is assigned rather than the old one being modified.
            ImportSupplierSuggestions = new ObservableCollection<SupplierSearchItem>(scored);
            HasSupplierSuggestions = scored.Count > 0;
        }
        catch (Exception ex)
        {
            // A failure is shown in the import status instead of being thrown.
            ImportStatusMessage = "Öneri hatası: " + ex.Message;
            ImportStatusColor = "#E53935";
        }
        }
    }
}
