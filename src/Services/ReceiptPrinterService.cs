/*
 * Formats receipts as plain text lines and prints them through the Windows spooler API. Each
 * Generate method turns one server answer into body lines and hands them to BuildReceipt, which
 * adds the shared header, rule lines and closing. PrintReceipt then sends any such text to the
 * default printer as one RAW job, opening and closing the printer handle itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MitaRix.DesktopPos.Models;

namespace MitaRix.DesktopPos.Services
{
    /// <summary>
    /// Builds the receipt text of a sale, a top-up or a deduct and sends it as a raw job to the
    /// Windows default printer.
    /// </summary>
    public class ReceiptPrinterService : IReceiptPrinterService
    {
        /// <summary>
        /// Separator of 32 dashes printed between the header, the body and the closing of every
        /// receipt.
        /// </summary>
        private const string Rule = "--------------------------------";

        /// <summary>
        /// Mirrors the spooler's DOC_INFO_1 structure with ANSI strings; as a class it is passed to
        /// StartDocPrinter as a pointer, and a null pOutputFile sends the job to the printer rather
        /// than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOC_INFO_1
        {
            public string? pDocName;
            public string? pOutputFile;
            public string? pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterA", CharSet = CharSet.Ansi)]
        private static extern bool GetDefaultPrinter(StringBuilder? pszBuffer, ref int pcchBuffer);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter")]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter")]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter")]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter")]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Each cart line prints its name, quantity, unit price and line total; a quantity of 2 at
        /// 5 gives "2 x 5.00 ₺ = 10.00 ₺", with separators from the current culture. The printed
        /// total is the sale's TotalAmount as given, not a sum of the lines.
        /// </summary>
        public string GenerateSaleReceipt(SaleResponse sale, List<CartItemModel> items, PosSettings settings)
        {
            var lines = items.Select(i => $"{i.ProductName}  {i.Quantity} x {i.UnitPrice:N2} ₺ = {i.LineTotal:N2} ₺").ToList();
            lines.Add(Rule);
            lines.Add($"Toplam: {sale.TotalAmount:N2} ₺");
            lines.Add($"Ödeme Tipi: {sale.PaymentType}");
            return BuildReceipt("SATIŞ FİŞİ", settings, sale.ReceiptNo, sale.Timestamp, sale.CustomerName, lines);
        }

        /// <summary>
        /// The previous balance uses the same N2 and ₺ format as the response's formatted amount
        /// and new balance.
        /// </summary>
        public string GenerateTopUpReceipt(TopUpResponse topUp, PosSettings settings)
        {
            return BuildReceipt("BAKİYE YÜKLEME MAKBUZU", settings, topUp.ReceiptNo, topUp.Timestamp, topUp.CustomerName, new[]
            {
                $"Ödeme Yöntemi: {topUp.PaymentMethod}",
                $"Önceki Bakiye: {topUp.PreviousBalance:N2} ₺",
                $"Yüklenen Tutar: {topUp.FormattedTopUpAmount}",
                $"Yeni Bakiye: {topUp.FormattedNewBalance}"
            });
        }

        /// <summary>
        /// Same layout as the top-up receipt, with the deduct reason in place of the payment
        /// method.
        /// </summary>
        public string GenerateDeductReceipt(DeductResponse deduct, PosSettings settings)
        {
            return BuildReceipt("BAKİYE DÜŞÜRME MAKBUZU", settings, deduct.ReceiptNo, deduct.Timestamp, deduct.CustomerName, new[]
            {
                $"Sebep: {deduct.Reason}",
                $"Önceki Bakiye: {deduct.PreviousBalance:N2} ₺",
                $"Düşülen Tutar: {deduct.FormattedDeductAmount}",
                $"Yeni Bakiye: {deduct.FormattedNewBalance}"
            });
        }

        /// <summary>
        /// The text goes out as UTF-8 bytes in one RAW job. Any failure, including a missing
        /// default printer, gives false.
        /// </summary>
        public bool PrintReceipt(string receiptText)
        {
            IntPtr hPrinter = IntPtr.Zero;
            try
            {
                // The first call, made with no buffer, only asks for the length of the name;
                // Math.Max keeps the buffer capacity at least 1 if that length comes back as 0.
                int size = 0;
                GetDefaultPrinter(null, ref size);
                var name = new StringBuilder(Math.Max(size, 1));
                if (!GetDefaultPrinter(name, ref size)) return false;
                if (!OpenPrinter(name.ToString(), out hPrinter, IntPtr.Zero)) return false;

                var doc = new DOC_INFO_1 { pDocName = "Makbuz", pDatatype = "RAW" };
                // StartDocPrinter returns the job id, or 0 on failure; returning here skips
                // EndDocPrinter, and finally still closes the handle.
                if (StartDocPrinter(hPrinter, 1, doc) == 0) return false;

                bool written = false;
                // EndPagePrinter follows only a started page, and EndDocPrinter follows every
                // started document, so the job is ended even when the page or the write fails.
                if (StartPagePrinter(hPrinter))
                {
                    var bytes = Encoding.UTF8.GetBytes(receiptText);
                    // A write counts only if every byte was accepted; a short write gives false,
                    // though the job is still ended.
                    written = WritePrinter(hPrinter, bytes, bytes.Length, out int count) && count == bytes.Length;
                    EndPagePrinter(hPrinter);
                }
                EndDocPrinter(hPrinter);
                return written;
            }
            catch
            {
                // A missing winspool.drv (or any other native failure) means nothing was printed.
                return false;
            }
            finally
            {
                // Runs on every return after OpenPrinter succeeded, including the early false
                // returns and the exceptions.
                if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Header with the terminal, school, receipt number, time and person, then the body lines
        /// and a closing line. A blank timestamp prints the current local time.
        /// </summary>
        private static string BuildReceipt(string title, PosSettings settings, string receiptNo, string timestamp, string customerName, IEnumerable<string> body)
        {
            var sb = new StringBuilder();
            sb.AppendLine(title);
            sb.AppendLine(Rule);
            sb.AppendLine($"Okul: {settings.SchoolSubdomain}");
            sb.AppendLine($"Kasa: {settings.TerminalName}");
            sb.AppendLine($"Makbuz No: {receiptNo}");
            // The fallback uses the format dd.MM.yyyy HH:mm:ss; a timestamp that is not blank is
            // printed exactly as received.
            sb.AppendLine($"Tarih: {(string.IsNullOrWhiteSpace(timestamp) ? DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") : timestamp)}");
            sb.AppendLine($"Kişi: {customerName}");
            sb.AppendLine(Rule);
            foreach (var line in body)
            {
                sb.AppendLine(line);
            }
            sb.AppendLine(Rule);
            sb.AppendLine("Teşekkür ederiz.");
            return sb.ToString();
        }
    }
}
