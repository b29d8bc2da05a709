/*
 * Plain property holders for four kinds of queued records: sales with their line items, top-ups
 * and refunds. They hold no logic. Non-nullable strings start as empty strings, not null.
 * Timestamps are kept as text. Each sale, top-up and refund carries an IdempotencyKey and an
 * integer SyncStatus.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace MitaRix.DesktopPos.Data.Repositories;

public class OutboxSaleDto
{
    public string IdempotencyKey {get;set;} = string.Empty;
    public string ReceiptNo {get;set;} = string .Empty;
    public string? StudentId {get;set;}
    public string? CardUid {get;set;}
    public decimal TotalAmount {get;set;}
    public string PaymentType {get;set;} = string .Empty;
    public decimal CashGiven {get;set;}
    public decimal ChangeAmount {get;set;}
    public string SoldAtUtc {get;set;} = string.Empty;
    public int SyncStatus {get;set;}

    /// <summary>
    /// Starts as an empty list, so a sale whose items were not loaded has zero lines rather than
    /// null.
    /// </summary>
    public List<OutboxSaleItemDto> Items {get;set;} = new();
    }

/// <summary>
/// One OutboxSaleItems row. ProductId stays text, as stored; SyncEngine parses it.
/// </summary>
public class OutboxSaleItemDto
{
    public string Id {get;set;} = string.Empty;
    public string SaleIdempotencyKey {get;set;} = string.Empty;
    public string ProductId {get;set;} = string.Empty;
    public string ProductName {get;set;} = string.Empty;
    public decimal UnitPrice {get;set;}
    public int Quantity {get;set;}
    public decimal LineTotal {get;set;}
}

/// <summary>
/// One OutboxTopUps row; a negative Amount is an offline deduct.
/// </summary>
public class OutboxTopUpDto
{
    public string IdempotencyKey {get;set;} = string.Empty;
    public string ReceiptNo {get;set;} = string.Empty;
    public string StudentId {get;set;} = string.Empty;
    public string? CardUid {get;set;}
    public decimal Amount {get;set;}
    public string PaymentMethod {get;set;} = string.Empty;
    public string? Note {get;set;}
    public string CreatedAtUtc {get;set;} = string.Empty;
    public int SyncStatus {get;set;}
}

/// <summary>
/// Unlike the other records, the sale it refers to is typed as a Guid rather than text. StudentId
/// may be null.
/// </summary>
public class OutboxRefundDto
{
    public Guid SaleId {get;set;}
    public string? StudentId {get;set;}
    public decimal RefundedAmount {get;set;}
    public string IdempotencyKey {get;set;} = string.Empty;
    public string ReceiptNo {get;set;} = string.Empty;
    public string PaymentType {get;set;} = string.Empty;
    public string CashierUserName {get;set;} = string.Empty;
    public string Reason {get;set;} = string.Empty;
    public string CreatedAtUtc {get;set;} = string.Empty;
    public int SyncStatus {get;set;}
}
