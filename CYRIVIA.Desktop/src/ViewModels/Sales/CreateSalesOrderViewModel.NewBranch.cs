/*
 * Saves a new branch customer under the selected customer, using the view model's new-branch
 * fields, and then selects it in the order form. The method picks a city code, builds a partner
 * code, saves the partner, then saves an optional shipping address against the new Id. After that
 * it reloads the branch list and leaves new-branch mode. IsLoading stays set for the whole run,
 * and every failure is reported through SetError instead of being rethrown.
 */
using CYRIVIA.Application.Interfaces;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Models;
using CYRIVIA.Shared.Constants;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    [RelayCommand]
    private async Task SaveNewBranchAsync()
    {
        // A missing customer fails with the same name-required message as a blank name.
        if (string.IsNullOrWhiteSpace(NewBranchName) || SelectedCustomer == null)
        {
            SetError("Şube adı zorunludur!");
            return;
        }

        IsLoading = true;
        ClearError();
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            // Şube il kodu: ana cari adresinin ili, yoksa cari kodundan çözülen il
            var parentAddress = CustomerAddresses.FirstOrDefault(a => a.IsShippingAddress)
                                ?? CustomerAddresses.FirstOrDefault();
            // This is null when the customer has no addresses or when the address's city row is
            // not found.
            var mainCity = parentAddress == null
                ? null
                : (await db.Set<City>().AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == parentAddress.CityId))?.CityCode;
            // The parent's city code is padded to two digits, so "6" becomes "06". If there is
            // none, the city is parsed from the customer code, and "01" is the last fallback.
            var branchCityCode = mainCity?.PadLeft(2, '0')
                                 ?? _codeGenerator.ParseCode(SelectedCustomer.PartnerCode)?.CityCode
                                 ?? "01";

            string branchCode;
            try
            {
                branchCode = await _codeGenerator.GenerateBranchCodeAsync(SelectedCustomer.PartnerCode, branchCityCode);
            }
            catch (ArgumentException)
            {
                // Kod üretilemezse mevcut şubelerin en büyük sıra numarasından türet
                var siblings = await db.Set<BusinessPartner>().AsNoTracking()
                    .Where(bp => bp.ParentCustomerId == SelectedCustomer!.Id)
                    .Select(bp => bp.PartnerCode)
                    .ToListAsync();
                // Sibling codes are read as "<code>-S<n>". For C100-S1, C100-S3 and C100-SX, only
                // 1 and 3 parse, so maxSeq is 3 and the new code is C100-S4. With no siblings the
                // code is C100-S1.
                int maxSeq = 0;
                foreach (var code in siblings)
                {
                    // A code holding "-S" more than once splits into three or more parts and is
                    // skipped.
                    var parts = code?.Split("-S");
                    if (parts?.Length == 2 && int.TryParse(parts[1], out var seq))
                        maxSeq = Math.Max(maxSeq, seq);
                }
                branchCode = $"{SelectedCustomer.PartnerCode}-S{maxSeq + 1}";
            }

            var newBranch = new BusinessPartner
            {
                CompanyName = NewBranchName.Trim(),
                PartnerType = BusinessPartnerType.Customer,
                ParentCustomerId = SelectedCustomer.Id,
                Phone = string.IsNullOrWhiteSpace(NewBranchPhone) ? null : NewBranchPhone.Trim(),
                Email = string.IsNullOrWhiteSpace(NewBranchEmail) ? null : NewBranchEmail.Trim(),
                IsActive = true,
                TaxNumber = SelectedCustomer.TaxNumber,
                TaxOffice = SelectedCustomer.TaxOffice,
                IdentificationType = SelectedCustomer.IdentificationType,
                IsRealPerson = SelectedCustomer.IsRealPerson,
                CustomerType = "SUBE",
                CurrencyId = SelectedCustomer.CurrencyId,
                PartnerCode = branchCode
            };

            db.Set<BusinessPartner>().Add(newBranch);
            // This first save is needed so newBranch.Id is set before the address refers to it as
            // EntityId.
            await db.SaveChangesAsync();

            // Branch adresi — parent adresinin CityId/CountryId'ni kopyala
            if (!string.IsNullOrWhiteSpace(NewBranchAddressLine))
            {
                int? cityId = parentAddress?.CityId;
                int? countryId = parentAddress?.CountryId;

                // Ana adreste il yoksa şube il kodundan (başında sıfırlı veya sıfırsız) çöz
                if (cityId == null)
                {
                    // City codes may be stored with or without a leading zero, so "06" is also
                    // tried as "6".
                    var rawCityCode = branchCityCode.TrimStart('0');
                    var city = await db.Set<City>().AsNoTracking()
                        .FirstOrDefaultAsync(c => c.CityCode == branchCityCode
                                               || c.CityCode == rawCityCode);
                    cityId = city?.Id;
                    countryId = city?.CountryId;
                }

                if (cityId != null)
                {
                    var branchAddress = new CYRIVIA.Domain.Entities.MDM.Address
                    {
                        AddressType = "SEVKIYAT",
                        IsShippingAddress = true,
                        EntityType = "BusinessPartner",
                        EntityId = newBranch.Id,
                        AddressLine1 = NewBranchAddressLine.Trim(),
                        CityId = cityId.Value,
                        CountryId = countryId ?? 1,
                        IsDefault = true,
                        IsActive = true
                    };

                    db.Set<CYRIVIA.Domain.Entities.MDM.Address>().Add(branchAddress);
                    // This sets the BusinessPartnerId property by name through the change tracker,
                    // which works only after the Add call has made the entry tracked.
                    db.Entry(branchAddress).Property("BusinessPartnerId").CurrentValue = newBranch.Id;
                    await db.SaveChangesAsync();
                }
                else
                {
                    // The branch is not rolled back here. The method goes on to select it and
                    // close new-branch mode, and this message stays visible.
                    SetError("Şube kaydedildi; adres için il çözülemedi — adresi MDM > Şubeler sayfasından il seçerek girin.");
                }
            }

            // SelectedBranch becomes null if the reloaded list does not contain the new Id.
            await LoadCustomerBranchesAsync(SelectedCustomer.Id);
            CustomerHasBranches = CustomerBranches.Count > 0;
            SelectedBranch = CustomerBranches.FirstOrDefault(cb => cb.Id == newBranch.Id);

            IsNewBranchMode = false;
            ClearNewBranchFields();
        }
        catch (Exception ex)
        {
            // If the exception comes after the first save, the branch stays in the database
            // without its address.
            SetError($"Şube kaydedilirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
