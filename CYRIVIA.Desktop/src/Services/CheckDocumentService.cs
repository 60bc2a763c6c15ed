namespace CYRIVIA.Desktop.Services;

/// <summary>Çek görüntüleri/belgeleri servisi; ekranlar çek belgelerini doğrudan okur, bu servisin çağrılan üyesi yoktur.</summary>
public interface ICheckDocumentService
{
}

/// <summary>Kayıtlı <see cref="ICheckDocumentService"/>.</summary>
public sealed class CheckDocumentService : ICheckDocumentService
{
}
