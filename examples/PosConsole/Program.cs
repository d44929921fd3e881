/*
 * Runs one payment command from the command line against the engine and turns its events into
 * console input and output. Main fills the shared static Config, creates the engine in the given
 * working folder, wires the display, printer and prompt events to the console, then dispatches on
 * the command word. Sale and Void open a transaction object and hand its first state to Run, which
 * steps the engine until Finished, closes the object and prints the result. Batch, Settle and
 * Stats make single engine calls. Exit codes are 0 on success, 1 when the engine raises
 * PTxCoreException, 2 on bad usage and 3 when the transaction or settlement does not succeed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

namespace PosConsole
{
    /// <summary>
    /// A point-of-sale console: PosConsole.exe workingFolder command [arguments]
    ///   sale amount [swipe|insert|tap|manual]   void record-guid   batch   settle   stats
    /// Prompts of the engine are answered from standard input, a line each.
    /// With PTX_COMMS_AGENT=address:port set, the PIN pad is reached through that comms agent.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Main assigns this once, before dispatching, so every command method below can use it.
        /// </summary>
        private static PTxEngine _engine;
        /// <summary>
        /// One configuration shared by every command: Main fills it before the engine exists, and
        /// Sale, Void, Settle and Batch pass or read it afterwards.
        /// </summary>
        private static readonly PTxCoreConfig Config = new PTxCoreConfig();

        private static int Main(string[] args)
        {
            // The working folder and the command word are the minimum; any further arguments are
            // read by the command itself.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PosConsole.exe workingFolder sale amount [swipe|insert|tap|manual] | void record-guid | batch | settle | stats");
                return 2;
            }
            Config.Host.HostDriverType = PTxCoreHostDriverType.ChaseISO;
            Config.Host.MerchantID = "MERCHANT01";
            Config.Host.TerminalID = "TERM01";
            Config.Merchant.Name = "Corner Store";
            Config.Merchant.Address = "1 Main Street";
            Config.PINPad.PINPadDriverType = PTxCorePINPadDriverType.IngenicoRBA;
            // PTX_COMMS_AGENT=address:port reaches the PIN pad through a comms agent
            string agent = Environment.GetEnvironmentVariable("PTX_COMMS_AGENT");
            // The text before the first colon becomes the agent address and the text after it,
            // parsed with invariant culture, the port.
            if (!string.IsNullOrEmpty(agent))
            {
                Config.CommsAgent.EnableCommsAgent = true;
                Config.CommsAgent.IPAddress = agent.Split(':')[0];
                Config.CommsAgent.IPPort = int.Parse(agent.Split(':')[1], CultureInfo.InvariantCulture);
            }
            try
            {
                // GetFullPath makes a relative working folder absolute against the current
                // directory before the engine gets it.
                _engine = new PTxEngine(Path.GetFullPath(args[0]));
                // Empty display texts are dropped, so clearing the display prints nothing.
                _engine.Events.PosDisplayEvent += (s, e) => { if (e.Text.Length > 0) Console.WriteLine("[POS] " + e.Text); };
                _engine.Events.PrinterEvent += (s, e) => Console.WriteLine(HtmlToText(e.Text));
                // The handlers are attached before the switch runs a command, because prompts and
                // printing arrive while that command is running. Each prompt reads one line; at
                // end of input ReadLine returns null and the prompt is cancelled, otherwise the
                // trimmed line is the answer.
                _engine.Events.EngineCallbackEvent += (s, e) =>
                {
                    Console.Write("[POS] Enter " + Describe(e.TagRequired) + ": ");
                    string line = Console.ReadLine();
                    if (line == null) e.Cancel = true; else e.TagData = line.Trim();
                };
                // A host question takes one trimmed line as its answer; end of input answers with
                // an empty string instead of null.
                _engine.Events.HostDriverCallbackEvent += (s, e) =>
                {
                    Console.Write("[HOST] " + e.Callback + " ");
                    e.Response = (Console.ReadLine() ?? "").Trim();
                };

                switch (args[1])
                {
                    case "sale": return Sale(args);
                    case "void": return Void(new Guid(args[2]));
                    case "batch": return Batch();
                    case "settle": return Settle();
                    case "stats": return Stats();
                }
                Console.Error.WriteLine("unknown command: " + args[1]);
                return 2;
            }
            catch (PTxCoreException ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        private static int Sale(string[] args)
        {
            // Invariant culture makes "." the decimal separator, and the amount becomes whole
            // cents: "12.34" gives 1234. Math.Round on a decimal rounds a half to even, so
            // "12.345" gives 1234.5 and then 1234.
            int amount = (int)Math.Round(decimal.Parse(args[2], CultureInfo.InvariantCulture) * 100);
            string entry = args.Length > 3 ? args[3] : "swipe";
            // insert, tap and manual map to their entry-method names; swipe, a missing argument or
            // any other word gives MagStripeSwipe. The card is set up before the transaction is
            // opened.
            PresentCard(entry == "insert" ? "EmvContactInsert" : entry == "tap" ? "EmvContactlessTap" : entry == "manual" ? "Manual" : "MagStripeSwipe");

            PTxEngineTxnObject txnObj = _engine.Open(Config);
            // Tag_4 takes the transaction type and Tag_5 the amount in cents.
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.Sales);
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_5, amount);
            // Only a manual sale sets the entry-method tag here; the other entry methods leave it
            // unset.
            if (entry == "manual")
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_10, (int)PTxCore.CardEntryMethod.Manual);
            // false selects first card entry rather than re-entry in Run.
            return Run(txnObj, _engine.StartTransaction(txnObj), false);
        }

        private static int Void(Guid recordID)
        {
            // Opening with the record ID ties the new transaction object to that stored record;
            // true makes Run answer card prompts with GetCardReEntry.
            PTxEngineTxnObject txnObj = _engine.Open(Config, recordID);
            return Run(txnObj, _engine.StartVoidTransaction(txnObj), true);
        }

        // the card the PIN pad presents next (a fresh card, whatever an earlier run left on the
        // front panel), set on its settings object as a settings grid does
        private static void PresentCard(string entryMethod)
        {
            object card = PTxEngine.GetPINPadDriverConfigObject(Config.PINPad.PINPadDriverType);
            card = Activator.CreateInstance(card.GetType());
            // EntryMethod is found by reflection, and the name is parsed into that property's own
            // enum type; Enum.Parse throws ArgumentException on a name that type lacks.
            var property = card.GetType().GetProperty("EntryMethod");
            property.SetValue(card, Enum.Parse(property.PropertyType, entryMethod));
            // The new object becomes the driver configuration for the configured PIN pad driver
            // type.
            PTxEngine.SetPINPadDriverConfigObject(Config.PINPad.PINPadDriverType, card);
        }

        private static int Run(PTxEngineTxnObject txnObj, PTxEngineStateCode state, bool cardReEntry)
        {
            // Each case runs the engine step for the current state and takes its return value as
            // the next state; the loop ends only when a step returns Finished.
            while (state != PTxEngineStateCode.Finished)
            {
                switch (state)
                {
                    case PTxEngineStateCode.PromptForCardEntry: state = cardReEntry ? _engine.GetCardReEntry(txnObj) : _engine.GetCardEntry(txnObj); break;
                    case PTxEngineStateCode.CardEntered: state = _engine.ProcessCard(txnObj, true); break;
                    case PTxEngineStateCode.ProcessEmv: state = _engine.ProcessEmv(txnObj); break;
                    case PTxEngineStateCode.HostAuthRequired: state = _engine.HostAuthorization(txnObj); break;
                    case PTxEngineStateCode.FinishEmv: state = _engine.FinishEmv(txnObj); break;
                    case PTxEngineStateCode.MerchantStandIn: state = _engine.MerchantStandIn(txnObj); break;
                    case PTxEngineStateCode.FinishTxn: state = _engine.FinishTransaction(txnObj); break;
                    case PTxEngineStateCode.HostSendChipReversal: state = _engine.HostSendChipReversal(txnObj); break;
                    case PTxEngineStateCode.HostSendAdjustment: state = _engine.HostSendAdjustment(txnObj); break;
                }
            }
            // The object is closed first; its tags are read afterwards for the summary.
            _engine.Close(txnObj);

            // Tag_1 holds the outcome, Tag_2 the status and Tag_137 the approval code.
            PTxCore.TxnOutcome outcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
            Console.WriteLine("Outcome:       " + outcome.ToDescription());
            Console.WriteLine("Status:        " + ((PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2)).ToDescription());
            Console.WriteLine("Approval code: " + txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_137));
            // The record ID is printed only when a record exists; it is the GUID that the void
            // command takes.
            if (txnObj.TxnRecordObj != null)
                Console.WriteLine("Record:        " + txnObj.TxnRecordObj.ID);
            // Approved and StandInApproved both count as success; every other outcome exits with
            // 3.
            return outcome == PTxCore.TxnOutcome.Approved || outcome == PTxCore.TxnOutcome.StandInApproved ? 0 : 3;
        }

        private static int Batch()
        {
            // Lists the batch for the configured host, merchant and terminal, one line per record.
            // The type is left-aligned in 18 characters, the amount right-aligned in 10 (1234
            // cents in a currency without its own culture gives "$12.34"), the approval code in 8,
            // and voided or unsent records get a marker.
            foreach (TxnRecord record in _engine.GetTxnBatch(Config.Host.HostDriverType, Config.Host.MerchantID, Config.Host.TerminalID))
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}  {1,-18} {2,10}  {3}  {4,-8} {5}{6}{7}",
                    record.ID, record.TxnType.ToDescription(), LanguageUtils.GetAmountString(record.AuthAmount, record.CurrencyCode),
                    record.MaskedPan, record.ApprovalCode, record.Outcome.ToDescription(),
                    record.Voided ? " (voided)" : "", record.SafNotProcessed ? " (not sent)" : ""));
            return 0;
        }

        /// <summary>
        /// Settlement makes a single host call with no state loop, and only a Successful outcome
        /// exits with 0.
        /// </summary>
        private static int Settle()
        {
            PTxEngineTxnObject txnObj = _engine.Open(Config);
            _engine.HostSettlement(txnObj);
            _engine.Close(txnObj);
            PTxCore.TxnOutcome outcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
            Console.WriteLine("Outcome:       " + outcome.ToDescription());
            return outcome == PTxCore.TxnOutcome.Successful ? 0 : 3;
        }

        private static int Stats()
        {
            // Exits with 0 whatever the statistics call returns; only a PTxCoreException thrown
            // from it changes the code, to 1.
            _engine.GetStatistics(Config, true);
            return 0;
        }

        /// <summary>
        /// Gives prompt labels for the tags this console expects to be asked for; any other tag is
        /// shown by its enum name, e.g. "Tag_55".
        /// </summary>
        private static string Describe(TagsObject.Element tag)
        {
            switch (tag)
            {
                case TagsObject.Element.Tag_7: return "tip (cents)";
                case TagsObject.Element.Tag_90: return "card number";
                case TagsObject.Element.Tag_24356: return "expiry (YYMM)";
                case TagsObject.Element.Tag_137: return "approval code";
                case TagsObject.Element.Tag_46: return "reference";
                case TagsObject.Element.Tag_47: return "extra amount (cents)";
                default: return tag.ToString();
            }
        }

        /// <summary>
        /// "&lt;p&gt;Total&lt;/p&gt;&lt;tr&gt;&lt;td&gt;A&lt;/td&gt;&lt;td&gt;1&lt;/td&gt;&lt;/tr&gt;"
        /// becomes "Total\nA   1   \n" once row, break, heading and paragraph ends become newlines,
        /// cell ends become three spaces and other tags are removed. Trailing spaces before each
        /// newline are cut and outer newlines trimmed, giving "Total\nA   1" plus a single final
        /// newline.
        /// </summary>
        private static string HtmlToText(string html)
        {
            string text = Regex.Replace(html, @"</tr>|<br\s*/?>|</h3>|</p>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</td>", "   ", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
            return Regex.Replace(text, @"[ \t]+\n", "\n").Trim('\n') + "\n";
        }
    }
}
