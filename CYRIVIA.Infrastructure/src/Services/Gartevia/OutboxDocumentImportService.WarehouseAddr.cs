/*
 * Holds a warehouse's city, district and street address as an immutable value whose generated
 * record equality compares these fields by value, so two instances with identical text are equal.
 */
using System.Text.Json;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Services;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    /// <summary>Depo bilgileri — isim + tüm adres alanları.</summary>
    private readonly partial record struct WarehouseAddr : System.IEquatable<WarehouseAddr>
    {
        /// <summary>
        /// Equality uses ordinal, case-sensitive string comparison, and default(WarehouseAddr)
        /// leaves each string null.
        /// </summary>
        public string City
        {
            get;
            // Init-only, so values are set in an object initializer and cannot change afterwards,
            // which keeps equality and hash codes stable.
            init;
        }
        public string District
        {
            get;
            init;
        }
        public string Address
        {
            get;
            init;
        }
    }
}
