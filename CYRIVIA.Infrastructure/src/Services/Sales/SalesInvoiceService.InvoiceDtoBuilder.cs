/*
 * Turns a sales invoice entity into the InvoiceDto used by the Gartevia e-invoice models, reading
 * its customer, billing address, detail lines, products and sales order straight from navigation
 * properties. It first derives the profile and special-type flags. It then builds one postal
 * address, one line DTO per detail, per-rate tax subtotals, notes and monetary totals into a base
 * DTO. Optional blocks are attached afterwards in a fixed sequence: order reference, e-archive
 * info, export delivery and payment data, exchange rates, return reference and despatch
 * references. The only database reads are the default seller integrator settings and the export
 * bank account, both through _context.
 */
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// The invoice entity is only read, never changed. uuid becomes Uuid, and currencyCode feeds
    /// DocumentCurrencyCode, the note builders, the IBAN account currency and the exchange-rate
    /// blocks.
    /// </summary>
    private InvoiceDto BuildInvoiceDto(
        Domain.Entities.Sales.SalesInvoice invoice,
        string uuid,
        string currencyCode)
    {
        // The null-forgiving operator has no runtime effect, and later reads use ?., so a null
        // Customer gives an empty tax number and company name in the customer party, with scheme
        // "VKN".
        var customer = invoice.Customer!;
        var billingAddress = invoice.BillingAddress;

        // profileId drives three things: the "IHRACAT" export branch, the "EARSIVFATURA" e-archive
        // block, and the ProfileId value itself.
        var profileId = invoice.EInvoiceScenario.GetProfileId();
        var isExportInvoice = profileId == "IHRACAT";
        // When both isIhracKayitli and isExportInvoice are true, every tax category gets the ihraç
        // kayıtlı exemption code and text, because that check is evaluated first.
        var isIhracKayitli = SpecialInvoiceTypes.IsIhracKayitli(invoice.InvoiceTypeCode);
        var isTevkifat = SpecialInvoiceTypes.IsTevkifat(invoice.InvoiceTypeCode);
        // The withheld VAT is computed only for tevkifat types, and a null WithholdingTaxRate is
        // passed as 0.
        var withheldTax = isTevkifat ? SpecialInvoiceTypes.WithheldTax(invoice.TaxAmount, invoice.WithholdingTaxRate ?? 0) : 0m;

        // This single instance is shared. It is the customer PostalAddress, and for export
        // invoices it is also the DeliveryAddress and an argument to BuildExportDeliveryParty. A
        // missing billing address leaves street-level fields null but still yields "İstanbul" and
        // "TR"/"Türkiye".
        var postalAddress = new AddressDto
        {
            StreetName = billingAddress?.StreetName,
            BuildingName = billingAddress?.BuildingName,
            BuildingNumber = billingAddress?.BuildingNumber,
            CitySubdivisionName = billingAddress?.District?.DistrictName,
            CityName = billingAddress?.City?.CityName ?? "İstanbul",
            PostalZone = billingAddress?.PostalCode,
            Room = billingAddress?.Room,
            BlockName = billingAddress?.BlockName,
            Region = billingAddress?.Region,
            Country = new CountryDto
            {
                IdentificationCode = billingAddress?.Country?.CountryCode ?? "TR",
                Name = billingAddress?.Country?.CountryName ?? "Türkiye"
            }
        };

        // Kalem indirimi için AllowanceCharge blokları (InvoiceLine alanına girer).
        var invoiceLines = new List<InvoiceLineDto>();
        var lineNo = 1;
        // allowanceSum collects the line discount amounts from InvoiceAllowanceBuilder, and
        // LegalMonetaryTotal later combines them with the header remainder.
        var allowanceSum = 0m;
        // LINQ OrderBy is stable, so details sharing a LineNumber keep their collection order.
        foreach (var detail in invoice.Details.OrderBy(d => d.LineNumber))
        {
            // The stored LineTotal is used when positive, otherwise Quantity × UnitPrice. For
            // example, LineTotal 0, quantity 3 and price 12.50 give 37.50. The grouped subtotals
            // below apply the same rule, so line and header taxable amounts add up alike.
            var lineAmount = detail.LineTotal > 0 ? detail.LineTotal : detail.Quantity * detail.UnitPrice;
            // When the mapper returns null or empty, the unit code falls back to "C62".
            var unitCode = DespatchLineInput.MapUnitCode(detail.Unit?.UnitCode, detail.Unit?.UnitName);
            if (string.IsNullOrEmpty(unitCode))
                unitCode = "C62";

            // Kalem indirimi: yüzde veya tutar.
            var lineAllowance = InvoiceAllowanceBuilder.ForLine(
                detail.Quantity,
                detail.UnitPrice,
                detail.DiscountPercent,
                detail.DiscountAmount,
                "İskonto");
            // A null result means the line has no discount, and AllowanceCharges then stays null
            // instead of holding an empty list.
            if (lineAllowance != null)
                allowanceSum += lineAllowance.Value.Amount;

            // Each line carries its own allowance, item identity, unit price and a single VAT
            // subtotal. These are built from detail fields except the tax category, which follows
            // the invoice-level flags.
            invoiceLines.Add(new InvoiceLineDto
            {
                Id = lineNo.ToString(),
                InvoicedQuantity = new QuantityDto
                {
                    Value = detail.Quantity,
                    UnitCode = unitCode
                },
                LineExtensionAmount = lineAmount,
                AllowanceCharges = lineAllowance == null
                    ? null
                    : new List<AllowanceChargeDto>
                    {
                        new()
                        {
                            // In UBL, a false ChargeIndicator marks this entry as an allowance
                            // (deduction) rather than a surcharge.
                            ChargeIndicator = false,
                            AllowanceChargeReason = lineAllowance.Value.Reason,
                            MultiplierFactorNumeric = lineAllowance.Value.Ratio,
                            Amount = lineAllowance.Value.Amount,
                            BaseAmount = lineAllowance.Value.BaseAmount
                        }
                    },
                Item = new ItemDto
                {
                    Name = detail.Product?.ProductName ?? $"Kalem {lineNo}",
                    SellersItemIdentification = string.IsNullOrWhiteSpace(detail.Product?.ProductCode)
                        ? null
                        : new ItemIdentificationDto { Id = detail.Product.ProductCode },
                    // GTIP kodu UBL'de CommodityClassification/ItemClassificationCode[@listID=GTIP] olarak gider.
                    CommodityClassifications = isExportInvoice && !string.IsNullOrWhiteSpace(detail.Product?.GtipCode)
                        ? new List<CommodityClassificationDto>
                        {
                            new()
                            {
                                // The GTIP classification is emitted only on export invoices whose
                                // product has a non-blank GtipCode, and the code is trimmed.
                                ItemClassificationCode = new ClassificationCodeDto
                                {
                                    Value = detail.Product.GtipCode.Trim(),
                                    ListId = "GTIP"
                                }
                            }
                        }
                        : null
                },
                Price = new PriceDto
                {
                    PriceAmount = detail.UnitPrice
                },
                TaxTotal = new TaxTotalDto
                {
                    TaxAmount = detail.TaxAmount,
                    TaxSubtotals = new List<TaxSubtotalDto>
                    {
                        new()
                        {
                            // The taxable amount is the same lineAmount used for
                            // LineExtensionAmount, so each line's base and extension amount match.
                            TaxableAmount = lineAmount,
                            TaxAmount = detail.TaxAmount,
                            Percent = detail.TaxRate,
                            TaxCategory = new TaxCategoryDto
                            {
                                TaxExemptionReasonCode = isIhracKayitli ? "701" : (isExportInvoice ? "301" : null),
                                TaxExemptionReason = isIhracKayitli
                                    ? "İhraç Kayıtlı Satış"
                                    : (isExportInvoice ? "11/1-a Mal ihracatı" : null),
                                TaxScheme = new TaxSchemeDetailDto
                                {
                                    Id = "0015",
                                    Name = "KDV"
                                }
                            }
                        }
                    }
                }
            });
            // The counter advances only after the line is added, so the fallback item name "Kalem
            // n" matches that line's Id.
            lineNo++;
        }

        // Aynı KDV oranındaki kalemleri grupla (matrah = LineTotal toplamı).
        var taxSubtotals = invoice.Details
            .GroupBy(d => d.TaxRate)
            .Select(g => new TaxSubtotalDto
            {
                TaxableAmount = g.Sum(d => d.LineTotal > 0 ? d.LineTotal : d.Quantity * d.UnitPrice),
                TaxAmount = g.Sum(d => d.TaxAmount),
                Percent = g.Key,
                TaxCategory = new TaxCategoryDto
                {
                    TaxExemptionReasonCode = isIhracKayitli ? "701" : (isExportInvoice ? "301" : null),
                    TaxExemptionReason = isIhracKayitli
                        ? "İhraç Kayıtlı Satış"
                        : (isExportInvoice ? "11/1-a Mal ihracatı" : null),
                    TaxScheme = new TaxSchemeDetailDto
                    {
                        Id = "0015",
                        Name = "KDV"
                    }
                }
            })
            .ToList();

        // Genel (başlık) iskonto — kalem indirimleri düşüldükten sonraki artık kısım.
        var headerAllowance = Math.Max(0m, invoice.DiscountAmount - invoice.Details.Sum(d => d.DiscountAmount));

        // E-Fatura'ya giden notlar: yazıyla tutar, isteğe bağlı manuel notlar.
        var notes = new List<string>();
        // The amount-in-words note is always added first. The ihraç kayıtlı legal text, the
        // free-text notes and the registry line follow in that order, and the export and
        // exchange-rate notes are appended after the DTO is built.
        notes.Add(AmountToWordsConverter.ToInvoiceNote(invoice.TotalAmount, currencyCode));
        if (isIhracKayitli)
        {
            notes.Add(
                "3065 sayılı Katma Değer Vergisi Kanununun (11/1-c) maddesi hükümlerine göre, ihraç edilmek şartıyla teslim edildiğinden Katma Değer Vergisi tahsil edilmemiştir.");
        }
        if (!string.IsNullOrEmpty(invoice.Notes))
            notes.Add(invoice.Notes!);

        // Ticari sicil: aktif/varsayılan satıcı ayarlarındaki ticaret sicil no + işletme merkezi.
        var sellerSettings = _context.IntegratorSettings.FirstOrDefault(s =>
            s.IsActive && s.IsDefault && s.Type == CYRIVIA.Domain.Entities.Integration.IntegratorType.Gartevia);
        // Only the first active, default Gartevia integrator row is considered. The registry note
        // needs a non-empty RegistryNo, and a null Headquarters interpolates as empty text.
        if (sellerSettings != null && !string.IsNullOrEmpty(sellerSettings.RegistryNo))
            notes.Add($"Sicil No: {sellerSettings.RegistryNo} İşletme Merkezi: {sellerSettings.Headquarters}");

        // Totals: TaxExclusiveAmount is Subtotal minus line allowances plus the header remainder
        // (invoice DiscountAmount minus the details' DiscountAmount, floored at 0). For example,
        // Subtotal 1000, line allowances 100, invoice discount 150 and detail discounts 100 give
        // 1000 − (100 + 50) = 850 and AllowanceTotalAmount 150. A zero total leaves
        // AllowanceTotalAmount null. IssueTime uses the invoice time unless it is exactly
        // midnight, when the current local time is used.
        var invoiceDto = new InvoiceDto
        {
            Uuid = uuid,
            Id = invoice.InvoiceNumber,
            IssueDate = invoice.InvoiceDate.ToString("yyyy-MM-dd"),
            IssueTime = (invoice.InvoiceDate.TimeOfDay > TimeSpan.Zero ? invoice.InvoiceDate : DateTime.Now)
                .ToString("HH:mm:ss"),
            ProfileId = profileId,
            InvoiceTypeCode = invoice.InvoiceTypeCode ?? "SATIS",
            DocumentCurrencyCode = currencyCode,
            Notes = notes.Count > 0 ? notes : null,
            AccountingSupplierParty = _eInvoiceService.CreateSupplierPartyInfo(),
            AccountingCustomerParty = new PartyInfoDto
            {
                Party = new PartyDto
                {
                    PartyIdentifications = new List<PartyIdentificationDto>
                    {
                        new()
                        {
                            // The scheme follows the tax-number length: exactly 11 characters
                            // gives "TCKN", any other length or a null number gives "VKN", so a
                            // 10-digit number is sent as "VKN".
                            Id = new IdentificationDto
                            {
                                Value = customer?.TaxNumber ?? "",
                                SchemeId = customer?.TaxNumber?.Length == 11 ? "TCKN" : "VKN"
                            }
                        }
                    },
                    PartyName = new PartyNameDto
                    {
                        Name = customer?.CompanyName ?? ""
                    },
                    PostalAddress = postalAddress,
                    PartyTaxScheme = !string.IsNullOrWhiteSpace(customer?.TaxOffice)
                        ? new PartyTaxSchemeDto
                        {
                            TaxScheme = new TaxSchemeDto
                            {
                                Name = customer.TaxOffice
                            }
                        }
                        : null
                }
            },
            TaxTotals = new List<TaxTotalDto>
            {
                new()
                {
                    // The header tax amount comes from invoice.TaxAmount rather than the sum of
                    // subtotals. Subtotals are grouped by TaxRate in detail order and use the same
                    // exemption category as the lines.
                    TaxAmount = invoice.TaxAmount,
                    TaxSubtotals = taxSubtotals
                }
            },
            LegalMonetaryTotal = new MonetaryTotalDto
            {
                LineExtensionAmount = invoice.Subtotal,
                TaxExclusiveAmount = invoice.Subtotal - (allowanceSum + headerAllowance),
                TaxInclusiveAmount = invoice.TotalAmount,
                AllowanceTotalAmount = (allowanceSum + headerAllowance) > 0 ? (allowanceSum + headerAllowance) : null,
                PayableAmount = SpecialInvoiceTypes.PayableAmount(
                    invoice.InvoiceTypeCode, invoice.TotalAmount, invoice.TaxAmount, invoice.WithholdingTaxRate)
            },
            // KDV Tevkifatı: tevkifat faturasında tevkif edilen KDV tutarı (WithholdingTaxTotal).
            WithholdingTaxTotals = isTevkifat && withheldTax > 0 && !string.IsNullOrWhiteSpace(invoice.WithholdingTaxCode)
                ? new List<TaxTotalDto>
                {
                    new()
                    {
                        // The withholding block appears only for tevkifat types with a positive
                        // withheld amount and a non-blank WithholdingTaxCode, which is used as
                        // both scheme Id and TaxTypeCode.
                        TaxAmount = withheldTax,
                        TaxSubtotals = new List<TaxSubtotalDto>
                        {
                            new()
                            {
                                // The withholding base is the invoice's whole VAT amount, and the
                                // percent is the withholding rate, or 0 when it is null.
                                TaxableAmount = invoice.TaxAmount,
                                TaxAmount = withheldTax,
                                Percent = invoice.WithholdingTaxRate ?? 0,
                                TaxCategory = new TaxCategoryDto
                                {
                                    TaxScheme = new TaxSchemeDetailDto
                                    {
                                        Id = invoice.WithholdingTaxCode!,
                                        Name = "KDV Tevkifatı",
                                        TaxTypeCode = invoice.WithholdingTaxCode!
                                    }
                                }
                            }
                        }
                    }
                }
                : null,
            InvoiceLines = invoiceLines
        };

        // Satış siparişine dayalı fatura: sipariş no / tarihi (OrderReference).
        if (invoice.SalesOrder != null)
        {
            // An order reference is written only when a SalesOrder is attached, and it uses that
            // order's number and date.
            invoiceDto.OrderReference = new OrderReferenceDto
            {
                Id = invoice.SalesOrder.OrderNumber,
                IssueDate = invoice.SalesOrder.OrderDate.ToString("yyyy-MM-dd")
            };
        }

        if (profileId == "EARSIVFATURA")
        {
            // E-archive invoices are marked for electronic delivery, and the customer email may be
            // null.
            invoiceDto.EArchiveInvoiceInfo = new EArchiveInfoDto
            {
                DeliveryType = "ELEKTRONIK",
                EmailAddress = customer?.Email
            };
        }

        // For exports, the customer party built above is replaced by the customs party, so the
        // buyer's own details survive only in the delivery party and delivery address.
        if (isExportInvoice)
        {
            // Gümrük Müdürlüğü özel muhatap alıcı.
            invoiceDto.AccountingCustomerParty = CreateCustomsMinistryParty();

            // The bank account is queried only when an id is set. A missing row yields null, which
            // skips PaymentMeans and passes null bank fields to the note builder.
            var exportBank = invoice.ExportBankAccountId == null
                ? null
                : _context.Set<Domain.Entities.Finance.BankAccount>().FirstOrDefault(b => b.Id == invoice.ExportBankAccountId.Value);

            // Delivery is built whenever the invoice is an export, even when no incoterm or bank
            // data exists.
            invoiceDto.Delivery = new DeliveryDto
            {
                DeliveryParty = BuildExportDeliveryParty(customer, postalAddress),
                DeliveryAddress = postalAddress,
            };

            // Teslimat şartı (Incoterms).
            if (!string.IsNullOrWhiteSpace(invoice.ExportIncoterm))
            {
                // Delivery terms are added only for a non-blank incoterm, trimmed and tagged with
                // the "INCOTERMS" scheme.
                invoiceDto.Delivery.DeliveryTerms = new List<DeliveryTermsDto>
                {
                    new()
                    {
                        Id = new IdentificationDto
                        {
                            Value = invoice.ExportIncoterm.Trim(),
                            SchemeId = "INCOTERMS"
                        }
                    }
                };
            }

            // Ödeme yöntemi / IBAN (PaymentMeans).
            if (exportBank != null && !string.IsNullOrWhiteSpace(exportBank.IBAN))
            {
                // Payment details need a bank with a non-blank IBAN. The account currency is the
                // document currency, and the free-text payment method goes into InstructionNote.
                invoiceDto.PaymentMeans = new PaymentMeansDto
                {
                    PaymentMeansCode = "1",
                    InstructionNote = invoice.ExportPaymentMethod,
                    PayeeFinancialAccount = new FinancialAccountDto
                    {
                        Id = exportBank.IBAN,
                        CurrencyCode = currencyCode,
                        FinancialInstitutionBranch = new FinancialInstitutionDto
                        {
                            Name = exportBank.BranchName,
                            FinancialInstitution = new FinancialInstitutionDetailDto
                            {
                                Name = exportBank.BankName
                            }
                        }
                    }
                };
            }

            // İhracat parametre notu.
            invoiceDto.Notes ??= new List<string>();
            // The incoterm, payment method and bank fields reach the export note as raw values
            // here, so they appear in the notes even when the structured blocks above were
            // skipped.
            var exportParameterNote = CYRIVIA.Shared.Extensions.ExportNoteBuilder.Build(
                invoice.ExportOrigin,
                invoice.ExportIncoterm,
                invoice.ExportPaymentMethod,
                exportBank?.BankName,
                exportBank?.BranchName,
                exportBank?.IBAN,
                invoice.ExportPackageKap,
                invoice.ExportPackageKoli,
                invoice.ExportGrossWeight,
                invoice.ExportNetWeight,
                invoice.ExportFreightAmount,
                currencyCode,
                invoice.ExportTransportMode);
            // The export note is appended only when the builder returns non-blank text.
            if (!string.IsNullOrWhiteSpace(exportParameterNote))
                invoiceDto.Notes.Add(exportParameterNote);
        }

        // Döviz faturasında kur bilgisi TaxExchangeRate / PricingExchangeRate olarak gider, kur notu eklenir.
        if (!string.Equals(currencyCode, "TRY", StringComparison.OrdinalIgnoreCase) && invoice.ExchangeRate > 1)
        {
            // Exchange blocks need a non-TRY currency (compared case-insensitively) and a rate
            // above 1. For example, "usd" at 32.5 gets both blocks, while a rate of exactly 1 gets
            // none. Tax and pricing rates carry identical values dated on the invoice date.
            invoiceDto.TaxExchangeRate = new ExchangeRateDto
            {
                SourceCurrencyCode = currencyCode,
                TargetCurrencyCode = "TRY",
                CalculationRate = invoice.ExchangeRate,
                Date = invoice.InvoiceDate.ToString("yyyy-MM-dd")
            };
            // The pricing rate repeats the tax rate block field for field.
            invoiceDto.PricingExchangeRate = new ExchangeRateDto
            {
                SourceCurrencyCode = currencyCode,
                TargetCurrencyCode = "TRY",
                CalculationRate = invoice.ExchangeRate,
                Date = invoice.InvoiceDate.ToString("yyyy-MM-dd")
            };
            // The exchange-rate note is built from currency, rate and invoice date, and it lands
            // after any export note.
            var fxNote = CYRIVIA.Shared.Extensions.ExchangeRateNoteBuilder.Build(
                currencyCode, invoice.ExchangeRate, invoice.InvoiceDate);
            // A blank exchange-rate note is skipped, so no empty string enters Notes.
            if (!string.IsNullOrWhiteSpace(fxNote))
            {
                invoiceDto.Notes ??= new List<string>();
                invoiceDto.Notes.Add(fxNote);
            }
        }

        // A return reference is written only for type "IADE" with a non-empty original invoice
        // number. Its IssueDate is null when OriginalInvoiceDate is not set.
        if (invoice.InvoiceTypeCode == "IADE" && !string.IsNullOrEmpty(invoice.OriginalInvoiceNumber))
        {
            invoiceDto.BillingReferences = new List<BillingReferenceDto>
            {
                new()
                {
                    InvoiceDocumentReference = new BillingDocRefDto
                    {
                        Id = invoice.OriginalInvoiceNumber,
                        IssueDate = invoice.OriginalInvoiceDate?.ToString("yyyy-MM-dd"),
                        DocumentType = "FATURA"
                    }
                }
            };
        }

        // İrsaliye bağlantısı (DespatchDocumentReference).
        if (!string.IsNullOrWhiteSpace(invoice.DispatchNumber))
        {
            // DispatchNumber is a comma-separated list. For example, "A1, A2,,A1" becomes A1 and
            // A2, using ordinal, case-sensitive Distinct. Every reference shares the single
            // DispatchDate.
            var dispatchRefs = invoice.DispatchNumber.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Distinct()
                .Select(no => new DocumentReferenceDto
                {
                    Id = no,
                    IssueDate = invoice.DispatchDate?.ToString("yyyy-MM-dd")
                })
                .ToList();
            // Input made only of commas and spaces, such as " , ", produces no entries, and
            // DespatchDocumentReferences then stays unset instead of becoming an empty list.
            if (dispatchRefs.Count > 0)
                invoiceDto.DespatchDocumentReferences = dispatchRefs;
        }

        // The returned DTO holds freshly built objects, apart from the postalAddress instance
        // shared between the customer party and the delivery section.
        return invoiceDto;
    }
}
