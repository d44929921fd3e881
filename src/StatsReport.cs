namespace TELNOVO.PaymentTransactionEngine
{
    using System.Collections.Generic;
    using TELNOVO.PaymentTransactionEngine.HostDrivers;

    internal class StatsReport : ReportsBase
    {
        public StatsReport(PTxCoreConfig configObj) : base(configObj)
        {
        }

        /// <summary>
        /// Prints a summary of statistics.
        /// </summary>
        /// <param name="statsList">Statistics to print</param>
        public virtual void PrintStatsReport(Dictionary<string, int> statsList)
        {
            string printString = InitReport();

            printString += PrintHeader();
            printString += @"<html><table border=""0"" width=""440"">";
            printString += base.FormatLine(@"<h3><center>" + Message.GetReceiptText(Message.ReceiptMessageID.Statistics, _reportLanguage) + @"</center></h3>");

            foreach (KeyValuePair<string, int> x in statsList)
                printString += base.FormatTwoColumn(x.Key, x.Value.ToString());

            printString += @"</table></html>";
            printString += PrintTrailer();

            base.PrintText(printString, PrinterBase.PrinterEventType.Finished);
        }
    }
}
