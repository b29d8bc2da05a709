namespace MitaRix.DesktopPos.Models;

public class TopUpRequest
{
    public string CardUid { get; set; } = string.Empty;
    public Guid SubjectId { get; set; }
    public string? SubjectType { get; set; }
    public decimal Amount { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public class TopUpResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public decimal PreviousBalance { get; set; }
    public decimal TopUpAmount { get; set; }
    public decimal NewBalance { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;

    public string FormattedTopUpAmount => $"{TopUpAmount:N2} ₺";
    public string FormattedNewBalance => $"{NewBalance:N2} ₺";
}

public class DeductRequest
{
    public string CardUid { get; set; } = string.Empty;
    public Guid SubjectId { get; set; }
    public string? SubjectType { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public class DeductResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public decimal PreviousBalance { get; set; }
    public decimal DeductAmount { get; set; }
    public decimal NewBalance { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;

    public string FormattedDeductAmount => $"{DeductAmount:N2} ₺";
    public string FormattedNewBalance => $"{NewBalance:N2} ₺";
}

/// <summary>
/// Body of the online sale call. No job of this program sells, so nothing sets a field of it.
/// </summary>
public class SaleRequest
{
}

/// <summary>
/// What a sale receipt prints besides its lines.
/// </summary>
public class SaleResponse
{
    public string ReceiptNo { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// Body and answer of the online refund call. No job of this program makes that call (SyncEngine
/// sends queued refunds itself), so nothing sets or reads a field of them.
/// </summary>
public class RefundSaleRequest
{
}

public class RefundSaleResponse
{
}
