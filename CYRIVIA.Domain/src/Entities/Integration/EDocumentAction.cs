namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// E-Belge aksiyon tipleri
/// </summary>
public enum EDocumentAction
{
    /// <summary>
    /// No Description attributes here, so these values have no Turkish display label.
    /// </summary>
    Create = 1,
    Send = 2,
    Query = 3,
    Approve = 4,
    Reject = 5,
    Cancel = 6,
    Download = 7,
    Archive = 8
}
