/*
 * Sorts the matched import lines whose unit differs from their product's base unit into those the
 * system can convert and those the user must resolve. A single DbContext loads the non-deleted
 * units, the matched products' base units and names, and their unit conversions. Each matched line
 * is then checked against that data. A line that converts to a positive base quantity goes into
 * Known as (line number, quantity, base unit id). One that cannot be converted goes into Unknown
 * so the user can enter a factor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Models;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Xsl;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEDespatchesViewModel : PageViewModel
{
    // ── Birim Dönüşüm Uyarısı ───────────────────────────────────────────
    // Eşleşen satırların birimi ürünün temel biriminden farklıysa miktar
    // ProductUnitConversion tablosuyla çevrilir; çevrilemeyen satırlar
    // kullanıcıya faktör sorulmak üzere Unknown listesine alınır
    private async Task<UnitConvScan> ScanUnitConversionsAsync()
    {
        var r = new UnitConvScan();
        var matched = ImportLines.Where(l => l.IsMatched && l.MatchedProductId.HasValue).ToList();
        // With no matched lines, an empty scan is returned without opening a database context.
        if (matched.Count == 0) return r;

        // Every query below shares this context, and the finally block disposes it even if a query
        // throws.
        var ctx = await _contextFactory.CreateDbContextAsync();
        try
        {
            var units = await ctx.Set<Unit>().Where(u => !u.IsDeleted).AsNoTracking().ToListAsync();
            var codeMap = new Dictionary<string, Unit>(StringComparer.OrdinalIgnoreCase);
            // Codes are trimmed and matched case-insensitively; if two units share a code, the
            // later one wins.
            foreach (var u in units) codeMap[u.UnitCode.Trim()] = u;
            var idMap = units.ToDictionary(u => u.Id);
            var productIds = matched.Select(l => l.MatchedProductId!.Value).Distinct().ToList();
            var prodRows = await ctx.Set<Product>().Where(p => productIds.Contains(p.Id))
                .Select(p => new { p.Id, p.ProductName, p.BaseUnitId })
                .AsNoTracking().ToListAsync();
            // Products not returned by the query are missing here, so their lines are skipped in
            // the loop.
            var prodMap = prodRows.ToDictionary(p => p.Id, p => p.BaseUnitId);
            var nameMap = prodRows.ToDictionary(p => p.Id, p => p.ProductName);
            var conversions = await ctx.Set<ProductUnitConversion>()
                .Where(c => productIds.Contains(c.ProductId))
                .AsNoTracking().ToListAsync();
            var convByProduct = conversions.GroupBy(c => c.ProductId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var line in matched)
            {
                if (_convertedLines.Contains(line.LineNumber)) continue;    // zaten birim tablosundan geçti
                if (!prodMap.TryGetValue(line.MatchedProductId!.Value, out var baseId)) continue;
                var code = (line.UnitCode ?? "").Trim();
                // The supplier's code is mapped to a canonical code before lookup, so equivalent
                // codes find the same unit.
                var canon = UblUnitMap.Resolve(code);
                codeMap.TryGetValue(canon, out var sUnit);
                // A line already in the base unit needs nothing and goes into neither list.
                bool ok = sUnit != null && sUnit.Id == baseId;
                if (!ok)
                {
                    convByProduct.TryGetValue(line.MatchedProductId!.Value, out var conv);
                    // Without a recognised supplier unit no conversion is tried; a null, zero or
                    // negative result all send the line to Unknown.
                    var converted = sUnit == null ? (decimal?)null
                        : UnitConversionHelper.Convert(line.Quantity, sUnit.Id, baseId, conv, units);
                    if (converted != null && converted.Value > 0)
                    {
                        r.Known.Add((line.LineNumber, converted.Value, baseId));
                    }
                    else
                    {
                        r.Unknown.Add(new UnitConversionItemVM
                        {
                            LineNumber = line.LineNumber,
                            ProductId = line.MatchedProductId!.Value,
                            ProductName = nameMap.GetValueOrDefault(line.MatchedProductId!.Value, line.MatchedProductName ?? ""),
                            SupplierUnitId = sUnit?.Id,
                            SupplierUnitCode = sUnit?.UnitCode ?? (string.IsNullOrWhiteSpace(code) ? canon : code),
                            SupplierUnitName = sUnit?.UnitName,
                            BaseUnitId = baseId,
                            BaseUnitName = idMap.TryGetValue(baseId, out var bu) ? bu.UnitName : "Adet",
                            Quantity = line.Quantity,
                            Factor = 1m
                        });
                    }
                }
            }
        }
        finally { ctx.Dispose(); }
        return r;
    }
}
