/*
 * Renders a list of delivery notes to a picking-list PDF, as bytes or a file.
 */
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Reporting.Sales;

public interface IWarehousePickingListPdfService
{
    byte[] Generate(IReadOnlyList<DeliveryNoteDto> deliveryNotes);
    void GeneratePdf(List<DeliveryNoteDto> deliveryNotes, string filePath);
}
