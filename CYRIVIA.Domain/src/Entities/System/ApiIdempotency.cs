namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Web API'nin idempotency kaydı. Client Idempotency-Key gönderir; aynı key ile
/// gelen ikinci istek bu tablodaki kaydı görür ve (varsa) saklanan response'u
/// döner.
/// </summary>
public class ApiIdempotency
{
    public int Id { get; set; }
    public string IdempotencyKey { get; set; } = null!;
    public string Endpoint { get; set; } = null!;
    /// <summary>SHA256 hex (request body'si aynı mı?)</summary>
    public string RequestHash { get; set; } = null!;
    /// <summary>
    /// Empty until the request completes; only then is there a response to replay.
    /// </summary>
    public string? ResponseJson { get; set; }
    public int? CreatedEntityId { get; set; }
    public int? UserId { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    /// <summary>0 = Processing, 1 = Completed, 2 = Failed</summary>
    public byte Status { get; set; }
    public DateTime? CompletedDate { get; set; }
}
