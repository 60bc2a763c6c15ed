using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Satış faturası servisi interface
/// </summary>
public interface ISalesInvoiceService
{
    /// <summary>
    /// Fatura detayını getir
    /// </summary>
    Task<Result<SalesInvoiceDto>> GetInvoiceByIdAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fatura listesi getir (filtreleme ile)
    /// </summary>
    Task<PagedResult<SalesInvoiceDto>> GetInvoicesAsync(InvoiceFilterDto filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Siparişe ait faturaları getir
    /// </summary>
    Task<Result<List<SalesInvoiceDto>>> GetInvoicesByOrderIdAsync(int orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cariye ait faturaları getir
    /// </summary>
    Task<Result<List<SalesInvoiceDto>>> GetInvoicesByCustomerIdAsync(int customerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Yeni fatura oluştur
    /// </summary>
    Task<Result<SalesInvoiceDto>> CreateInvoiceAsync(CreateSalesInvoiceDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fatura güncelle
    /// </summary>
    Task<Result<SalesInvoiceDto>> UpdateInvoiceAsync(int id, CreateSalesInvoiceDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Siparişten fatura oluştur
    /// </summary>
    Task<Result<SalesInvoiceDto>> CreateInvoiceFromOrderAsync(int orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sevk irsaliyesinden fatura oluştur
    /// </summary>
    Task<Result<SalesInvoiceDto>> CreateInvoiceFromDeliveryNoteAsync(int deliveryNoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds one invoice from several delivery notes, where the single-note overload builds it
    /// from one. The result is always a single invoice, so the given notes end up together on that
    /// invoice. An empty or duplicated id list is handled by the implementation and reported
    /// through the Result.
    /// </summary>
    Task<Result<SalesInvoiceDto>> CreateInvoiceFromDeliveryNotesAsync(List<int> deliveryNoteIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Faturayı kesilmiş duruma getir
    /// </summary>
    Task<Result> IssueInvoiceAsync(int invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fatura iptal et
    /// </summary>
    Task<Result> CancelInvoiceAsync(int id, string? cancellationReason = null, CancellationToken cancellationToken = default, bool force = false);

    /// <summary>
    /// Fatura sil
    /// </summary>
    Task<Result> DeleteInvoiceAsync(int id, CancellationToken cancellationToken = default, bool force = false);

    /// <summary>
    /// Ödeme kaydı oluştur
    /// </summary>
    Task<Result> RecordPaymentAsync(CreateInvoicePaymentDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-fatura oluştur
    /// </summary>
    Task<Result> GenerateEInvoiceAsync(int invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-fatura durumu sorgula
    /// </summary>
    Task<Result<string>> CheckEInvoiceStatusAsync(int invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-faturayı yeniden gönder
    /// </summary>
    Task<Result> ResendEInvoiceAsync(int invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-faturanın UUID'sini bul ve faturaya bağla
    /// </summary>
    Task<Result<string>> FindAndLinkEInvoiceUUIDAsync(int invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-fatura PDF'ini al
    /// </summary>
    Task<Result<byte[]>> GetEInvoicePdfAsync(int invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// E-faturayı ekranda görüntüle
    /// </summary>
    Task<Result<string>> GetEInvoiceViewAsync(int invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fatura numarası oluştur
    /// </summary>
    Task<Result<string>> GenerateInvoiceNumberAsync(bool isExport = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Vadesi geçmiş faturaların listesini getir
    /// </summary>
    Task<Result<List<SalesInvoiceDto>>> GetOverdueInvoicesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Cari borç bakiyesini getir
    /// </summary>
    Task<Result<decimal>> GetCustomerBalanceAsync(int customerId, CancellationToken cancellationToken = default);
}
