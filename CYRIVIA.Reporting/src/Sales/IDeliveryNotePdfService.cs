/*
 * Contract turning a delivery note into PDF bytes or a file, with an optional preview banner.
 */
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Reporting.Sales;

public interface IDeliveryNotePdfService
{
    byte[] Generate(DeliveryNoteDto deliveryNote, string? previewBanner = null);
    void GeneratePdf(DeliveryNoteDto deliveryNote, string filePath, string? previewBanner = null);
}
