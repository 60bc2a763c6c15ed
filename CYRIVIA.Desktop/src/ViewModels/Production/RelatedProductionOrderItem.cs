/*
 * Immutable positional record of five values, where instances with equal values compare equal.
 */
using System;

namespace CYRIVIA.Desktop.ViewModels.Production;

public record RelatedProductionOrderItem(
    int Id,
    string OrderNumber,
    DateTime OrderDate,
    string StatusText,
    decimal PlannedQuantity);
