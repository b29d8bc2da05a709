using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

/// <summary>
/// Default shape of the bootstrap payload. The school name is only a placeholder until the server
/// sends one.
/// </summary>
public class BootstrapData
{
    public string SchoolName { get; set; } = "CepteKampüs Okul";
    public string SchoolSubdomain { get; set; } = string.Empty;
    public DateTime SyncedAtUtc { get; set; }
    public List<CategoryModel> Categories { get; set; } = new();
    public List<ProductModel> Products { get; set; } = new();
}

public class SchoolInfoModel
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subdomain { get; set; } = string.Empty;
}

public class PosLoginResult
{
    public bool Success { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? SchoolName { get; set; }
    public string? SchoolSubdomain { get; set; }
    /// <summary>
    /// CanRefund defaults to true, so a response that omits the field grants refunds. CanDelete and
    /// CanViewReports default to false.
    /// </summary>
    public bool CanRefund { get; set; } = true;
    public bool CanDelete { get; set; }
    public bool CanViewReports { get; set; }
    public string? Message { get; set; }
}

public class PosSessionRefreshResult
{
    public bool Success { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? SchoolName { get; set; }
    public string? SchoolSubdomain { get; set; }
    /// <summary>
    /// The defaults mirror PosLoginResult, so a session refresh that omits a flag keeps the same
    /// permission as a login would.
    /// </summary>
    public bool CanRefund { get; set; } = true;
    public bool CanDelete { get; set; }
    public bool CanViewReports { get; set; }
    public string? Message { get; set; }
}

public class PosReportItemDetailModel
{
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}

public class PosReportItemModel
{
    public Guid Id { get; set; }
    public Guid? SaleId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string TypeLabel { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerType { get; set; } = string.Empty;
    public string SchoolNumber { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? CashierName { get; set; }
    public string? CashierUserName { get; set; }
    public string? CashierRoleTitle { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string ReceiptNo { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// This is a separate display string and is not derived from CreatedAtUtc here.
    /// </summary>
    public string CreatedAtLocalStr { get; set; } = string.Empty;
    public bool IsCancelled { get; set; }
    public DateTime? CancelledAtUtc { get; set; }
    public string? Note { get; set; }
    public bool IsStaff { get; set; }
    public List<PosReportItemDetailModel> Items { get; set; } = new();

    /// <summary>
    /// The null check covers payloads that set Items to null explicitly, which would replace the
    /// initializer.
    /// </summary>
    public bool HasItems => Items != null && Items.Count > 0;
    /// <summary>
    /// Joins items as "name xqty". For example, two items become "Tost x2, Ayran x1". With no items
    /// it shows "-".
    /// </summary>
    public string ItemsSummary => HasItems ? string.Join(", ", Items.Select(i => $"{i.ProductName} x{i.Quantity}")) : "-";
}
