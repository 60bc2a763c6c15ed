/*
 * Renders a dispatch load check to PDF bytes, with an optional banner.
 */
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Reporting.Sales;

public interface IDispatchPickingListPdfService
{
    byte[] Generate(DispatchLoadCheckDto liste, string? banner = null);
}
