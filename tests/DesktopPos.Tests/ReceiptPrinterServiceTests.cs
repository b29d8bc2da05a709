using System.Text;
using MitaRix.DesktopPos.Models;
using MitaRix.DesktopPos.Services;

namespace MitaRix.DesktopPos.Tests;

public class ReceiptPrinterServiceTests
{
    [Fact]
    public void ReceiptsHoldTheirFiguresAndThePrinterGetsExactlyTheText()
    {
        var printer = new ReceiptPrinterService();
        var settings = new PosSettings { SchoolSubdomain = "ornekokul", TerminalName = "KASA-1" };

        var topUp = printer.GenerateTopUpReceipt(new TopUpResponse { ReceiptNo = "TOP-20261214090000", CustomerName = "Ayşe Yılmaz", PaymentMethod = "Nakit", PreviousBalance = 40m, TopUpAmount = 25m, NewBalance = 65m }, settings);
        Assert.Contains("TOP-20261214090000", topUp);
        Assert.Contains("Ayşe Yılmaz", topUp);
        // The expected amounts use the N2 format of the current culture, so the check holds
        // whatever culture the test runs under.
        Assert.Contains($"Yüklenen Tutar: {25m:N2} ₺", topUp);
        Assert.Contains($"Önceki Bakiye: {40m:N2} ₺", topUp);
        Assert.Contains($"Yeni Bakiye: {65m:N2} ₺", topUp);

        var deduct = printer.GenerateDeductReceipt(new DeductResponse { ReceiptNo = "DUS-20261214090500", CustomerName = "Ali Demir", Reason = "Nakit İade", PreviousBalance = 65m, DeductAmount = 15m, NewBalance = 50m }, settings);
        Assert.Contains("Sebep: Nakit İade", deduct);

        Assert.True(printer.PrintReceipt(topUp));
        // The last spooler job, decoded as UTF-8, must equal the receipt string, so nothing may be
        // added, dropped or re-encoded on the way to the printer.
        Assert.Equal(topUp, Encoding.UTF8.GetString(StandInDevices.LastPrintJob()));
    }
}
