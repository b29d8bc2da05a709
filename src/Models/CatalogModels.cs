namespace MitaRix.DesktopPos.Models;

public class CategoryModel
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Dapper fills this from the Products columns of the same names.
/// </summary>
public class ProductModel
{
    public Guid Id { get; set; }
    public Guid CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string? Barcode { get; set; }
    public string? StockCode { get; set; }
    public string? ImageUrl { get; set; }
    public int StockQuantity { get; set; }
    public int CriticalStockThreshold { get; set; }
    public bool TrackStock { get; set; }
}

/// <summary>
/// One line of a sale receipt.
/// </summary>
public class CartItemModel
{
    public string ProductName { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal LineTotal => UnitPrice * Quantity;
}
