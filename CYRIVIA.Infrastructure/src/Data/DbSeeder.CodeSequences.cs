/*
 * Seeds the CodeSequences table with a fixed starter set of document numbering sequences on first
 * run. SeedCodeSequencesAsync checks whether any sequence row exists, and if none does it builds
 * seventeen CodeSequence entities in memory, adds them through the _context data context and saves
 * them in one call. The method does not merge or update: an existing table, even one with a single
 * row, is left untouched. Progress is reported on the console with a "[SEEDER]" tag.
 */
using CYRIVIA.Domain.Entities.System;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Returns without writing when data is present, so it can run on every start-up; it needs
    /// _context to be ready, with its CodeSequences set mapped, before the call.
    /// </summary>
    private async Task SeedCodeSequencesAsync()
    {
        // The check covers the whole table, not each Code, so a table holding only some of these
        // sequences is never topped up with the missing ones.
        if (await _context.CodeSequences.AnyAsync())
        {
            Console.WriteLine("[SEEDER] Code sequences already exist, skipping...");
            return;
        }

        // All seventeen entries set IsDefault and IsActive to true. They split into six plain
        // sequences with no date part (PL, UL, PRD, CUS, SUP, WH), ten with IncludeYear and
        // ResetOnYear, and one (BTH) that also includes the month and resets monthly. Each
        // resetting entry stores DateTime.Now.Year from the local clock at seed time as its last
        // reset year, and BTH also stores DateTime.Now.Month. CurrentNumber starts at a nonzero
        // value in every entry except DN and SF, which start at 0.
        var sequences = new List<CodeSequence>
        {
            new CodeSequence
            {
                // Code is the short key for each entry and differs across the list, but Prefix
                // need not. DN and SF both use "KRL" with NumberLength 9, so they are told apart
                // by Code and DocumentType rather than by prefix.
                Code = "PL",
                Name = "Fiyat Listesi",
                DocumentType = "PriceList",
                Prefix = "PL-",
                NumberLength = 4,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 5
            },
            new CodeSequence
            {
                Code = "UL",
                Name = "Ürün Listesi",
                DocumentType = "ProductList",
                Prefix = "UL-",
                NumberLength = 4,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 2
            },
            new CodeSequence
            {
                Code = "PRD",
                Name = "Ürün Kodu",
                DocumentType = "Product",
                Prefix = "PRD",
                NumberLength = 6,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 150
            },
            new CodeSequence
            {
                Code = "CUS",
                Name = "Müşteri No",
                DocumentType = "Customer",
                Prefix = "CUS-",
                NumberLength = 5,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 25
            },
            new CodeSequence
            {
                Code = "SUP",
                Name = "Satıcı No",
                DocumentType = "Supplier",
                Prefix = "SUP-",
                NumberLength = 5,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 8
            },
            new CodeSequence
            {
                Code = "SO",
                Name = "Satış Siparişi",
                DocumentType = "SalesOrder",
                Prefix = "SO",
                IncludeYear = true,
                NumberLength = 5,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 42
            },
            new CodeSequence
            {
                Code = "PO",
                Name = "Satın Alma Siparişi",
                DocumentType = "PurchaseOrder",
                Prefix = "PO",
                IncludeYear = true,
                NumberLength = 5,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 18
            },
            new CodeSequence
            {
                Code = "DN",
                Name = "İrsaliye",
                DocumentType = "DeliveryNote",
                Prefix = "KRL",
                IncludeYear = true,
                NumberLength = 9,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 0
            },
            new CodeSequence
            {
                Code = "SF",
                Name = "Satış Faturası",
                DocumentType = "SalesInvoice",
                Prefix = "KRL",
                IncludeYear = true,
                NumberLength = 9,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 0
            },
            new CodeSequence
            {
                Code = "AF",
                Name = "Alış Faturası",
                DocumentType = "PurchaseInvoice",
                Prefix = "AF",
                IncludeYear = true,
                NumberLength = 6,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 34
            },
            new CodeSequence
            {
                Code = "UE",
                Name = "Üretim Emri",
                DocumentType = "ProductionOrder",
                Prefix = "UE",
                IncludeYear = true,
                NumberLength = 5,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 67
            },
            new CodeSequence
            {
                Code = "WH",
                Name = "Depo Kodu",
                DocumentType = "Warehouse",
                Prefix = "WH-",
                NumberLength = 3,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 5
            },
            new CodeSequence
            {
                Code = "ST",
                Name = "Stok Transfer",
                DocumentType = "StockTransfer",
                Prefix = "ST",
                IncludeYear = true,
                NumberLength = 5,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 23
            },
            new CodeSequence
            {
                Code = "BTH",
                Name = "Parti No",
                DocumentType = "Batch",
                Prefix = "B",
                IncludeYear = true,
                IncludeMonth = true,
                NumberLength = 4,
                ResetOnMonth = true,
                LastResetYear = DateTime.Now.Year,
                LastResetMonth = DateTime.Now.Month,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 45
            },
            new CodeSequence
            {
                Code = "LOT",
                Name = "Lot No",
                DocumentType = "Lot",
                Prefix = "L",
                IncludeYear = true,
                NumberLength = 6,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 234
            },
            new CodeSequence
            {
                Code = "SZL",
                Name = "Sözleşme No",
                DocumentType = "Contract",
                Prefix = "SZL",
                IncludeYear = true,
                NumberLength = 5,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 12
            },
            new CodeSequence
            {
                Code = "TKL",
                Name = "Teklif No",
                DocumentType = "Quotation",
                Prefix = "TKL",
                IncludeYear = true,
                NumberLength = 5,
                ResetOnYear = true,
                LastResetYear = DateTime.Now.Year,
                IsDefault = true,
                IsActive = true,
                CurrentNumber = 56
            }
        };

        // AddRange only marks the entities as added in the change tracker. Nothing reaches the
        // database until SaveChangesAsync, which sends all seventeen inserts together.
        _context.CodeSequences.AddRange(sequences);
        // If saving throws, the exception leaves the method before the success message is printed.
        // Under EF Core's default transaction for a save, the table then stays empty, so the next
        // run attempts the full seed again.
        await _context.SaveChangesAsync();
        
        // sequences.Count is the size of the list built above, so this prints 17. It reports what
        // was added in this call, not a count read back from the table.
        Console.WriteLine($"[SEEDER] {sequences.Count} code sequences seeded successfully");
    }
}
