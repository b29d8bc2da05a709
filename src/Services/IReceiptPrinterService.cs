/*
 * Contract formatting sale, top-up and deduct receipts as strings from settings, and printing a
 * string with a bool result.
 */
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services;

public interface IReceiptPrinterService
{
    string GenerateSaleReceipt(SaleResponse sale, List<CartItemModel> items, PosSettings settings);
    
    string GenerateTopUpReceipt(TopUpResponse topUp, PosSettings settings);
    
    string GenerateDeductReceipt(DeductResponse deduct, PosSettings settings);
    
    bool PrintReceipt(string receiptText);
}
