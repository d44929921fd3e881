/*
 * Supplies the output path for receipts and reports. Derived classes build HTML strings with
 * ReportsBase's helpers and pass them to PrintText, which raises PrinterEvent; the text leaves
 * only through that event.
 */
namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Raises the printer event with HTML text to print.
    /// </summary>
    public abstract class PrinterBase
    {
        public enum PrinterEventType { MerchantCopyReceipt, CardholderCopyReceipt, Finished }

        public event EventHandler<PrinterEventArgs> PrinterEvent;

        protected void PrintText(string text, PrinterEventType eventType)
        {
            // With no PrinterEvent subscriber, the text is discarded without error.
            if (PrinterEvent != null)
                PrinterEvent(this, new PrinterEventArgs(text, eventType));
        }
    }

    /// <summary>
    /// HTML report helpers: a merchant header, table rows and a trailer.
    /// </summary>
    public abstract class ReportsBase : PrinterBase
    {
        protected PTxCoreConfig _configObj;
        protected PTxCore.Language _reportLanguage;

        protected ReportsBase(PTxCoreConfig configObj)
        {
            _configObj = configObj;
            // The language is copied once here, so later changes to Merchant.Language do not reach
            // this object.
            _reportLanguage = configObj.Merchant.Language;
        }

        protected string InitReport()
        {
            return "";
        }

        protected string PrintHeader()
        {
            // Each helper returns a table-row fragment, so every header row stays inside this one
            // table. Date and time use fixed, culture-invariant formats.
            return @"<html><table border=""0"" width=""440"">" +
                FormatLine("<center><b>" + _configObj.Merchant.Name + "</b></center>") +
                FormatLine("<center>" + _configObj.Merchant.Address + "</center>") +
                FormatTwoColumn("MID: " + _configObj.Host.MerchantID, "TID: " + _configObj.Host.TerminalID) +
                FormatTwoColumn(DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)) +
                "</table></html>";
        }

        protected string PrintTrailer()
        {
            return "<p></p>";
        }

        protected string FormatLine(string text)
        {
            // Spans both columns so a single line lines up with FormatTwoColumn rows.
            return @"<tr><td colspan=""2"">" + text + "</td></tr>";
        }

        protected string FormatTwoColumn(string left, string right)
        {
            return @"<tr><td>" + left + @"</td><td align=""right"">" + right + "</td></tr>";
        }
    }
}
