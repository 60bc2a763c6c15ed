using System.IO;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.Services;

/// <summary>Cari kartına eklenen belgeler.</summary>
public interface ICustomerDocumentService
{
    /// <summary>
    /// Dosyayı okuyup cariye belge olarak verilen context'e ekler; kaydetmez, çağıranın
    /// SaveChanges'i (ve işlemi) ile birlikte yazılır.
    /// </summary>
    Task<CustomerDocument> StageAsync(CyriviaDbContext context, int customerId, string sourcePath,
        string documentType, string? userName);
}

/// <summary>Belgeyi içeriğiyle birlikte Customer.CustomerDocuments tablosunda tutar.</summary>
public sealed class CustomerDocumentService : ICustomerDocumentService
{
    public async Task<CustomerDocument> StageAsync(CyriviaDbContext context, int customerId, string sourcePath,
        string documentType, string? userName)
    {
        var bytes = await File.ReadAllBytesAsync(sourcePath);
        var belge = new CustomerDocument
        {
            CustomerId = customerId,
            DocumentType = documentType,
            FileName = Path.GetFileName(sourcePath),
            FileSize = bytes.LongLength,
            FileData = bytes,
            UploadedBy = userName,
        };
        context.Set<CustomerDocument>().Add(belge);
        return belge;
    }
}
