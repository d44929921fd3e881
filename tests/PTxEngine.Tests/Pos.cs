using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PTxEngine.Tests
{
    /// <summary>
    /// A point-of-sale program in a fresh working folder: it drives the engine's state loop,
    /// answers its prompts from Answers and keeps what it prints and logs.
    /// </summary>
    internal sealed class Pos : IDisposable
    {
        /// <summary>
        /// Each Pos gets its own folder under the temp path, so files the engine writes in one test
        /// never show up in another. Dispose deletes the folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ptx-" + Guid.NewGuid().ToString("N"));
        public readonly TELNOVO.PaymentTransactionEngine.PTxEngine Engine;
        public readonly PTxCoreConfig Config = new PTxCoreConfig();
        /// <summary>
        /// Answers are dequeued in prompt order, so enqueue them in the order the engine asks.
        /// </summary>
        public readonly Queue<string> Answers = new Queue<string>();
        /// <summary>
        /// Asked keeps every prompt across all transactions of this Pos, including prompts that
        /// were cancelled.
        /// </summary>
        public readonly List<TagsObject.Element> Asked = new List<TagsObject.Element>();
        public readonly List<string> Printed = new List<string>();
        public readonly List<string> Log = new List<string>();

        /// <summary>
        /// States builds up across runs. Clear it before a run whose last state is checked.
        /// </summary>
        public readonly List<PTxEngineStateCode> States = new List<PTxEngineStateCode>();

        public Pos(bool drivers = false)
        {
            Engine = new TELNOVO.PaymentTransactionEngine.PTxEngine(Folder);
            if (drivers)
            {
                Config.Host.HostDriverType = PTxCoreHostDriverType.ChaseISO;
                Config.PINPad.PINPadDriverType = PTxCorePINPadDriverType.IngenicoRBA;
            }
            // the stand-in host keeps its totals per merchant: each POS is a merchant of its own
            Config.Host.MerchantID = drivers ? "M" + Guid.NewGuid().ToString("N").Substring(0, 8) : "M1";
            Config.Host.TerminalID = "T1";
            Config.Merchant.Name = "Corner Store";
            Engine.Events.EngineCallbackEvent += (s, e) =>
            {
                Asked.Add(e.TagRequired);
                // An empty queue cancels the prompt, so a prompt a test did not plan for ends as a
                // cancel instead of taking a value.
                if (Answers.Count == 0) e.Cancel = true; else e.TagData = Answers.Dequeue();
            };
            Engine.Events.PrinterEvent += (s, e) => Printed.Add(e.Text);
            Engine.Events.EventLogEvent += (s, e) => Log.Add(e.EventText);
        }

        /// <summary>
        /// Sets the card the stand-in PIN pad presents next, by reflection on its settings
        /// object as a settings grid does: "Name=value" pairs, on top of a fresh swiped card.
        /// </summary>
        public void PresentCard(params string[] settings)
        {
            // The PIN pad settings are read and set through static members, so every engine in the
            // process shares them. Tests in this assembly therefore run one at a time.
            object card = TELNOVO.PaymentTransactionEngine.PTxEngine.GetPINPadDriverConfigObject(PTxCorePINPadDriverType.IngenicoRBA);
            // A new instance of the same type starts from its defaults, so settings from an
            // earlier PresentCard call do not carry over.
            card = Activator.CreateInstance(card.GetType());
            foreach (string setting in settings)
            {
                // The split is at the first '=' only, so a value that holds '=' stays whole:
                // "Track2=5454…=3012…" gives the name Track2 and the rest as its value.
                string[] pair = setting.Split(new[] { '=' }, 2);
                PropertyInfo property = card.GetType().GetProperty(pair[0]);
                // Enums are parsed by member name and other types are converted with the invariant
                // culture. An unknown name or a pair without '=' throws.
                property.SetValue(card, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, pair[1]) : Convert.ChangeType(pair[1], property.PropertyType, CultureInfo.InvariantCulture));
            }
            TELNOVO.PaymentTransactionEngine.PTxEngine.SetPINPadDriverConfigObject(PTxCorePINPadDriverType.IngenicoRBA, card);
        }

        /// <summary>
        /// Opens a transaction of the type and amount (a follow-up of a stored record when its ID is given).
        /// </summary>
        public PTxEngineTxnObject Open(PTxCore.TxnType txnType, int amount, Guid? recordID = null)
        {
            PTxEngineTxnObject txnObj = recordID.HasValue ? Engine.Open(Config, recordID.Value) : Engine.Open(Config);
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)txnType);
            // A negative amount leaves Tag_5 unset. Follow-ups and PIN transactions pass -1.
            if (amount >= 0)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_5, amount);
            return txnObj;
        }

        /// <summary>
        /// Runs the state loop from the state to Finished, then closes the transaction.
        /// </summary>
        public PTxEngineTxnObject Run(PTxEngineTxnObject txnObj, PTxEngineStateCode state, bool cardReEntry = false, bool pinTransaction = false)
        {
            // Every state the engine can return needs a case below, because an unlisted state is
            // never left and the loop would not end.
            while (state != PTxEngineStateCode.Finished)
            {
                // The state is recorded before it is handled, so States.Last() is the final state
                // before Finished.
                States.Add(state);
                switch (state)
                {
                    case PTxEngineStateCode.PromptForCardEntry: state = cardReEntry ? Engine.GetCardReEntry(txnObj) : Engine.GetCardEntry(txnObj); break;
                    case PTxEngineStateCode.CardEntered: state = Engine.ProcessCard(txnObj, true); break;
                    case PTxEngineStateCode.ProcessEmv: state = pinTransaction ? Engine.ProcessEmvPinOperation(txnObj) : Engine.ProcessEmv(txnObj); break;
                    case PTxEngineStateCode.HostAuthRequired: state = Engine.HostAuthorization(txnObj); break;
                    case PTxEngineStateCode.FinishEmv: state = pinTransaction ? Engine.FinishEmvPinOperation(txnObj) : Engine.FinishEmv(txnObj); break;
                    case PTxEngineStateCode.MerchantStandIn: state = Engine.MerchantStandIn(txnObj); break;
                    case PTxEngineStateCode.FinishTxn: state = pinTransaction ? Engine.FinishPinTransaction(txnObj) : Engine.FinishTransaction(txnObj); break;
                    case PTxEngineStateCode.HostSendChipReversal: state = Engine.HostSendChipReversal(txnObj); break;
                    case PTxEngineStateCode.HostSendAdjustment: state = Engine.HostSendAdjustment(txnObj); break;
                }
            }
            // Close runs only after Finished is reached. An exception from a step skips it.
            Engine.Close(txnObj);
            return txnObj;
        }

        /// <summary>
        /// A whole sale (or other card transaction) of the amount with the card presented.
        /// </summary>
        public PTxEngineTxnObject Sale(int amount, PTxCore.TxnType txnType = PTxCore.TxnType.Sales)
        {
            PTxEngineTxnObject txnObj = Open(txnType, amount);
            return Run(txnObj, Engine.StartTransaction(txnObj));
        }

        public List<TxnRecord> Batch
        {
            // The batch is filtered by driver type, merchant and terminal, so with a merchant per
            // POS only this POS's records come back.
            get { return Engine.GetTxnBatch(Config.Host.HostDriverType, Config.Host.MerchantID, Config.Host.TerminalID); }
        }

        public TxnRecord Record(Guid recordID)
        {
            return Engine.GetTxnRecord(Config.Host.HostDriverType, recordID);
        }

        public static PTxCore.TxnOutcome Outcome(PTxEngineTxnObject txnObj)
        {
            return (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        }

        public string In(string relativePath)
        {
            return Path.Combine(Folder, relativePath);
        }

        public void Dispose()
        {
            // The engine is disposed before the folder is deleted because it writes its trace and
            // printer files there.
            Engine.Dispose();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }
}
