/*
 * Works out a customer's price for one product and manages the records that drive it: per-customer
 * discount rules, their tiers, and per-product exclusions, all read and written through one EF
 * Core context. CalculateDiscountAsync resolves a price in stages. Exclusions and discount-exempt
 * products short-circuit to the list price. Otherwise one rule is picked (product, then category,
 * then general), its percentages come from tiers or from three flat fields, and they are combined
 * by the rule's cascade strategy and capped. The create, update and delete methods soft-delete
 * rather than remove rows, and the read and calculation queries skip rows flagged IsDeleted. Every
 * public method catches any exception and returns it as a failed Result with a Turkish message
 * instead of throwing.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Customer Discount Service Implementation
/// Handles discount calculation, exclusions, and management
/// </summary>
public class CustomerDiscountService : ICustomerDiscountService
{
    /// <summary>
    /// The one context behind every method. Update and delete methods load tracked entities, change
    /// them, then call SaveChangesAsync on this same instance, so those steps rely on the context
    /// staying alive across the whole call.
    /// </summary>
    private readonly CyriviaDbContext _context;

    public CustomerDiscountService(CyriviaDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Calculates discount for a specific product
    /// Priority: 1. Product-specific, 2. Category-specific, 3. General
    /// </summary>
    public async Task<Result<AppliedDiscountDto>> CalculateDiscountAsync(
        int customerId,
        int productId,
        decimal listPrice,
        decimal quantity,
        CancellationToken cancellationToken = default)
    {
        // Any exception raised below, including a cancellation through the token, is turned into a
        // failed Result by the catch at the end rather than reaching the caller.
        try
        {
            // Check if product is excluded
            var isExcluded = await _context.Set<CustomerDiscountExclusion>()
                .AnyAsync(e => e.CustomerId == customerId 
                    && e.ProductId == productId 
                    && e.IsActive 
                    && !e.IsDeleted, cancellationToken);

            // The exclusion check runs before the product lookup. An excluded product therefore
            // returns the list price with source "Excluded" even if no Product row with that id
            // exists. The check matches only customer, product, IsActive and IsDeleted.
            if (isExcluded)
            {
                return Result<AppliedDiscountDto>.Success(new AppliedDiscountDto
                {
                    OriginalPrice = listPrice,
                    FinalPrice = listPrice,
                    TotalDiscountAmount = 0,
                    TotalDiscountPercentage = 0,
                    DiscountSource = "Excluded"
                });
            }

            // Get product to check exemption and category
            var now = DateTime.UtcNow;
            // Loaded untracked because it is only read here, for IsDiscountExempt and CategoryId.
            var product = await _context.Set<Product>()
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken);

            // A missing product is the only early return that is a failure. Exclusion, exemption
            // and no-rule cases all succeed with an undiscounted price.
            if (product == null)
            {
                return Result<AppliedDiscountDto>.Failure($"Ürün bulunamadı. ID: {productId}");
            }

            // Exemption is a property of the product itself, so it blocks every customer's rules.
            // Because it is checked before the rule query, no discount rows are read for exempt
            // products.
            if (product.IsDiscountExempt)
            {
                return Result<AppliedDiscountDto>.Success(new AppliedDiscountDto
                {
                    OriginalPrice = listPrice,
                    FinalPrice = listPrice,
                    TotalDiscountAmount = 0,
                    TotalDiscountPercentage = 0,
                    DiscountSource = "ProductExempt"
                });
            }

            // Find applicable discounts (priority order)
            var activeDiscounts = await _context.Set<CustomerDiscount>()
                .AsNoTracking()
                .Where(d => d.CustomerId == customerId
                    && d.IsActive
                    && !d.IsDeleted
                    && d.EffectiveDate <= now
                    && (d.ExpiryDate == null || d.ExpiryDate >= now)
                    && (d.MinQuantity == null || d.MinQuantity <= quantity)
                    && (d.MaxQuantity == null || d.MaxQuantity >= quantity))
                .OrderByDescending(d => d.Priority)
                .ThenBy(d => d.EffectiveDate)
                .ToListAsync(cancellationToken);

            // Priority: Product > Category > General
            var discount = activeDiscounts
                .FirstOrDefault(d => d.DiscountType == CustomerDiscountType.PRODUCT && d.ProductId == productId);

            // Each level takes the first match in the order the query returned it. Higher Priority
            // comes first, and ties are ordered by the earliest effective date.
            if (discount == null && product.CategoryId > 0)
            {
                // A category rule is looked for only when the product has a positive CategoryId. A
                // product with CategoryId 0 goes straight from product-level to general-level
                // rules.
                discount = activeDiscounts
                    .FirstOrDefault(d => d.DiscountType == CustomerDiscountType.CATEGORY && d.CategoryId == product.CategoryId);
            }

            // The general fallback ignores ProductId and CategoryId, so any active GENERAL rule in
            // the customer's quantity and date window applies to every product. Rule types other
            // than PRODUCT, CATEGORY and GENERAL are never selected here.
            if (discount == null)
            {
                discount = activeDiscounts
                    .FirstOrDefault(d => d.DiscountType == CustomerDiscountType.GENERAL);
            }

            // No rule matched at any level, so the result reports source "None" with zero discount
            // and tiers are never queried.
            if (discount == null)
            {
                return Result<AppliedDiscountDto>.Success(new AppliedDiscountDto
                {
                    OriginalPrice = listPrice,
                    FinalPrice = listPrice,
                    TotalDiscountAmount = 0,
                    TotalDiscountPercentage = 0,
                    DiscountSource = "None"
                });
            }

            // Get discount tiers if exists
            var tiers = await _context.Set<CustomerDiscountTier>()
                .AsNoTracking()
                .Where(t => t.DiscountId == discount.Id && !t.IsDeleted)
                .OrderBy(t => t.TierSequence)
                .ToListAsync(cancellationToken);

            // Build discount percentages list
            var discountPercentages = new List<decimal>();
            
            // Tiers, when any undeleted ones exist for the chosen rule, fully replace the three
            // flat percentage fields. They are used in TierSequence order, with no filter on the
            // tier value, so zero-percent tiers are kept.
            if (tiers.Any())
            {
                // Use tiers if defined
                discountPercentages.AddRange(tiers.Select(t => t.DiscountPercentage));
            }
            else
            {
                // Use legacy discount fields
                if (discount.Discount1Percentage > 0) discountPercentages.Add(discount.Discount1Percentage);
                // Only positive flat values are added, and order is kept, so the list can be
                // shorter than three. With Discount1 = 0 and Discount2 = 5 the list is [5], and
                // later code reports 5 as the first percentage.
                if (discount.Discount2Percentage > 0) discountPercentages.Add(discount.Discount2Percentage);
                // With all three flat fields at zero and no tiers, the list is empty. Every
                // strategy then leaves the price at the list price.
                if (discount.Discount3Percentage > 0) discountPercentages.Add(discount.Discount3Percentage);
            }

            // Calculate discounted price based on cascade strategy
            var result = new AppliedDiscountDto
            {
                OriginalPrice = listPrice,
                DiscountSource = discount.DiscountType.ToString()
            };

            // currentPrice is the value the cap and the final totals use. The per-tier breakdown
            // further down tracks its own running price separately.
            decimal currentPrice = listPrice;

            // A CascadeStrategy value that matches none of the cases leaves currentPrice equal to
            // listPrice, meaning no discount before the cap.
            switch (discount.CascadeStrategy)
            {
                // Example on a list price of 100 with percentages [10, 5]: 100 × 0.90 = 90, then
                // 90 × 0.95 = 85.5. The total discount is 14.5, not 15.
                case DiscountCascadeStrategy.Multiplicative:
                    // Sequential: Apply each discount to the result of previous
                    foreach (var percentage in discountPercentages)
                    {
                        // The percentage is divided as a decimal, so 5 gives 0.05 exactly with no
                        // integer truncation.
                        currentPrice = currentPrice * (1 - percentage / 100);
                    }
                    break;

                // With the same [10, 5] on 100, the sum is 15 and the price becomes 100 × 0.85 =
                // 85. Every percentage is taken from the original list price.
                case DiscountCascadeStrategy.Additive:
                    // Total: Sum all percentages and apply once
                    var totalDiscount = discountPercentages.Sum();
                    // Uses listPrice, not currentPrice, so the result depends only on the sum of
                    // the percentages.
                    currentPrice = listPrice * (1 - totalDiscount / 100);
                    break;

                // With [10, 5] on 100, only 10 is used, giving 90. The Any check gives 0 for an
                // empty list, because Max throws on an empty sequence.
                case DiscountCascadeStrategy.BestMatch:
                    // Highest: Apply only the highest discount
                    var maxDiscount = discountPercentages.Any() ? discountPercentages.Max() : 0;
                    // As with the additive case, the single percentage is applied to the original
                    // list price.
                    currentPrice = listPrice * (1 - maxDiscount / 100);
                    break;
            }

            // Apply max discount cap if defined
            if (discount.MaxDiscountPercentage.HasValue && discount.MaxDiscountPercentage.Value > 0)
            {
                // Despite its name, this holds an amount, not a percentage: the cap in currency.
                // With a cap of 12 on a list price of 100 it is 12.
                var totalDiscountPercentage = listPrice * (discount.MaxDiscountPercentage.Value / 100);
                // Continuing the example, the multiplicative discount of 14.5 exceeds 12, so the
                // price is raised to 88. An additive 8% discount would stay untouched. A cap of
                // zero or null means no cap.
                if ((listPrice - currentPrice) > totalDiscountPercentage)
                {
                    // After capping, the final figures come out as FinalPrice 88,
                    // TotalDiscountAmount 12 and TotalDiscountPercentage 12.
                    currentPrice = listPrice - totalDiscountPercentage;
                }
            }

            // Populate discount percentages (for backward compatibility)
            result.Discount1Percentage = discountPercentages.ElementAtOrDefault(0);
            // Discount1Amount and AfterDiscount1 always apply the first percentage to the list
            // price, whatever the cascade strategy or cap. They can therefore differ from the
            // totals computed from currentPrice.
            result.Discount1Amount = discountPercentages.Count > 0
                ? listPrice * (discountPercentages[0] / 100)
                : 0;
            // With an empty list this falls back to the list price, so AfterDiscount1 is never
            // left at zero.
            result.AfterDiscount1 = discountPercentages.Count > 0
                ? listPrice * (1 - discountPercentages[0] / 100)
                : listPrice;
            // ElementAtOrDefault yields 0 when the list has fewer entries, so unused slots show 0
            // rather than throwing.
            result.Discount2Percentage = discountPercentages.ElementAtOrDefault(1);
            result.Discount3Percentage = discountPercentages.ElementAtOrDefault(2);

            // Populate detailed tier calculations
            decimal runningPrice = listPrice;
            // The tier breakdown always chains percentages one after another, as the
            // multiplicative strategy does, even when the additive or best-match strategy set the
            // actual price. It also ignores the cap.
            for (int i = 0; i < discountPercentages.Count; i++)
            {
                var tierDiscount = discountPercentages[i];
                // Each step's amount is rounded to cents before it is subtracted. Example: 85.5 ×
                // 5% at a 90 base gives 4.50, and 90 − 4.50 = 85.50, the next BeforePrice.
                var tierDiscountAmount = Math.Round(runningPrice * tierDiscount / 100, 2);
                // Because the running price subtracts rounded amounts, the last AfterPrice can
                // drift by a cent from the unrounded chained price when many steps round.
                var tierAfterPrice = runningPrice - tierDiscountAmount;
                
                // TierSequence is renumbered from 1 by list position, not taken from the stored
                // tier rows. Flat-field percentages that were skipped for being zero therefore do
                // not leave gaps.
                result.AppliedTiers.Add(new AppliedDiscountTierDto
                {
                    TierSequence = i + 1,
                    TierName = $"Kademe {i + 1}",
                    DiscountPercentage = tierDiscount,
                    BeforePrice = runningPrice,
                    DiscountAmount = tierDiscountAmount,
                    AfterPrice = tierAfterPrice
                });
                
                // Carrying the after-price forward is what makes each step's BeforePrice equal the
                // previous step's AfterPrice.
                runningPrice = tierAfterPrice;
            }

            // Only the reported values are rounded to two places. The two lines below use the
            // unrounded currentPrice, so FinalPrice plus TotalDiscountAmount can differ from the
            // list price by a rounding cent.
            result.FinalPrice = Math.Round(currentPrice, 2);
            // Example: list price 100 with a chained 33.333% gives currentPrice 66.667, FinalPrice
            // 66.67 and TotalDiscountAmount 33.33.
            result.TotalDiscountAmount = Math.Round(listPrice - currentPrice, 2);
            // The zero check avoids dividing by zero. A list price of 0, or a negative one,
            // reports a 0% discount.
            result.TotalDiscountPercentage = listPrice > 0
                ? Math.Round((listPrice - currentPrice) / listPrice * 100, 2)
                : 0;

            // DiscountSource here is the enum name of the chosen rule's type, such as PRODUCT,
            // unlike the literal sources used by the early returns.
            return Result<AppliedDiscountDto>.Success(result);
        }
        catch (Exception ex)
        {
            // ex.Message is placed in the failure text, so callers get the underlying error
            // description but not the exception object.
            return Result<AppliedDiscountDto>.Failure($"İskonto hesaplanırken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets all discounts for a customer
    /// </summary>
    public async Task<Result<List<CustomerDiscountDto>>> GetCustomerDiscountsAsync(
        int customerId,
        CancellationToken cancellationToken = default)
    {
        // Any exception, including a null Customer navigation while mapping, becomes a failed
        // Result instead of being thrown.
        try
        {
            // Unlike the calculation query, this one keeps inactive, expired and not-yet-effective
            // rules. Only soft-deleted rows are dropped, so a listing shows every rule an admin
            // can still edit. The ordering by Priority descending, then EffectiveDate, matches the
            // order the calculation picks rules in.
            var discounts = await _context.Set<CustomerDiscount>()
                .AsNoTracking()
                .Include(d => d.Customer)
                .Include(d => d.Product)
                .Include(d => d.Category)
                .Where(d => d.CustomerId == customerId && !d.IsDeleted)
                .OrderByDescending(d => d.Priority)
                .ThenBy(d => d.EffectiveDate)
                .ToListAsync(cancellationToken);

            // Customer is dereferenced directly, while Product and Category use null-conditional
            // access. Product and category links are optional depending on the rule type, so their
            // fields come out null for rules that lack them.
            var dtos = discounts.Select(d => new CustomerDiscountDto
            {
                Id = d.Id,
                CustomerId = d.CustomerId,
                CustomerName = d.Customer.CompanyName ?? "",
                CustomerCode = d.Customer.PartnerCode,
                DiscountType = d.DiscountType,
                DiscountTypeText = GetDiscountTypeText(d.DiscountType),
                ProductId = d.ProductId,
                ProductCode = d.Product?.ProductCode,
                ProductName = d.Product?.ProductName,
                CategoryId = d.CategoryId,
                CategoryName = d.Category?.CategoryName,
                Discount1Percentage = d.Discount1Percentage,
                Discount2Percentage = d.Discount2Percentage,
                Discount3Percentage = d.Discount3Percentage,
                MinQuantity = d.MinQuantity,
                MaxQuantity = d.MaxQuantity,
                EffectiveDate = d.EffectiveDate,
                ExpiryDate = d.ExpiryDate,
                IsActive = d.IsActive,
                Priority = d.Priority,
                Description = d.Description,
                CreatedDate = d.CreatedDate,
                CreatedBy = d.CreatedBy,
                ModifiedDate = d.ModifiedDate,
                ModifiedBy = d.ModifiedBy
            }).ToList();

            // An empty list is a success, not a failure, when the customer has no undeleted rules.
            return Result<List<CustomerDiscountDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            return Result<List<CustomerDiscountDto>>.Failure($"İskontolar getirilirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks if a product is excluded for a customer
    /// </summary>
    public async Task<Result<bool>> IsProductExcludedAsync(
        int customerId,
        int productId,
        CancellationToken cancellationToken = default)
    {
        // Uses the same filter as the exclusion check at the start of CalculateDiscountAsync, so
        // both agree on whether a product is excluded.
        try
        {
            var isExcluded = await _context.Set<CustomerDiscountExclusion>()
                .AnyAsync(e => e.CustomerId == customerId
                    && e.ProductId == productId
                    && e.IsActive
                    && !e.IsDeleted, cancellationToken);

            // A customer or product id that matches nothing yields success with false, not a
            // failure.
            return Result<bool>.Success(isExcluded);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure($"İstisna kontrolü yapılırken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates a new customer discount
    /// </summary>
    public async Task<Result<CustomerDiscountDto>> CreateDiscountAsync(
        CreateCustomerDiscountDto dto,
        CancellationToken cancellationToken = default)
    {
        // Any failure during insert, reload or mapping is reported as a failed Result. A failure
        // after SaveChangesAsync still leaves the row inserted.
        try
        {
            // IsActive is always set to true and CreatedDate to the current UTC time, whatever the
            // DTO carries. No tiers are created here, so a new rule starts on its three flat
            // percentages.
            var discount = new CustomerDiscount
            {
                CustomerId = dto.CustomerId,
                DiscountType = dto.DiscountType,
                ProductId = dto.ProductId,
                CategoryId = dto.CategoryId,
                Discount1Percentage = dto.Discount1Percentage,
                Discount2Percentage = dto.Discount2Percentage,
                Discount3Percentage = dto.Discount3Percentage,
                MinQuantity = dto.MinQuantity,
                MaxQuantity = dto.MaxQuantity,
                EffectiveDate = dto.EffectiveDate,
                ExpiryDate = dto.ExpiryDate,
                Priority = dto.Priority,
                Description = dto.Description,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };

            // The entity is tracked as added, and SaveChangesAsync writes it; the
            // database-generated Id is then used for the reload below.
            await _context.Set<CustomerDiscount>().AddAsync(discount, cancellationToken);
            // Must run before the reload, since the following query looks the row up by the Id
            // assigned during this save.
            await _context.SaveChangesAsync(cancellationToken);

            // Reload with includes
            var created = await _context.Set<CustomerDiscount>()
                .Include(d => d.Customer)
                .Include(d => d.Product)
                .Include(d => d.Category)
                .FirstAsync(d => d.Id == discount.Id, cancellationToken);

            // ModifiedDate and ModifiedBy are left unset in this DTO, unlike in the update and
            // list methods.
            var result = new CustomerDiscountDto
            {
                Id = created.Id,
                CustomerId = created.CustomerId,
                CustomerName = created.Customer.CompanyName ?? "",
                CustomerCode = created.Customer.PartnerCode,
                DiscountType = created.DiscountType,
                DiscountTypeText = GetDiscountTypeText(created.DiscountType),
                ProductId = created.ProductId,
                ProductCode = created.Product?.ProductCode,
                ProductName = created.Product?.ProductName,
                CategoryId = created.CategoryId,
                CategoryName = created.Category?.CategoryName,
                Discount1Percentage = created.Discount1Percentage,
                Discount2Percentage = created.Discount2Percentage,
                Discount3Percentage = created.Discount3Percentage,
                MinQuantity = created.MinQuantity,
                MaxQuantity = created.MaxQuantity,
                EffectiveDate = created.EffectiveDate,
                ExpiryDate = created.ExpiryDate,
                IsActive = created.IsActive,
                Priority = created.Priority,
                Description = created.Description,
                CreatedDate = created.CreatedDate,
                CreatedBy = created.CreatedBy
            };

            // The returned DTO reflects the row as reloaded after saving, not the incoming
            // request.
            return Result<CustomerDiscountDto>.Success(result);
        }
        catch (Exception ex)
        {
            return Result<CustomerDiscountDto>.Failure($"İskonto oluşturulurken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Updates an existing customer discount
    /// </summary>
    public async Task<Result<CustomerDiscountDto>> UpdateDiscountAsync(
        int id,
        UpdateCustomerDiscountDto dto,
        CancellationToken cancellationToken = default)
    {
        // A failure during SaveChangesAsync or the reload is returned as a failed Result, so
        // callers never see a partial DTO.
        try
        {
            // The entity is loaded tracked, because the assignments below are persisted only
            // through change tracking. The lookup does not filter on IsDeleted, so a soft-deleted
            // rule can still be updated.
            var discount = await _context.Set<CustomerDiscount>()
                .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

            // A missing id is reported as a failure before any field is touched.
            if (discount == null)
            {
                return Result<CustomerDiscountDto>.Failure($"İskonto bulunamadı. ID: {id}");
            }

            // CustomerId is not among the assigned fields, so a rule cannot be moved to another
            // customer through this method.
            discount.DiscountType = dto.DiscountType;
            // ProductId and CategoryId are copied as given, including null, so switching
            // DiscountType without matching ids can leave the rule unable to match in the
            // calculation.
            discount.ProductId = dto.ProductId;
            // Together with DiscountType and ProductId, CategoryId decides which level of the
            // product, category and general lookup the rule can satisfy.
            discount.CategoryId = dto.CategoryId;
            // Tiers are not touched here. If the rule has undeleted tiers, these three flat values
            // remain unused by the calculation.
            discount.Discount1Percentage = dto.Discount1Percentage;
            // Zero here means this step is skipped by the calculation, not applied as 0%.
            discount.Discount2Percentage = dto.Discount2Percentage;
            // Like the other two flat fields, this is read only when the rule has no undeleted
            // tiers.
            discount.Discount3Percentage = dto.Discount3Percentage;
            // Null bounds mean no limit. Both bounds are inclusive in the calculation query.
            discount.MinQuantity = dto.MinQuantity;
            // Like MinQuantity, this is compared inclusively against the requested quantity.
            discount.MaxQuantity = dto.MaxQuantity;
            // The calculation compares these dates against UtcNow, so they are expected in UTC for
            // the window to line up.
            discount.EffectiveDate = dto.EffectiveDate;
            // A null expiry keeps the rule valid indefinitely once its effective date has passed.
            discount.ExpiryDate = dto.ExpiryDate;
            // Unlike creation, the active flag comes from the DTO, so a rule can be switched off
            // without being deleted.
            discount.IsActive = dto.IsActive;
            // Higher values win among rules of the same level in the calculation.
            discount.Priority = dto.Priority;
            // Free text, with no effect on the calculation.
            discount.Description = dto.Description;
            // ModifiedBy is not set here, although it is read back into the result below.
            discount.ModifiedDate = DateTime.UtcNow;

            // Persists every tracked change made above in one save.
            await _context.SaveChangesAsync(cancellationToken);

            // Reload with includes
            var updated = await _context.Set<CustomerDiscount>()
                .Include(d => d.Customer)
                .Include(d => d.Product)
                .Include(d => d.Category)
                .FirstAsync(d => d.Id == id, cancellationToken);

            // Mapped from the reloaded entity so that the navigation names match the new ProductId
            // and CategoryId.
            var result = new CustomerDiscountDto
            {
                Id = updated.Id,
                CustomerId = updated.CustomerId,
                CustomerName = updated.Customer.CompanyName ?? "",
                CustomerCode = updated.Customer.PartnerCode,
                DiscountType = updated.DiscountType,
                DiscountTypeText = GetDiscountTypeText(updated.DiscountType),
                ProductId = updated.ProductId,
                ProductCode = updated.Product?.ProductCode,
                ProductName = updated.Product?.ProductName,
                CategoryId = updated.CategoryId,
                CategoryName = updated.Category?.CategoryName,
                Discount1Percentage = updated.Discount1Percentage,
                Discount2Percentage = updated.Discount2Percentage,
                Discount3Percentage = updated.Discount3Percentage,
                MinQuantity = updated.MinQuantity,
                MaxQuantity = updated.MaxQuantity,
                EffectiveDate = updated.EffectiveDate,
                ExpiryDate = updated.ExpiryDate,
                IsActive = updated.IsActive,
                Priority = updated.Priority,
                Description = updated.Description,
                CreatedDate = updated.CreatedDate,
                CreatedBy = updated.CreatedBy,
                ModifiedDate = updated.ModifiedDate,
                ModifiedBy = updated.ModifiedBy
            };

            // Success carries the post-save state of the rule.
            return Result<CustomerDiscountDto>.Success(result);
        }
        catch (Exception ex)
        {
            return Result<CustomerDiscountDto>.Failure($"İskonto güncellenirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes a customer discount
    /// </summary>
    public async Task<Result> DeleteDiscountAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        // Errors during the lookup or save become a failed Result.
        try
        {
            // The lookup does not filter on IsDeleted, so deleting an already deleted id finds it
            // again, re-marks it, and still returns success.
            var discount = await _context.Set<CustomerDiscount>()
                .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

            // Only an id with no row at all is reported as not found.
            if (discount == null)
            {
                // The failure message includes the requested id.
                return Result.Failure($"İskonto bulunamadı. ID: {id}");
            }

            // A soft delete: the row stays in the table, and the calculation and listing queries
            // exclude it through their IsDeleted filters. Its tiers are not changed.
            discount.IsDeleted = true;
            // Records when the soft delete happened.
            discount.ModifiedDate = DateTime.UtcNow;

            // The flag change is written through change tracking on the loaded entity.
            await _context.SaveChangesAsync(cancellationToken);

            // Success means the row now carries IsDeleted.
            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"İskonto silinirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds a product exclusion for a customer
    /// </summary>
    public async Task<Result> AddExclusionAsync(
        int customerId,
        int productId,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        // Errors during the duplicate check or insert become a failed Result.
        try
        {
            // Check if already exists
            var exists = await _context.Set<CustomerDiscountExclusion>()
                .AnyAsync(e => e.CustomerId == customerId
                    && e.ProductId == productId
                    && !e.IsDeleted, cancellationToken);

            // The duplicate check ignores IsActive, so an existing inactive but undeleted
            // exclusion also blocks a new one. That row does not exclude the product from the
            // calculation, and it cannot be reactivated from this method.
            if (exists)
            {
                // Failure rather than success is returned, so callers can tell that nothing new
                // was written.
                return Result.Failure("Bu ürün için istisna zaten mevcut.");
            }

            // Only product-scoped fields are filled. Scope, CategoryId and the date range are left
            // at their defaults, and the calculation matches exclusions by ProductId alone.
            var exclusion = new CustomerDiscountExclusion
            {
                CustomerId = customerId,
                ProductId = productId,
                Reason = reason,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };

            // Tracked as added and written by the save on the next line.
            await _context.Set<CustomerDiscountExclusion>().AddAsync(exclusion, cancellationToken);
            // Inserted in a single save, with no reload.
            await _context.SaveChangesAsync(cancellationToken);

            // Success carries no id, so callers that need the new row must list exclusions again.
            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"İstisna eklenirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes a product exclusion for a customer
    /// </summary>
    public async Task<Result> RemoveExclusionAsync(
        int customerId,
        int productId,
        CancellationToken cancellationToken = default)
    {
        // Errors during the lookup or save become a failed Result.
        try
        {
            // Takes the first undeleted match whether active or not, the same set the duplicate
            // check in AddExclusionAsync looks at. Removing it lets a new exclusion be added
            // again.
            var exclusion = await _context.Set<CustomerDiscountExclusion>()
                .FirstOrDefaultAsync(e => e.CustomerId == customerId
                    && e.ProductId == productId
                    && !e.IsDeleted, cancellationToken);

            // Nothing undeleted matched, so the call fails.
            if (exclusion == null)
            {
                // No ids are included in this failure message.
                return Result.Failure("İstisna bulunamadı.");
            }

            // A soft delete, mirroring DeleteDiscountAsync. Once flagged, the row is skipped by
            // the calculation, the listing and the duplicate check.
            exclusion.IsDeleted = true;
            // Records when the exclusion was removed.
            exclusion.ModifiedDate = DateTime.UtcNow;

            // Persists the flag change on the tracked exclusion.
            await _context.SaveChangesAsync(cancellationToken);

            // Success means the exclusion no longer affects pricing or blocks a re-add.
            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"İstisna kaldırılırken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets all exclusions for a customer
    /// </summary>
    public async Task<Result<List<CustomerDiscountExclusionDto>>> GetCustomerExclusionsAsync(
        int customerId,
        CancellationToken cancellationToken = default)
    {
        // Errors during the query or mapping become a failed Result.
        try
        {
            // Keeps inactive and date-limited exclusions, dropping only soft-deleted ones. Rows
            // are ordered by Scope, then product code, and rows without a product sort first
            // within their scope because their key is the empty string.
            var exclusions = await _context.Set<CustomerDiscountExclusion>()
                .AsNoTracking()
                .Include(e => e.Customer)
                .Include(e => e.Product)
                .Include(e => e.Category)
                .Where(e => e.CustomerId == customerId && !e.IsDeleted)
                .OrderBy(e => e.Scope)
                .ThenBy(e => e.Product != null ? e.Product.ProductCode : "")
                .ToListAsync(cancellationToken);

            // Product and Category fields are null for exclusions that do not reference them.
            // Customer is read directly.
            var dtos = exclusions.Select(e => new CustomerDiscountExclusionDto
            {
                Id = e.Id,
                CustomerId = e.CustomerId,
                CustomerName = e.Customer.CompanyName ?? "",
                Scope = e.Scope,
                ScopeText = GetExclusionScopeText(e.Scope),
                ProductId = e.ProductId,
                ProductCode = e.Product?.ProductCode,
                ProductName = e.Product?.ProductName,
                CategoryId = e.CategoryId,
                CategoryName = e.Category?.CategoryName,
                EffectiveDate = e.EffectiveDate,
                ExpiryDate = e.ExpiryDate,
                Reason = e.Reason,
                IsActive = e.IsActive,
                CreatedDate = e.CreatedDate,
                CreatedBy = e.CreatedBy
            }).ToList();

            // An empty list is a success when the customer has no undeleted exclusions.
            return Result<List<CustomerDiscountExclusionDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            // The underlying exception message is appended to the failure text.
            return Result<List<CustomerDiscountExclusionDto>>.Failure($"İstisnalar getirilirken hata oluştu: {ex.Message}");
        }
    }

    #region Private Helper Methods

    /// <summary>
    /// Maps a rule type to the Turkish label shown in DTOs. Any value not listed falls back to its
    /// enum name, so a new type still gets a label without a code change here.
    /// </summary>
    private string GetDiscountTypeText(CustomerDiscountType type)
    {
        // The switch covers the three types the calculation uses plus VOLUME and CAMPAIGN, which
        // are labelled here but never selected when pricing.
        return type switch
        {
            CustomerDiscountType.GENERAL => "Genel İskonto",
            CustomerDiscountType.PRODUCT => "Ürün Bazlı",
            CustomerDiscountType.CATEGORY => "Kategori Bazlı",
            CustomerDiscountType.VOLUME => "Hacim Bazlı",
            CustomerDiscountType.CAMPAIGN => "Kampanya",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Maps an exclusion scope to its Turkish display label, falling back to the enum name for any
    /// unlisted value.
    /// </summary>
    private string GetExclusionScopeText(ExclusionScope scope)
    {
        // Only Product, Category and All have labels, and the fallback arm keeps the method from
        // throwing on other values.
        return scope switch
        {
            ExclusionScope.Product => "Ürün",
            ExclusionScope.Category => "Kategori",
            ExclusionScope.All => "Tümü",
            _ => scope.ToString()
        };
    }

    #endregion
}
