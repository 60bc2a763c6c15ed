/*
 * Inserts a fixed set of ten standard product carton definitions into the ProductCartons table,
 * but only when that table is empty. As one part of the partial DbSeeder class, it works through
 * the shared _context. It counts existing rows first, builds the carton list in memory, then adds
 * and saves the whole list in a single save call.
 */
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Pickup;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Domain = CYRIVIA.Domain.Entities;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Database seeder for development and testing
/// </summary>
public partial class DbSeeder
{
    private async Task SeedProductCartonsAsync()
    {
        // Check if product cartons already exist
        var existingCount = await _context.ProductCartons.CountAsync();
        // Any existing row, even a single carton with a different code, causes the whole set to be
        // skipped. Rows are not merged or matched by CartonCode, so running the seeder again never
        // creates duplicates.
        if (existingCount > 0)
        {
            Console.WriteLine($"[SEEDER] ProductCartons already seeded ({existingCount} cartons exist), skipping...");
            return;
        }

        // In every row, CartonsPerPallet equals CartonsPerLayer times LayersPerPallet, for example
        // 8 × 10 = 80 and 6 × 6 = 36. Keep that product consistent when editing a row. Only the
        // five product-specific cartons set ITF14Barcode; the others leave it unset.
        // DateTime.UtcNow is read separately in each initializer, so CreatedDate values can differ
        // slightly between rows.
        var cartons = new List<ProductCarton>
        {
            new() { CartonCode = "KOLI-STD-40x30x25", CartonName = "Standart Koli 40x30x25", Length = 40, Width = 30, Height = 25, TareWeight = 0.30m, MaxGrossWeight = 15, DefaultQuantity = 12, CartonsPerLayer = 8, LayersPerPallet = 10, CartonsPerPallet = 80, Description = "Orta boy ürünler için standart koli", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-KCK-30x25x20", CartonName = "Küçük Koli 30x25x20", Length = 30, Width = 25, Height = 20, TareWeight = 0.25m, MaxGrossWeight = 10, DefaultQuantity = 20, CartonsPerLayer = 12, LayersPerPallet = 8, CartonsPerPallet = 96, Description = "Küçük gramajlı ürünler için koli", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-BYK-50x40x30", CartonName = "Büyük Koli 50x40x30", Length = 50, Width = 40, Height = 30, TareWeight = 0.40m, MaxGrossWeight = 20, DefaultQuantity = 8, CartonsPerLayer = 6, LayersPerPallet = 8, CartonsPerPallet = 48, Description = "Büyük gramajlı ürünler için koli", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-BULK-60x40x40", CartonName = "Bulk Koli 60x40x40", Length = 60, Width = 40, Height = 40, TareWeight = 0.50m, MaxGrossWeight = 25, DefaultQuantity = 1, CartonsPerLayer = 4, LayersPerPallet = 5, CartonsPerPallet = 20, Description = "Toplu satış ürünleri için bulk koli", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-GLC-35x25x30", CartonName = "Güllaç Kolisi 35x25x30", Length = 35, Width = 25, Height = 30, TareWeight = 0.28m, MaxGrossWeight = 12, DefaultQuantity = 16, CartonsPerLayer = 10, LayersPerPallet = 8, CartonsPerPallet = 80, ITF14Barcode = "18690941100107", Description = "Güllaç ürünleri için özel koli", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-KDY-45x35x25", CartonName = "Kadayıf Kolisi 45x35x25", Length = 45, Width = 35, Height = 25, TareWeight = 0.35m, MaxGrossWeight = 15, DefaultQuantity = 12, CartonsPerLayer = 8, LayersPerPallet = 8, CartonsPerPallet = 64, ITF14Barcode = "18690941100114", Description = "Kadayıf ürünleri için özel koli", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-TRT-40x30x20", CartonName = "Tortilla Kolisi 40x30x20", Length = 40, Width = 30, Height = 20, TareWeight = 0.30m, MaxGrossWeight = 12, DefaultQuantity = 20, CartonsPerLayer = 8, LayersPerPallet = 10, CartonsPerPallet = 80, ITF14Barcode = "18690941100121", Description = "Tortilla ürünleri için soğuk zincir kolisi", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-YFK-50x35x25", CartonName = "Yufka Kolisi 50x35x25", Length = 50, Width = 35, Height = 25, TareWeight = 0.35m, MaxGrossWeight = 15, DefaultQuantity = 10, CartonsPerLayer = 8, LayersPerPallet = 8, CartonsPerPallet = 64, ITF14Barcode = "18690941100138", Description = "Yufka ve baklava ürünleri için koli", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-DNK-50x40x25", CartonName = "Dondurulmuş Ürün Kolisi 50x40x25", Length = 50, Width = 40, Height = 25, TareWeight = 0.40m, MaxGrossWeight = 18, DefaultQuantity = 6, CartonsPerLayer = 6, LayersPerPallet = 6, CartonsPerPallet = 36, ITF14Barcode = "18690941100145", Description = "Dondurulmuş ürünler için izolasyonlu koli", CreatedDate = DateTime.UtcNow },
            new() { CartonCode = "KOLI-EXP-45x35x30", CartonName = "İhracat Kolisi 45x35x30", Length = 45, Width = 35, Height = 30, TareWeight = 0.45m, MaxGrossWeight = 18, DefaultQuantity = 12, CartonsPerLayer = 8, LayersPerPallet = 8, CartonsPerPallet = 64, Description = "Güçlendirilmiş ihracat kolisi", CreatedDate = DateTime.UtcNow }
        };

        // AddRange only marks the ten entities as added. Nothing reaches the database until the
        // save on the next line.
        _context.ProductCartons.AddRange(cartons);
        // One SaveChangesAsync call writes all cartons together, along with any other pending
        // changes already tracked by _context.
        await _context.SaveChangesAsync();
        // The logged number comes from the in-memory list rather than from the database, so it
        // reports how many rows were attempted.
        Console.WriteLine($"[SEEDER] {cartons.Count} standard product cartons seeded");
    }
}
