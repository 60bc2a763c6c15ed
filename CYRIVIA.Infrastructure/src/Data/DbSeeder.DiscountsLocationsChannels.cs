/*
 * Seeds four groups of reference data through the shared _context: general customer discounts, a
 * campaign price list with its items, pallet and special-area locations for the main factory
 * warehouse, and notification delivery channels. Each method first checks for its own data and
 * returns early if it finds it, so running the seeder again adds nothing for that group. Each
 * method looks up the rows it depends on by code: partners, the TRY currency, products, or an
 * existing warehouse or INAPP channel. It then builds the new rows in memory and saves them with
 * SaveChangesAsync. Most steps write a progress line to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Fuar;
using CYRIVIA.Application.DTOs.Finance;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Banking;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Entities.Production.Covering;
using CYRIVIA.Domain.Entities.Production.Equipment;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Production.Chocolate;
using CYRIVIA.Domain.Entities.Production.Waffle;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Mrp;
using CYRIVIA.Domain.Entities.Production.Packaging;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// CYRIVIA ERP Database Seeder - All Static Data
/// </summary>
public partial class DbSeeder
{
    /// <summary>
    /// Seeds customer multi-layer discounts
    /// General discounts (%15, %10, %5) as 1st iskonto for major customers
    /// </summary>
    private async Task SeedCustomerDiscountsAsync()
    {
        // Check if already seeded
        if (await _context.CustomerDiscounts.AnyAsync())
        {
            // Any existing discount row, for any customer, counts as already seeded, so none of
            // the rows below is added in that case.
            Console.WriteLine("[SEEDER] Customer discounts already seeded, skipping...");
            return;
        }

        // Get major customers by their partner codes
        var altunbilekler = await _context.BusinessPartners
            .FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-0102");

        var anadoluGida = await _context.BusinessPartners
            .FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-0003");

        // This partner is optional: when it is missing, only its 5% row is left out, unlike the
        // two partners checked below.
        var aygunoglu = await _context.BusinessPartners
            .FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-0863");

        var ozsut = await _context.BusinessPartners
            .FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-1262");

        // Both of the first two partners must exist. If either is missing, no discount is saved at
        // all, even for the third partner when it exists.
        if (altunbilekler == null || anadoluGida == null)
        {
            Console.WriteLine("[SEEDER] Required customers not found, skipping discount seeding");
            return;
        }

        // General discounts, seeded as the 1st ISKONTO layer
        var discounts = new List<CustomerDiscount>();

        // 1. 15% 1st ISKONTO
        discounts.Add(new CustomerDiscount
        {
            CustomerId = altunbilekler.Id,
            DiscountType = CustomerDiscountType.GeneralDiscount,
            Discount1Percentage = 15.00m, // %15
            CascadeStrategy = DiscountCascadeStrategy.Single,
            EffectiveDate = new DateTime(2025, 1, 1),
            ExpiryDate = new DateTime(2025, 12, 31),
            Priority = 100,
            Description = "ERP2013 Genel Iskonto - %15 (Buyuk zincir)",
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        });

        // 2. 10% 1st ISKONTO
        discounts.Add(new CustomerDiscount
        {
            CustomerId = anadoluGida.Id,
            DiscountType = CustomerDiscountType.GeneralDiscount,
            Discount1Percentage = 10.00m, // %10
            CascadeStrategy = DiscountCascadeStrategy.Single,
            EffectiveDate = new DateTime(2025, 1, 1),
            ExpiryDate = new DateTime(2025, 12, 31),
            Priority = 100,
            Description = "ERP2013 Genel Iskonto - %10",
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        });

        // 3. 5% 1st ISKONTO (smaller customer)
        if (aygunoglu != null)
        {
            // All three rows share the same validity window, priority 100 and Single cascade
            // strategy with only Discount1Percentage set. They differ only in customer, percentage
            // and description.
            discounts.Add(new CustomerDiscount
            {
                CustomerId = aygunoglu.Id,
                DiscountType = CustomerDiscountType.GeneralDiscount,
                Discount1Percentage = 5.00m, // %5
                CascadeStrategy = DiscountCascadeStrategy.Single,
                EffectiveDate = new DateTime(2025, 1, 1),
                ExpiryDate = new DateTime(2025, 12, 31),
                Priority = 100,
                Description = "ERP2013 Genel Iskonto - %5 (Kucuk toptan)",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
        }

        // One SaveChangesAsync writes the two or three rows together, so the count logged below is
        // 2 or 3.
        _context.CustomerDiscounts.AddRange(discounts);
        await _context.SaveChangesAsync();

        Console.WriteLine($"[SEEDER] {discounts.Count} general discounts seeded");
    }

    /// <summary>
    /// Seeds Ramazan Campaign price list
    /// Campaign: KM_RAMAZAN - Ramazan Donemi Promosyonu
    /// Validity: 2025-02-28 to 2025-04-30 (~2 months during Ramazan)
    /// </summary>
    private async Task SeedCampaignPriceListAsync()
    {
        // Check if campaign already exists
        if (await _context.PriceLists.AnyAsync(pl => pl.Code == "RAMAZAN-2025"))
        {
            // The guard checks the list code only, so an existing list with this code stops the
            // run even if it has no items.
            Console.WriteLine("[SEEDER] Campaign price list already seeded, skipping...");
            return;
        }

        // Get TRY currency (already seeded in static data)
        var tryCurrency = await _context.Currencies.FirstAsync(c => c.CurrencyCode == "TRY");

        // Create Ramazan campaign price list
        var ramazanCampaign = new PriceList
        {
            Code = "RAMAZAN-2025",
            Name = "Ramazan Kampanyasi 2025",
            Description = "ERP2013 KM_RAMAZAN - Ramazan donemi ozel fiyatlar",
            ListType = PriceListType.Campaign,
            CurrencyId = tryCurrency.Id,
            EffectiveDate = new DateTime(2025, 2, 28),
            ExpiryDate = new DateTime(2025, 4, 30),
            Priority = 50,
            IsDefault = false,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };

        // The list is saved on its own before any item is built, so the items below read
        // ramazanCampaign.Id after this save. Reaching this point also requires a TRY currency
        // row, because FirstAsync throws when none matches.
        _context.PriceLists.Add(ramazanCampaign);
        await _context.SaveChangesAsync();

        var campaignItems = new List<PriceListItem>();

        // Look up products by code
        var findikliSekerpare = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-SKP-250F");
        // Each lookup may return null. A missing product code drops only that product's campaign
        // price, and the list is kept even if all five are missing.
        var sadeSekerpare = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-SKP-250S");
        var gullac500 = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-GLC-500S");
        var gullacDokme = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-GLC-10KB");
        var sekerSusam = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-SMB-220S");

        if (findikliSekerpare != null)
        {
            // Every item repeats the list's own effective and expiry dates, so items and list
            // share one validity window.
            campaignItems.Add(new PriceListItem
            {
                PriceListId = ramazanCampaign.Id,
                ProductId = findikliSekerpare.Id,
                UnitPrice = 58.45m,
                EffectiveDate = new DateTime(2025, 2, 28),
                ExpiryDate = new DateTime(2025, 4, 30),
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
        }

        if (sadeSekerpare != null)
        {
            campaignItems.Add(new PriceListItem
            {
                PriceListId = ramazanCampaign.Id,
                ProductId = sadeSekerpare.Id,
                UnitPrice = 49.50m,
                EffectiveDate = new DateTime(2025, 2, 28),
                ExpiryDate = new DateTime(2025, 4, 30),
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
        }

        if (gullac500 != null)
        {
            campaignItems.Add(new PriceListItem
            {
                PriceListId = ramazanCampaign.Id,
                ProductId = gullac500.Id,
                UnitPrice = 105.00m,
                EffectiveDate = new DateTime(2025, 2, 28),
                ExpiryDate = new DateTime(2025, 4, 30),
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
        }

        if (gullacDokme != null)
        {
            campaignItems.Add(new PriceListItem
            {
                PriceListId = ramazanCampaign.Id,
                ProductId = gullacDokme.Id,
                UnitPrice = 430.00m,
                EffectiveDate = new DateTime(2025, 2, 28),
                ExpiryDate = new DateTime(2025, 4, 30),
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
        }

        if (sekerSusam != null)
        {
            campaignItems.Add(new PriceListItem
            {
                PriceListId = ramazanCampaign.Id,
                ProductId = sekerSusam.Id,
                UnitPrice = 19.90m,
                EffectiveDate = new DateTime(2025, 2, 28),
                ExpiryDate = new DateTime(2025, 4, 30),
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
        }

        // With no matching products nothing more is saved, but the price list row itself is
        // already stored either way.
        if (campaignItems.Count > 0)
        {
            _context.PriceListItems.AddRange(campaignItems);
            await _context.SaveChangesAsync();
        }

        // The logged item count ranges from 0 to 5, depending on how many product codes were
        // found.
        Console.WriteLine($"[SEEDER] Campaign 'RAMAZAN-2025' with {campaignItems.Count} items seeded");
    }

    /// <summary>
    /// Seeds smart warehouse locations for FABRIKA DEPO (0001)
    /// Structure: 2 floors, aisles A/B on both sides
    /// A=sag (right), B=sol (left)
    /// </summary>
    private async Task SeedWarehouseLocationsAsync()
    {
        // Fixed capacities in kilograms. Every special-area location gets the first value and
        // every pallet slot gets the second.
        int SpecialAreaMaxWeightKg = 5000;
        int PalletSlotMaxWeightKg = 1500;

        // The warehouse matches on code 0001, or on a name containing FABRIKA in either of two
        // casings. Include loads its locations so the count check below sees the ones already
        // stored.
        var fabrikaDepo = await _context.Warehouses
            .Include(w => w.Locations)
            .FirstOrDefaultAsync(w => w.WarehouseCode == "0001" || w.WarehouseName.Contains("FABRIKA") || w.WarehouseName.Contains("Fabrika"));

        if (fabrikaDepo == null)
        {
            // With no match, a main finished-goods warehouse is created and saved at once, so
            // fabrikaDepo.Id is read after this save when the locations reference it.
            fabrikaDepo = new Warehouse
            {
                WarehouseCode = "0001",
                WarehouseName = "Fabrika Depo",
                WarehouseType = WarehouseType.FinishedGoods,
                IsMainWarehouse = true,
                IsTemperatureControlled = false,
                Address = "Organize Sanayi Bolgesi",
                City = "Istanbul",
                Description = "Ana uretim deposu - 2 katli, akilli lokasyon sistemi",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            _context.Warehouses.Add(fabrikaDepo);
            await _context.SaveChangesAsync();
            Console.WriteLine("[SEEDER] FABRIKA DEPO (0001) created");
        }

        // 240 is the number of pallet slots the loops below create (2 floors x 2 aisles x 10 racks
        // x 3 levels x 2 positions). The count covers every stored location of the warehouse,
        // special ones included.
        if (fabrikaDepo.Locations.Count >= 240)
        {
            Console.WriteLine($"[SEEDER] FABRIKA DEPO already has {fabrikaDepo.Locations.Count} locations, skipping...");
            return;
        }

        var locations = new List<WarehouseLocation>();

        // Special areas
        foreach (var special in SpecialAreas.All)
        {
            // Each special area gets two locations, index 1 and 2, both on floor 1. SpecialAreas
            // builds their code and name and supplies their type and zone.
            for (int i = 1; i <= 2; i++)
            {
                locations.Add(new WarehouseLocation
                {
                    WarehouseId = fabrikaDepo.Id,
                    LocationCode = SpecialAreas.BuildCode(special, 1, i),
                    LocationName = SpecialAreas.BuildName(special, 1, i),
                    Floor = 1,
                    LocationType = special.LocationType,
                    Zone = special.Zone,
                    MaxWeight = SpecialAreaMaxWeightKg,
                    IsOccupied = false,
                    Temperature = "AMBIENT",
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
            }
        }

        // Aisle A is the right-hand side and B the left, as sideDesc spells out below.
        string[] aisles = { "A", "B" };
        for (int floor = 1; floor <= 2; floor++)
        {
            foreach (var aisle in aisles)
            {
                for (int rack = 1; rack <= 10; rack++)
                {
                    for (int level = 1; level <= 3; level++)
                    {
                        for (int pos = 1; pos <= 2; pos++)
                        {
                            // The rack number is zero-padded to two digits. For example, floor 2,
                            // aisle B, rack 7, level 3, position 1 gives K2-B-07-S3-P1.
                            string code = $"K{floor}-{aisle}-{rack:D2}-S{level}-P{pos}";
                            // Levels 1 to 3 map to Alt, Orta and Ust. The default branch is never
                            // reached with this loop's range.
                            string levelDesc = level switch { 1 => "Alt", 2 => "Orta", 3 => "Ust", _ => level.ToString() };
                            string sideDesc = aisle == "A" ? "Sag" : "Sol";
                            // For the same example slot this gives "Kat 2, Sol Koridor, Raf 07,
                            // Ust Seviye, Poz 1".
                            string name = $"Kat {floor}, {sideDesc} Koridor, Raf {rack:D2}, {levelDesc} Seviye, Poz {pos}";

                            locations.Add(new WarehouseLocation
                            {
                                WarehouseId = fabrikaDepo.Id,
                                LocationCode = code,
                                LocationName = name,
                                Floor = floor,
                                Aisle = aisle,
                                RackNumber = rack,
                                Level = level,
                                Position = pos,
                                LocationType = "PALLET",
                                Zone = "STORAGE",
                                MaxWeight = PalletSlotMaxWeightKg,
                                IsOccupied = false,
                                Temperature = "AMBIENT",
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });
                        }
                    }
                }
            }
        }

        // All special and pallet locations go in with one AddRange and one save.
        _context.WarehouseLocations.AddRange(locations);
        await _context.SaveChangesAsync();
        // locations.Count includes the special-area locations as well as the 240 pallet slots.
        Console.WriteLine($"[SEEDER] FABRIKA DEPO: {locations.Count} smart warehouse locations created (240 pallet + 8 special zones)");
    }

    /// <summary>
    /// Seeds notification delivery channels (INAPP, EMAIL, SMS, WHATSAPP)
    /// These define HOW notifications are delivered to users
    /// </summary>
    private async Task SeedNotificationChannelsAsync()
    {
        // The presence of the EMAIL channel marks the whole set as seeded. The check ignores the
        // other codes.
        if (await _context.NotificationChannels.AnyAsync(c => c.Code == "EMAIL"))
        {
            return; // Already seeded
        }

        Console.WriteLine("[SEEDER] Seeding notification channels...");

        // INAPP channel: reuse the existing one if present, otherwise create it
        var inApp = await _context.NotificationChannels
            .FirstOrDefaultAsync(c => c.Code == "INAPP" || c.ChannelType == NotificationChannelType.InApp);
        // INAPP is matched by code or by the InApp channel type. An existing one is reused and
        // only its description is overwritten.
        if (inApp == null)
        {
            // A new INAPP channel becomes the default, with one retry and no retry delay.
            inApp = new NotificationChannel
            {
                Code = "INAPP",
                Name = "Uygulama Ici Bildirim",
                ChannelType = NotificationChannelType.InApp,
                Description = "ERP uygulama ici bildirimler - masaustu bildirim paneli",
                IsDefault = true,
                MaxRetries = 1,
                RetryDelaySeconds = 0,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            _context.NotificationChannels.Add(inApp);
        }
        else
        {
            inApp.Description = "ERP uygulama ici bildirimler - masaustu bildirim paneli";
        }

        // The three other channels carry their transport settings. EMAIL has an SMTP host, port
        // 587 with SSL and a sender, SMS has an API URL and sender ID, and WHATSAPP has a webhook
        // URL. Each also sets its own retry count and delay in seconds.
        var channels = new[]
        {
            new NotificationChannel
            {
                Code = "EMAIL",
                Name = "E-Posta Bildirimi",
                ChannelType = NotificationChannelType.Email,
                Description = "DEMO FIRMA kurumsal e-posta bildirim kanali",
                SmtpHost = "smtp.demofirma.example",
                SmtpPort = 587,
                SmtpUseSsl = true,
                FromEmail = "erp@demofirma.example",
                FromName = "DEMO FIRMA ERP",
                MaxRetries = 3,
                RetryDelaySeconds = 120,
                IsDefault = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationChannel
            {
                Code = "SMS",
                Name = "SMS Bildirimi",
                ChannelType = NotificationChannelType.Sms,
                Description = "Acil ve kritik bildirimler icin SMS kanali",
                SmsApiUrl = "https://api.netgsm.com.tr/sms/send",
                SmsSenderId = "DEMOFIRMA",
                MaxRetries = 2,
                RetryDelaySeconds = 180,
                IsDefault = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new NotificationChannel
            {
                Code = "WHATSAPP",
                Name = "WhatsApp Bildirimi",
                ChannelType = NotificationChannelType.WhatsApp,
                Description = "WhatsApp Business API uzerinden bildirimler - musteri ve tedarikci iletisimi",
                WebhookUrl = "https://api.whatsapp.demofirma.example/webhook",
                MaxRetries = 3,
                RetryDelaySeconds = 60,
                IsDefault = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            }
        };

        // This single save persists the INAPP add or description update together with these three
        // new channels.
        _context.NotificationChannels.AddRange(channels);
        await _context.SaveChangesAsync();

        // The message names four channels even when INAPP already existed and was only updated.
        Console.WriteLine("[SEEDER] 4 notification channels seeded (INAPP, EMAIL, SMS, WHATSAPP)");
    }

}
