namespace MitaRix.DesktopPos.Models;

public class BlockedProductInfo
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
}

/// <summary>
/// A wallet as the server's inquiry or the offline cache returns it. Balance is changed in place by
/// the view models, which raise the notification themselves.
/// </summary>
public class WalletInquiryModel
{
    public bool Found { get; set; }
    public Guid SubjectId { get; set; }
    public string? SubjectType { get; set; }
    public string? TypeLabel { get; set; }
    public string FullName { get; set; } = string.Empty;
    public int SchoolNumber { get; set; }
    public string Identifier { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string CardUid { get; set; } = string.Empty;
    public decimal Balance { get; set; }
    public decimal? DailyLimit { get; set; }
    public decimal TodaySpent { get; set; }
    public decimal? RemainingDailyLimit { get; set; }
    public List<BlockedProductInfo> BlockedProducts { get; set; } = new();
}

/// <summary>
/// One entry of a name, class, school number or card search.
/// </summary>
public class CustomerSearchResult
{
    public Guid Id { get; set; }
    public string SubjectType { get; set; } = "Student";
    public string TypeLabel { get; set; } = "Öğrenci";
    public string FullName { get; set; } = string.Empty;
    public string Identifier { get; set; } = string.Empty;
    public string SubDetail { get; set; } = string.Empty;
    public string CardUid { get; set; } = string.Empty;
    public decimal Balance { get; set; }
}
