namespace CYRIVIA.Domain.Enums.Finance;

/// <summary>Banka hareketinin türü.</summary>
public enum BankMovementType
{
    CustomerCollection = 0,
    Fee = 1,
}

/// <summary>Hareketin yönü: Credit hesaba giriş, Debit hesaptan çıkış.</summary>
public enum BankMovementDirection
{
    Credit = 0,
    Debit = 1,
}

/// <summary>Hareketin durumu: bankada gerçekleşti (Cleared), ekstreyle mutabık (Reconciled).</summary>
public enum BankMovementStatus
{
    Cleared = 0,
    Reconciled = 1,
}
