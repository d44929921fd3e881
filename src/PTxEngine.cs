/*
 * Drives card payment transactions as a step-by-step state machine. Each public step method reads
 * and writes the tag store of one PTxEngineTxnObject and returns a PTxEngineStateCode that names
 * the step the caller should run next, such as PromptForCardEntry, HostAuthRequired, FinishEmv or
 * FinishTxn. Open builds that object, opens the PIN pad and host drivers and wires their events
 * into Events and DebugEvents. Close tears everything down again. Approved work is kept per host
 * driver, merchant and terminal in a TxnBatch store and replayed by the settlement, SAF, void,
 * completion and reversal steps. ErrorHandle logs each failure and returns the exception for the
 * caller to throw.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using System.Globalization;
using System.IO;
namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// One engine serves many transactions in turn. It holds the settings, event sinks, batch store
    /// and statistics they share, while every per-transaction value lives in the txnObj passed to
    /// each step. Steps talk to each other only through tags on that object, so running them out of
    /// the order their returned state codes name leaves tags unset or stale.
    /// </summary>
    public class PTxEngine : IDisposable
    {
    /// <summary>
    /// Step methods consult this through its TxnTypeList predicates and flags, such as
    /// PromptTxnTokenForReturnTxn, CardReentryOnVoids and PrintPreAuthMerchantCopy. They use it to
    /// decide which prompts, checks, signature rules and batch storage a transaction type gets. It
    /// is a public field, so a caller can change it between transactions.
    /// </summary>
    public PTxEngineProperties Properties;
    /// <summary>
    /// The sink for POS display text, the event log, printer output, host driver callbacks and
    /// caller prompts. TriggerCallbackEvent is how steps ask the caller to fill a missing tag. A
    /// false return from it makes most steps end with FinishTxn.
    /// </summary>
    public PTxEngineEvents Events;
    /// <summary>
    /// Receives tag-update traces and the raw PIN pad and host trace events. Open starts its trace
    /// files before it creates each device.
    /// </summary>
    public PTxEngineDebugEvents DebugEvents;
    /// <summary>
    /// Built once in the constructor over the Database subfolder and shared by every transaction.
    /// Records are found either by host driver type plus merchant and terminal ID (batches) or by
    /// host driver type plus record Guid (single records).
    /// </summary>
    private TxnBatch _txnBatch = null;
    /// <summary>
    /// Counters for card-entry and EMV results. Steps increment them, Close saves them,
    /// ResetStatistics clears them and GetStatistics reads them back.
    /// </summary>
    private StatsObject _statsObj = null;
    /// <summary>
    /// Open subscribes each transaction object's Cancel handler, and Close or Open's own failure
    /// path removes it again. Raising this event therefore reaches every transaction object that is
    /// currently open on this engine.
    /// </summary>
    internal event EventHandler PTxEngineCancelEvent;

    /// <summary>
    /// These three values are compared against what PTxCore.GetCryptogramType returns for
    /// Tag_40743. ProcessEmv, FinishEmv, the EMV PIN steps and ProcessEmvContactlessCard branch on
    /// them, and each of those switches throws UnsupportedTransaction for any other value.
    /// </summary>
    private const int CryptogramAAC = 0x00;
    private const int CryptogramTC = 0x40;
    private const int CryptogramARQC = 0x80;

    /// <summary>
    /// The mask keeps the low six bits of the first CVM result byte before that byte is compared
    /// with the three codes below. For example, a first byte of 0x5E masks to 0x1E, which matches
    /// CvmSignature.
    /// </summary>
    private const int CvmCodeMask = 0x3F;
    private const int CvmPlaintextPinAndSignature = 0x03;
    private const int CvmEncipheredPinAndSignature = 0x05;
    private const int CvmSignature = 0x1E;

    /// <summary>
    /// These four static properties read straight from PTxCoreProperties, so a caller can use them
    /// before any engine is constructed.
    /// </summary>
    public static string Name   // Returns the product name.
    {
        get { return PTxCoreProperties.Name; }
    }

    public static string LongName   // Returns the product name and version.
    {
        get { return PTxCoreProperties.LongName; }
    }

    public static string Version    // Returns the product version.
    {
        get { return PTxCoreProperties.Version; }
    }
    public static DateTime ReleaseDate  // Returns the product release date.
    {
        get { return PTxCoreProperties.ReleaseDate; }
    }
    /// <summary>
    /// All paths are built by appending backslash-separated subfolders to workingFolder, so the
    /// folder is expected without a trailing separator. For example, "C:\Pos" yields
    /// "C:\Pos\Traces\" for the traces and "C:\Pos\Database\" for the batch store. A null folder
    /// concatenates as an empty string and gives relative paths such as "\Traces\".
    /// </summary>
    public PTxEngine(string workingFolder)
    {
        Properties = new PTxEngineProperties();
        
        Events = new PTxEngineEvents(workingFolder + "\\Traces\\", workingFolder + "\\Printer\\");
        DebugEvents = new PTxEngineDebugEvents(workingFolder + "\\Traces\\");

        _txnBatch = new TxnBatch(workingFolder + "\\Database\\");
         _statsObj = new StatsObject(workingFolder + "\\Traces\\PTxEngineStats.xml");

        

    }
    public void Dispose()
    {
        try
        {
           
        }
        catch(Exception)
        {}
    }

    /// <summary>
    /// Raises the cancel event with null arguments. Each Cancel handler of a currently open
    /// transaction object runs synchronously on the calling thread. If no transaction is open, the
    /// event has no subscribers and nothing happens.
    /// </summary>
    public void CancelPTxEngine()
    {
        if (PTxEngineCancelEvent != null)
            PTxEngineCancelEvent(this, null);
    }

    /// <summary>
    /// The static driver-configuration accessors pass straight through to PINPadObject and
    /// HostObject, so they work without an engine instance. Host settings are keyed by driver type,
    /// merchant ID and terminal ID, the same keys the batch store uses.
    /// </summary>
    public static object GetPINPadDriverConfigObject(PINPadDrivers.PTxCorePINPadDriverType pinpadDriverType)
    {
        return PINPadObject.GetPinpadDriverConfigObject(pinpadDriverType);
    }

    public static void SetPINPadDriverConfigObject(PINPadDrivers.PTxCorePINPadDriverType pinpadDriverType, object driverConfigObj)
    {
        PINPadObject.SetPinpadDriverConfigObject(pinpadDriverType, driverConfigObj);
    }

    public static object GetHostDriverConfigObject(HostDrivers.PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID)
    {
        return HostObject.GetHostDriverConfigObject(hostDriverType, merchantID, terminalID);
    }

    public static void SetHostDriverConfigObject(HostDrivers.PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID, object driverConfigObj)
    {
        HostObject.SetHostDriverConfigObject(hostDriverType, merchantID, terminalID, driverConfigObj);
    }

    /// <summary>
    /// Clears the shared counters. Counts gathered since the last Close are dropped together with
    /// the saved ones.
    /// </summary>
    public void ResetStatistics()
    {
        _statsObj.Reset();
    }

    /// <summary>
    /// The counters are always returned. When printReport is set, the printer trace is first
    /// pointed at Reports.html and the report's PrinterEvent is wired to Events before
    /// PrintStatsReport runs, so the report output reaches the printer sink. Wiring after printing
    /// would lose it.
    /// </summary>
    public Dictionary<string, int> GetStatistics(PTxCoreConfig configObj, bool printReport)
    {
        Dictionary<string, int> stats = _statsObj.RetrieveStats();
        if (printReport)
        {
            Events.StartPrinterTrace("Reports.html");
            StatsReport statsReport = new StatsReport(configObj);
            statsReport.PrinterEvent += new EventHandler<PrinterEventArgs>(Events.TriggerPrinterEvent);
            statsReport.PrintStatsReport(stats);
        }

        return stats;
    }

    /// <summary>
    /// The batch accessors below delegate to the shared TxnBatch. GetTxnBatch may return null,
    /// which HostSettlement treats as an empty batch.
    /// </summary>
    public int GetBatchCount(HostDrivers.PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID)
    {
        return _txnBatch.GetBatchCount(hostDriverType, merchantID, terminalID);
    }

    public List<TxnRecord> GetTxnBatch(HostDrivers.PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID)
    {
        return _txnBatch.GetBatch(hostDriverType, merchantID, terminalID);
    }

    public void DeleteTxnBatch(HostDrivers.PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID)
    {
        _txnBatch.DeleteBatch(hostDriverType, merchantID, terminalID);
    }

    /// <summary>
    /// Single records are looked up by host driver type and Guid only. Merchant and terminal do not
    /// take part in finding or deleting them.
    /// </summary>
    public TxnRecord GetTxnRecord(HostDrivers.PTxCoreHostDriverType hostDriverType, Guid txnRecord)
    {
        return _txnBatch.GetRecord(hostDriverType, txnRecord);
    }

    public void DeleteTxnRecord(HostDrivers.PTxCoreHostDriverType hostDriverType, Guid txnRecord)
    {
        _txnBatch.DeleteRecord(hostDriverType, txnRecord);
    }
    /// <summary>
    /// Starts a new transaction with a fresh, empty tag store. The caller then fills Tag_4 and
    /// Tag_5 and runs a Start step. Language and currency are set globally before any device is
    /// created, so every later message and amount string uses them. The PIN pad is opened before
    /// the host because the host object receives PINPadObj at creation; that value stays null when
    /// no PIN pad driver is configured.
    /// </summary>
    public PTxEngineTxnObject Open(PTxCoreConfig configObj)
    {
        // Passing an empty string clears whatever the POS display showed for the previous
        // transaction.
        Events.TriggerPosDisplayEvent("");

        PTxCoreProperties.SystemLanguage = configObj.Merchant.Language;
        LanguageUtils.SetThreadCurrency(configObj.Merchant.CurrencyCode);

        PTxEngineTxnObject txnObj = new PTxEngineTxnObject(configObj, new TagsObject());
       
        // Every tag change on this transaction is traced through DebugEvents from here on,
        // including those made by the drivers.
        txnObj.TagsObj.UpdatedTagsEvent +=
            new EventHandler<UpdatedTagsEventArgs>(DebugEvents.TriggerTagsEvent);
       
        // This subscription must be undone on every exit path, which is why both Close and the
        // catch block below remove it.
        PTxEngineCancelEvent += new EventHandler(txnObj.Cancel);

        try
        {
            if (txnObj.ConfigObj.PINPad.PINPadDriverType != PINPadDrivers.PTxCorePINPadDriverType.None)
            {
                // The trace file name is fixed, so every Open restarts the same PIN pad trace.
                DebugEvents.StartPINPadTrace("PINPad Trace.txt");
                
                txnObj.PINPadObj = PINPadObject.CreatePinpadObj(txnObj.ConfigObj, txnObj.TagsObj);
                txnObj.PINPadObj.PINPadEventLog +=
                    new EventHandler<EventLogArgs>(Events.TriggerEventLog);
                txnObj.PINPadObj.PINPadTraceEvent +=
                    new EventHandler<TraceEventArgs>(DebugEvents.TriggerPINPadTraceEvent);
                              
                txnObj.PINPadObj.Open();
            }

            if (txnObj.ConfigObj.Host.HostDriverType != HostDrivers.PTxCoreHostDriverType.None)
            {
                DebugEvents.StartHostTrace("Host Trace.txt");
                // The printer file name joins the driver type, terminal ID and merchant ID with
                // underscores. For example, driver X, terminal T1 and merchant M1 give
                // "X_T1_M1.html", so receipts for different terminals land in different files.
                Events.StartPrinterTrace(txnObj.ConfigObj.Host.HostDriverType.ToString() + "_" + txnObj.ConfigObj.Host.TerminalID + "_" + txnObj.ConfigObj.Host.MerchantID + ".html");

                // The host object is created after the PIN pad so it can be handed the live PIN
                // pad object. It receives null when no PIN pad is configured.
                txnObj.HostObj = HostObject.CreateHostObj(txnObj.ConfigObj, txnObj.TagsObj, txnObj.PINPadObj);
                txnObj.HostObj.PrinterEvent +=
                    new EventHandler<PrinterEventArgs>(Events.TriggerPrinterEvent);
                txnObj.HostObj.HostEventLog +=
                    new EventHandler<EventLogArgs>(Events.TriggerEventLog);
                txnObj.HostObj.HostDriverCallbackEvent +=
                    new EventHandler<HostDrivers.HostDriverCallbackEventArgs>(Events.TriggerHostDriverCallbackEvent);
                txnObj.HostObj.HostTraceEvent +=
                    new EventHandler<TraceEventArgs>(DebugEvents.TriggerHostTraceEvent);


                txnObj.HostObj.Open();
            }
        }
        catch (PTxCoreException ex)
        {
            // Removing a newly created delegate works because delegate equality compares the
            // target object and the method, not the delegate instance. Whatever device had opened
            // is closed before ErrorHandle logs the failure, and the exception is then rethrown to
            // the caller.
            PTxEngineCancelEvent -= new EventHandler(txnObj.Cancel);
            if(txnObj.PINPadObj != null && txnObj.PINPadObj.IsOpen)
                txnObj.PINPadObj.Close();
            if(txnObj.HostObj != null && txnObj.HostObj.IsOpen)
                txnObj.HostObj.Close();
            throw ErrorHandle(txnObj, ex);
        }
        return txnObj;
    }

    /// <summary>
    /// Opens a follow-up on a stored record, which is what voids, completions, SAF sends and
    /// reversals need. The record is looked up before any device is touched or any event is
    /// subscribed. A missing Guid therefore throws InvalidTxnGuid with nothing to undo, and that
    /// throw skips ErrorHandle's logging.
    /// </summary>
    public PTxEngineTxnObject Open(PTxCoreConfig configObj, Guid txnRecordID)
    {
        Events.TriggerPosDisplayEvent("");

        PTxCoreProperties.SystemLanguage = configObj.Merchant.Language;
        LanguageUtils.SetThreadCurrency(configObj.Merchant.CurrencyCode);

        TxnRecord txnRecordObj = _txnBatch.GetRecord(configObj.Host.HostDriverType, txnRecordID);
        if (txnRecordObj == null)
            throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidTxnGuid));

        TagsObject tagsObj = new TagsObject();
        // The tag store is rebuilt from the stored record. Tag_40 then receives the Guid as text,
        // which later steps parse back with new Guid to find this record again.
        tagsObj.FromMap(txnRecordObj.TagsMap);
        tagsObj.SetStringValue(TagsObject.Element.Tag_40, txnRecordID.ToString()); 

        PTxEngineTxnObject txnObj = new PTxEngineTxnObject(configObj, tagsObj);
        // TxnRecordObj is set only by this overload or by FinishTransaction. StartVoidTransaction,
        // StartCompletionTransaction, GetCardReEntry and HostSendSAF read it and expect this
        // overload to have been used.
        txnObj.TxnRecordObj = txnRecordObj;

        txnObj.TagsObj.UpdatedTagsEvent +=
            new EventHandler<UpdatedTagsEventArgs>(DebugEvents.TriggerTagsEvent);

        PTxEngineCancelEvent += new EventHandler(txnObj.Cancel);

        try
        {
            if (txnObj.ConfigObj.PINPad.PINPadDriverType != PINPadDrivers.PTxCorePINPadDriverType.None)
            {
                DebugEvents.StartPINPadTrace("PINPad Trace.txt");

                txnObj.PINPadObj = PINPadObject.CreatePinpadObj(txnObj.ConfigObj, txnObj.TagsObj);
                txnObj.PINPadObj.PINPadEventLog +=
                    new EventHandler<EventLogArgs>(Events.TriggerEventLog);
                txnObj.PINPadObj.PINPadTraceEvent +=
                    new EventHandler<TraceEventArgs>(DebugEvents.TriggerPINPadTraceEvent);

                txnObj.PINPadObj.Open();
            }

            if (txnObj.ConfigObj.Host.HostDriverType != HostDrivers.PTxCoreHostDriverType.None)
            {
                DebugEvents.StartHostTrace("Host Trace.txt");
                Events.StartPrinterTrace(txnObj.ConfigObj.Host.HostDriverType.ToString() + "_" + txnObj.ConfigObj.Host.TerminalID + "_" + txnObj.ConfigObj.Host.MerchantID + ".html");

                txnObj.HostObj = HostObject.CreateHostObj(txnObj.ConfigObj, txnObj.TagsObj, txnObj.PINPadObj);
                txnObj.HostObj.PrinterEvent +=
                    new EventHandler<PrinterEventArgs>(Events.TriggerPrinterEvent);
                txnObj.HostObj.HostEventLog +=
                    new EventHandler<EventLogArgs>(Events.TriggerEventLog);
                txnObj.HostObj.HostDriverCallbackEvent +=
                    new EventHandler<HostDrivers.HostDriverCallbackEventArgs>(Events.TriggerHostDriverCallbackEvent);
                txnObj.HostObj.HostTraceEvent +=
                    new EventHandler<TraceEventArgs>(DebugEvents.TriggerHostTraceEvent);

                txnObj.HostObj.Open();
            }
        }
        catch (PTxCoreException ex)
        {
            PTxEngineCancelEvent -= new EventHandler(txnObj.Cancel);
            if (txnObj.PINPadObj != null && txnObj.PINPadObj.IsOpen)
                txnObj.PINPadObj.Close();
            if (txnObj.HostObj != null && txnObj.HostObj.IsOpen)
                txnObj.HostObj.Close();
            throw ErrorHandle(txnObj, ex);
        }
        return txnObj;
    }

    /// <summary>
    /// Statistics are saved first, even when txnObj is null, so counters survive a failed Open. The
    /// host is closed before the PIN pad. A card still in the reader is ejected with an empty
    /// message before the PIN pad closes. The event log is ended last, so entries written while
    /// closing still go to it.
    /// </summary>
    public void Close(PTxEngineTxnObject txnObj)
    {
        if (_statsObj != null)
            _statsObj.Save();

        if (txnObj == null)
            return;

        PTxEngineCancelEvent -= new EventHandler(txnObj.Cancel);

        if (txnObj.HostObj != null)
            txnObj.HostObj.Close();

        if (txnObj.PINPadObj != null)
        {
            if (txnObj.PINPadObj.IsCardInserted)
                txnObj.PINPadObj.EmvRemoveCard("");
            txnObj.PINPadObj.Close();
        }
        Events.EndEventLog();

    }

    // Indiviual API calls
    public PTxEngineStateCode DeviceGetSerialNumber(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);
        Events.StartEventLog("EventLog.txt", "Get Serial Number:");

        if (txnObj.PINPadObj != null)
        {
            string serialNumber = txnObj.PINPadObj.GetSerialNumber();
            if (serialNumber.Length > 0)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Successful);
            }
            else
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                return PTxEngineStateCode.Finished;
            }
            
        }

        return PTxEngineStateCode.Finished;		
    }

    /// <summary>
    /// The welcome screen is shown on both the success and failure paths, so the PIN pad always
    /// returns to its idle display after an initialize attempt.
    /// </summary>
    public PTxEngineStateCode DeviceInitialize(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);
        Events.StartEventLog("EventLog.txt", "Initialize:");
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Initializing));

        if (txnObj.PINPadObj != null)
        {
            if (txnObj.PINPadObj.Initialize())
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Successful);
            }
            else
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                txnObj.PINPadObj.DisplayWelcomeScreen();
                
                return PTxEngineStateCode.Finished;
            }
        }

        txnObj.PINPadObj.DisplayWelcomeScreen();
        
        return PTxEngineStateCode.Finished;
    }

    /// <summary>
    /// The file is checked before the PIN pad is contacted. A null or missing name throws
    /// InvalidFileName with the name appended in parentheses, and a null name appears as "()".
    /// </summary>
    public PTxEngineStateCode DeviceDownloadToPINPad(PTxEngineTxnObject txnObj, string fileName, bool restartDevice)
    {
        CheckForTxnObjects(txnObj, true, false);
        Events.StartEventLog("EventLog.txt", "Download To PINPad:");

        if(fileName == null || !File.Exists(fileName))
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidFileName) + " (" + fileName + ")"));

        if (txnObj.PINPadObj != null)
        {
            if (txnObj.PINPadObj.Download(fileName, restartDevice))
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Successful);
            }
            else
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                return PTxEngineStateCode.Finished;
            }
        }

        return PTxEngineStateCode.Finished;
    }

    /// <summary>
    /// The admin steps share one pattern. The host's allow-list is checked before any tag is
    /// written, the class and type are stamped as Admin and the operation, and the outcome is set
    /// from the host's return value plus the HostResult in Tag_19. The log then reads Tag_2 as the
    /// status. This step never writes Tag_2 itself; it uses whatever value the host driver or an
    /// earlier step left there.
    /// </summary>
    public PTxEngineStateCode HostParameterDownload(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, true);
        Events.StartEventLog("EventLog.txt", TxnObjectExtensions.ToDescription(PTxCore.TxnType.ParameterDownload));
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.ParameterDownload));

        if (!txnObj.HostObj.IsAdminTransactionTypeAllowed(PTxCore.TxnType.ParameterDownload))
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));

        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Admin);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.ParameterDownload);

        // Only a true return together with HostResult.Successful counts as success. A true return
        // with any other host result is still Unsuccessful.
        if (txnObj.HostObj.ParameterDownload())
        {
            if(txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19) == (int)PTxCore.HostResult.Successful)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Successful);
            else
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        }
        else
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        }
        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        // A Success status logs only the outcome text. Any other status logs "status: outcome"
        // with the extra true flag, the same form ErrorHandle uses for failures.
        if(txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnStatus.ToDescription() + ": " + txnOutcome.ToDescription(), true));
        
        return PTxEngineStateCode.Finished;
    }

    /// <summary>
    /// Key exchange goes through the generic Transaction call, and the host driver picks the
    /// message from Tag_4 set just below. Only Approved and Declined map to matching outcomes;
    /// every other result is Unsuccessful.
    /// </summary>
    public PTxEngineStateCode HostKeyExchange(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, true);
        Events.StartEventLog("EventLog.txt", PTxCore.TxnType.KeyExchange.ToDescription());
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.KeyExchange));

        if (!txnObj.HostObj.IsAdminTransactionTypeAllowed(PTxCore.TxnType.KeyExchange))
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));

        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Admin);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.KeyExchange);
        
        if (txnObj.HostObj.Transaction())
        {
            PTxCore.HostResult hostResult = (PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19);
            if (hostResult == PTxCore.HostResult.Approved)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Approved);
            else if (hostResult == PTxCore.HostResult.Declined)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Declined);
            else
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        }
        else
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        }
        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        if (txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnStatus.ToDescription() + ": " + txnOutcome.ToDescription(), true));
        
        return PTxEngineStateCode.Finished;
    }

    /// <summary>
    /// Settles the stored batch for the configured host, merchant and terminal. A null batch throws
    /// EmptyTxnBatch directly, without ErrorHandle.
    /// </summary>
    public PTxEngineStateCode HostSettlement(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, true);
        Events.StartEventLog("EventLog.txt", PTxCore.TxnType.Settlement.ToDescription());
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.SettlementRequest));

        if (!txnObj.HostObj.IsAdminTransactionTypeAllowed(PTxCore.TxnType.Settlement))
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));

        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Admin);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.Settlement);
                
        List<TxnRecord> txnBatchObj = _txnBatch.GetBatch(txnObj.ConfigObj.Host.HostDriverType, txnObj.ConfigObj.Host.MerchantID, txnObj.ConfigObj.Host.TerminalID);
        if (txnBatchObj == null)
            throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.EmptyTxnBatch));

        // Any true return from Settlement deletes the batch, including an out-of-balance result
        // (SettlementDifferenceFound). A false return keeps the batch, so the step can be retried.
        if (txnObj.HostObj.Settlement(txnBatchObj))
        {
            PTxCore.HostResult hostResult = (PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19);
            if (hostResult == PTxCore.HostResult.Successful)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Successful);
            else if (hostResult == PTxCore.HostResult.SettlementOutOfBalance)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.SettlementDifferenceFound);
            else
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                                 
            _txnBatch.DeleteBatch(txnObj.ConfigObj.Host.HostDriverType, txnObj.ConfigObj.Host.MerchantID, txnObj.ConfigObj.Host.TerminalID);
        }
        else
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        }
        
        // The settlement report is printed whether or not settlement succeeded.
        txnObj.HostObj.PrintSettlementReport();

        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        if (txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnStatus.ToDescription() + ": " + txnOutcome.ToDescription(), true));
        
        return PTxEngineStateCode.Finished;
    }

    /// <summary>
    /// Sends one stored offline (SAF) record to the host. It expects the transaction to have been
    /// opened with the record Guid overload, because the Approved branch reads TxnRecordObj.ID.
    /// </summary>
    public PTxEngineStateCode HostSendSAF(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, true);

        Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Summary, "SAF: " + 
            ((PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4)).ToDescription()));
        // HostResult values not listed in the switch leave Tag_1 unchanged.
        if (txnObj.HostObj.Transaction())
        {
            switch ((PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19))
            {
                case PTxCore.HostResult.Approved:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Approved);
                    // The record is rebuilt from the now host-approved tags but keeps the stored
                    // Guid, so UpdateRecord overwrites the existing row instead of storing a
                    // second one.
                    Guid guidCache = txnObj.TxnRecordObj.ID;
                    txnObj.TxnRecordObj = new TxnRecord(txnObj.ConfigObj, txnObj.TagsObj);
                    txnObj.TxnRecordObj.ID = guidCache;
                    _txnBatch.UpdateRecord(txnObj.ConfigObj.Host.HostDriverType, txnObj.TxnRecordObj);
                    break;
                case PTxCore.HostResult.Declined:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Declined);
                    break;
                case PTxCore.HostResult.MayHaveBeenProcessed:
                case PTxCore.HostResult.NotProcessed:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                    break;
            }
        }
        else
        {
            // A Tag_19 of -1 is the value several steps write before a host call, so it means no
            // host result was recorded, and it maps to OfflineDeclined. This failure path returns
            // FinishTxn without logging, while the success path logs and returns Finished.
            PTxCore.HostResult hostResult = (PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19);
            if ((int)hostResult == -1)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineDeclined);
            else if (hostResult == PTxCore.HostResult.MerchantStandIn)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
            else if (hostResult == PTxCore.HostResult.MayHaveBeenProcessed ||
                hostResult == PTxCore.HostResult.NotProcessed)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
            else
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Declined);

            return PTxEngineStateCode.FinishTxn;
        }

        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        if (txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnStatus.ToDescription() + ": " + txnOutcome.ToDescription(), true));
        
        return PTxEngineStateCode.Finished;
    }

    // Regular transaction processing

    public PTxEngineStateCode StartTransaction(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, false, false);

        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        int txnBaseAmount = txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_5);
        
        Events.StartEventLog("EventLog.txt", txnType.ToDescription() + ": " +
            LanguageUtils.GetAmountString(txnBaseAmount, txnObj.ConfigObj.Merchant.CurrencyCode));

        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_24362, (int)txnObj.ConfigObj.Merchant.CurrencyCode);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_11, (int)PTxCore.CardBrand.None);
        // Date and time are written with the invariant culture, so the digits do not depend on the
        // thread culture set in Open. For example, 14:05:09 becomes "140509" in Tag_40737.
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_154, string.Format(CultureInfo.InvariantCulture, "{0:yyMMdd}", DateTime.Now));
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_40737, string.Format(CultureInfo.InvariantCulture, "{0:HHmmss}", DateTime.Now));
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_12, (int)txnObj.ConfigObj.Merchant.Language);
        // Tag_156 is defaulted to "00" only when empty, so a value the caller set beforehand is
        // kept. Tag_23 is reset here and set again later by the card-processing steps.
        if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_156).Length == 0)
            txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_156, "00");
        txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);

        // Tokenization and card verification zero Tag_5 and Tag_6. The local txnBaseAmount keeps
        // the caller's value, but the amount check below skips these two types anyway. A cash
        // advance is forced to class Cash before any card is read.
        if (txnType == PTxCore.TxnType.Tokenization || txnType == PTxCore.TxnType.CardVerification)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_5, 0);
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_6, 0);
        }
        else if (txnType == PTxCore.TxnType.CashAdvance)
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Cash);
        

        // Every other type needs a positive amount. Zero or a negative amount throws
        // InvalidNullData naming Tag_5.
        if (txnBaseAmount <= 0 &&
            txnType != PTxCore.TxnType.Tokenization &&
            txnType != PTxCore.TxnType.CardVerification)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_5));
                        
        // Branch-terminal configurations are refused here. StartPinTransaction requires the
        // opposite setting.
        if (txnObj.ConfigObj.Terminal.EnableBranchTerminal)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidTxnConfig)));

        // The tip is prompted for only when PTxCore allows it, the type is in the tip list, and
        // Tag_7 is not already above zero. A caller that preset a tip is therefore not asked
        // again. If the caller declines the prompt, the transaction ends.
        if (PTxCore.IsTipPromptAllowed(txnObj.TagsObj, txnObj.ConfigObj) &&
            Properties.TxnTypeListPromptForTipEntry(txnType) &&
            !(txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_7) > 0))
        {
            if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_7, 0, 5, "^[0-9]+$", true))
                return PTxEngineStateCode.FinishTxn;

            PTxCore.SetTipAmount(txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_7), txnObj.TagsObj);
        }        

        return PTxEngineStateCode.PromptForCardEntry;
    }

    /// <summary>
    /// Reads or collects the card and records the entry method in Tag_10. It returns
    /// PromptForCardEntry to be called again after a fallback, CardEntered to go on to ProcessCard,
    /// HostAuthRequired for a token refund, or FinishTxn when the read fails or the caller cancels
    /// a prompt.
    /// </summary>
    public PTxEngineStateCode GetCardEntry(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);        
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.InsertCard));

        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        // When token prompting is on, a refund may be keyed by a token in Tag_48. A non-empty
        // token skips card reading entirely: it forces class Credit and Manual entry and goes
        // straight to host authorization. An empty answer falls through to normal card entry.
        if (txnType == PTxCore.TxnType.Refund &&
            Properties.PromptTxnTokenForReturnTxn)
        {
            if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_48, 0, 20, "^[0-9]+$", true))
                return PTxEngineStateCode.FinishTxn;

            if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_48).Length > 0)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Credit);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_10, (int)PTxCore.CardEntryMethod.Manual);
                return PTxEngineStateCode.HostAuthRequired;
            }
        }

        // Types in the force-manual list become Manual even when the caller left Tag_10 unset.
        if (Properties.TxnTypeListForceManualEntry(txnType))
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_10, (int)PTxCore.CardEntryMethod.Manual);
        
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10) == (int)PTxCore.CardEntryMethod.Manual )
        {
            // Without E2EE the caller is asked for the PAN in Tag_90 (12 to 25 digits) and then
            // the expiry in Tag_24356 (exactly 4 digits), but only when Tag_90 is still empty, so
            // a caller-supplied PAN skips both prompts. With E2EE the PIN pad collects manual
            // entry itself.
            if (txnObj.ConfigObj.Terminal.E2EEMode == PTxCore.E2EEMode.None)
            {
                if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90).Length == 0)
                {
                    if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_90, 12, 25, "^[0-9]+$", false) ||
                        !Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_24356, 4, 4, "^[0-9]+$", false))
                        return PTxEngineStateCode.FinishTxn;
                }
            }
            else
            {
                if (!txnObj.PINPadObj.GetManualEntry())
                    return PTxEngineStateCode.FinishTxn;
            }

            // Whichever way they were collected, both PAN and expiry must be present afterwards.
            // Otherwise the step throws InvalidNullData naming the missing tag.
            if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90).Length == 0)
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_90));
            if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24356).Length == 0)
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_24356));
        }
        else
        {
            bool bStatus;
            // The reader call depends on the configuration: insert is offered only when EMV is
            // enabled, otherwise swipe only. The driver is expected to fill Tag_10, Tag_2 and
            // Tag_14.
            if (txnObj.ConfigObj.EMV.EnableEMV)
                bStatus = txnObj.PINPadObj.GetSwipeOrInsert();
            else 
                bStatus = txnObj.PINPadObj.GetSwipe();

            if (!bStatus)
            {
                PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
                PTxCore.Fallback fallback = (PTxCore.Fallback)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14);
                // A magstripe read error is counted and ends the transaction. A Success status
                // with a swipe fallback in Tag_14 means the chip could not be used: the card is
                // ejected and the caller is sent back here to swipe. Any other failure ends the
                // transaction.
                if (txnStatus == PTxCore.TxnStatus.MsrReadError)
                {
                    _statsObj.Increment(StatsObject.Field.MsrReadError);
                    return PTxEngineStateCode.FinishTxn;
                }
                else if ((txnStatus == PTxCore.TxnStatus.Success) &&
                    (fallback == PTxCore.Fallback.EmvFallbackSwipe ||
                    fallback == PTxCore.Fallback.TechnicalFallbackSwipe))
                {
                    if(txnObj.PINPadObj.IsCardInserted)
                        txnObj.PINPadObj.EmvRemoveCard("");
                    return PTxEngineStateCode.PromptForCardEntry;
                }
                else
                    return PTxEngineStateCode.FinishTxn;
                
            }
        }
        
        // For types in the approval-code list, an empty Tag_137 is prompted for (6 to 10
        // alphanumerics) and must be non-empty afterwards. This happens after the card is read, so
        // declining the prompt also discards that read.
        if (Properties.TxnTypeListPromptForApprovalCode(txnType) &&
            txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_137).Length == 0)
        {

            if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_137, 6, 10, "^[a-zA-Z0-9]*$", false))
                return PTxEngineStateCode.FinishTxn;

            if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_137).Length == 0)
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_137));
        }

        switch ((PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10))
        {
            // Manual entry resets the cardholder language in Tag_12 to the merchant language,
            // since no card data is available to choose one.
            case PTxCore.CardEntryMethod.Manual:
                _statsObj.Increment(StatsObject.Field.ManualSuccess);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_12, (int)txnObj.ConfigObj.Merchant.Language);
                break;
            case PTxCore.CardEntryMethod.MagStripeSwipe:
                _statsObj.Increment(StatsObject.Field.MsrSwipeSuccess);
                break;
            case PTxCore.CardEntryMethod.MagStripeTap:
                _statsObj.Increment(StatsObject.Field.MsrTapSuccess);
                break;
            case PTxCore.CardEntryMethod.EmvContactInsert:
                _statsObj.Increment(StatsObject.Field.EmvInsertSuccess);
                // A contact card has to start the EMV session here. If that fails with a swipe
                // fallback, the card is ejected and entry is re-prompted, the same rule as the
                // read failure above.
                if (!txnObj.PINPadObj.EmvStart())
                {
                    if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) == (int)PTxCore.Fallback.EmvFallbackSwipe ||
                        txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) == (int)PTxCore.Fallback.TechnicalFallbackSwipe)
                    {
                        if(txnObj.PINPadObj.IsCardInserted)
                            txnObj.PINPadObj.EmvRemoveCard("");
                        return PTxEngineStateCode.PromptForCardEntry;
                    }
                    else
                        return PTxEngineStateCode.FinishTxn;
                }
                break;
            case PTxCore.CardEntryMethod.EmvContactlessTap:
                _statsObj.Increment(StatsObject.Field.EmvTapSuccess);
                break;
            // An entry method with no case here ends the transaction without an error.
            default:
                return PTxEngineStateCode.FinishTxn;
        }

        return PTxEngineStateCode.CardEntered;
    }

    /// <summary>
    /// This step performs no CheckForTxnObjects check. Class and brand are resolved first, and the
    /// || short-circuits, so SetCardBrand is not called when SetTxnClass fails. Either failure
    /// declines with InvalidTxnDeclined before any entry-specific handling. Only manual and
    /// magstripe handlers receive doCardChecks.
    /// </summary>
    public PTxEngineStateCode ProcessCard(PTxEngineTxnObject txnObj, bool doCardChecks)
    {
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Processing));

        PTxEngineStateCode stateCode;

        if (!PTxCore.SetTxnClass(txnObj.ConfigObj, txnObj.TagsObj) ||
            PTxCore.SetCardBrand(txnObj.ConfigObj, txnObj.TagsObj) == PTxCore.CardBrand.None)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.CardNotAcceptedTxDeclined), true));
            stateCode = PTxEngineStateCode.FinishTxn;
        }
        else
        {
            switch ((PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10))
            {
                case PTxCore.CardEntryMethod.Manual:
                    stateCode = ProcessManualCard(txnObj, doCardChecks);
                    break;
                case PTxCore.CardEntryMethod.MagStripeSwipe:
                case PTxCore.CardEntryMethod.MagStripeTap:
                    stateCode = ProcessMsrCard(txnObj, doCardChecks);
                    break;
                case PTxCore.CardEntryMethod.EmvContactInsert:
                    stateCode = ProcessEmvCard(txnObj);
                    break;
                case PTxCore.CardEntryMethod.EmvContactlessTap:
                    stateCode = ProcessEmvContactlessCard(txnObj);
                    break;
                default:
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NoCardEntryMethod)));
            }
        }
        return stateCode;
    }

    /// <summary>
    /// Runs the EMV kernel on an inserted card. If that fails with a swipe fallback, the card is
    /// ejected, the transaction tags are reset and entry is re-prompted. Any other failure is
    /// Unsuccessful.
    /// </summary>
    public PTxEngineStateCode ProcessEmv(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);		
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Processing));

        PTxEngineStateCode stateCode;

        if (!txnObj.PINPadObj.EmvExecute())
        {
            if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) == (int)PTxCore.Fallback.EmvFallbackSwipe ||
                txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) == (int)PTxCore.Fallback.TechnicalFallbackSwipe)
            {
                if(txnObj.PINPadObj.IsCardInserted)
                    txnObj.PINPadObj.EmvRemoveCard("");
                txnObj.TagsObj.ResetTransactionTags();
                stateCode = PTxEngineStateCode.PromptForCardEntry;
            }
            else
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                stateCode = PTxEngineStateCode.FinishTxn;
            }
        }
        else
        {
            // With Full EMV data, the signature flag Tag_23 comes from the card's CVM result: it
            // is set when the masked first byte is one of the three signature-related codes and no
            // signature override applies. Fewer than three bytes clear the flag.
            if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_15) == (int)PTxCore.EmvTxnData.Full)
            {
                byte[] cvmResults = B2Utilities.StringToHexArray(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40756));
                if (cvmResults.Length >= 3)
                {
                    int cvmCode = cvmResults[0] & CvmCodeMask;
                    if ((cvmCode == CvmPlaintextPinAndSignature ||
                        cvmCode == CvmEncipheredPinAndSignature ||
                        cvmCode == CvmSignature) &&
                        !PTxCore.IsSignatureOverrideAllowed(txnObj.ConfigObj, txnObj.TagsObj))
                        txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);
                    else
                        txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);
                }
                else
                    txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);

            }
            else
            {
                // Without full EMV data, the signature rule comes from the type list instead, and
                // the step goes online immediately without looking at the cryptogram. In this path
                // Tag_23 is only ever set, never cleared.
                if (Properties.TxnTypeListRequireSignature(
                    (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4)) &&
                    !PTxCore.IsSignatureOverrideAllowed(txnObj.ConfigObj, txnObj.TagsObj))
                    txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);

                return PTxEngineStateCode.HostAuthRequired;
            }

            // With quick chip the card is ejected before the decision, and FinishEmv later skips
            // the second card pass because the card is gone.
            if (txnObj.ConfigObj.EMV.EnableQuickChip && txnObj.PINPadObj.IsCardInserted)
                txnObj.PINPadObj.EmvRemoveCard("");

            switch (PTxCore.GetCryptogramType(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40743)))
            {
                // TC approves offline. The host is only told through GetOfflineApproval when a
                // host object exists. ARQC goes online, and AAC declines offline and counts an
                // offline decline.
                case CryptogramTC:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineApproved);
                    if (txnObj.HostObj != null)
                        txnObj.HostObj.GetOfflineApproval();
                    stateCode = PTxEngineStateCode.FinishTxn;
                    break;
                case CryptogramARQC:
                    stateCode = PTxEngineStateCode.HostAuthRequired;
                    break;
                case CryptogramAAC:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineDeclined);
                    _statsObj.Increment(StatsObject.Field.EmvOfflineDecline);
                    stateCode = PTxEngineStateCode.FinishTxn;
                    break;
                default:
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UnsupportedTransaction)));
            }
        }
        return stateCode;
    }

    /// <summary>
    /// Sends the authorization. A transaction already marked Cancel in Tag_2 ends without
    /// contacting the host. The Connecting message goes to both POS and PIN pad before any void
    /// lookup, so it also appears when a void is settled locally.
    /// </summary>
    public PTxEngineStateCode HostAuthorization(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, true);
        if(txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2) == (int)PTxCore.TxnStatus.Cancel)
            return PTxEngineStateCode.FinishTxn;
		
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Connecting));
        txnObj.PINPadObj.DisplayText(Message.PINPadMessageID.Connecting, false);
        PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10);
        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);

        // A void of a record that was itself never sent (SafNotProcessed) is approved offline
        // without the host. FinishTransaction then deletes that source record instead of storing a
        // void. Tag_40 must parse as a Guid: text that does not parse makes the constructor throw
        // FormatException, and Guid.Empty throws AuthSource.
        if (txnType == PTxCore.TxnType.VoidSales ||
            txnType == PTxCore.TxnType.VoidRefund ||
            txnType == PTxCore.TxnType.VoidPreauth)
        {
            Guid txnRecordID = new Guid(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40));
            if (txnRecordID == Guid.Empty)
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.AuthSource)));
            TxnRecord sourceTxn = _txnBatch.GetRecord(txnObj.ConfigObj.Host.HostDriverType, txnRecordID);
            if (sourceTxn != null && sourceTxn.SafNotProcessed)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineApproved);
                return PTxEngineStateCode.FinishTxn;
            }
        }
   
        if (txnObj.HostObj.Transaction())
        {
            PTxCore.EmvTxnData emvTxnData = (PTxCore.EmvTxnData)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_15);
            PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);

            switch ((PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19))
            {
                case PTxCore.HostResult.Approved:
                    // Approved and PartialApproval with status HostApprovedNoEmvData end the flow
                    // with that outcome and skip FinishEmv. FinishTransaction then sees host
                    // approval with this outcome on an inserted card and asks for a chip reversal.
                    if (txnStatus == PTxCore.TxnStatus.HostApprovedNoEmvData)
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.HostApprovedNoEmvData);
                        return PTxEngineStateCode.FinishTxn;
                    }
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Approved);
                    break;
                case PTxCore.HostResult.PartialApproval:
                    if (txnStatus == PTxCore.TxnStatus.HostApprovedNoEmvData)
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.HostApprovedNoEmvData);
                        return PTxEngineStateCode.FinishTxn;
                    }
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.PartialApprovalAvailable);
                    break;
                case PTxCore.HostResult.Declined:
                    // A contactless tap (EMV or magstripe) by a MasterCard brand that the host
                    // declines with "65" in Tag_138 is not final. The PIN pad shows TryAgain for
                    // two seconds, blocking the calling thread, the transaction tags are reset and
                    // card entry restarts.
                    PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_11);
                    if ((cardEntryMethod == PTxCore.CardEntryMethod.EmvContactlessTap ||
                        cardEntryMethod == PTxCore.CardEntryMethod.MagStripeTap) &&
                        (cardBrand == PTxCore.CardBrand.MasterCard || cardBrand == PTxCore.CardBrand.MasterCardDebit) &&
                        txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_138) == "65")
                    {
                        txnObj.PINPadObj.DisplayText(Message.PINPadMessageID.TryAgain, false);
                        Thread.Sleep(2000);
                        txnObj.TagsObj.ResetTransactionTags();
                        return PTxEngineStateCode.PromptForCardEntry;
                    }
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Declined);
                    break;
                // HostResult values not listed here leave Tag_1 as it was.
                case PTxCore.HostResult.Error:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.HostError);
                    break;
                case PTxCore.HostResult.MayHaveBeenProcessed:
                case PTxCore.HostResult.NotProcessed:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                    break;
            }
            
            // Only an inserted card with full EMV data returns to the card for FinishEmv.
            // Everything else goes straight to FinishTxn.
            if (cardEntryMethod == PTxCore.CardEntryMethod.EmvContactInsert &&
                emvTxnData == PTxCore.EmvTxnData.Full)
                return PTxEngineStateCode.FinishEmv;
            else
                return PTxEngineStateCode.FinishTxn;
            
        }
        else
        {
            PTxCore.HostResult hostResult = (PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19);
            PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
            PTxCore.EmvTxnData emvTxnData = (PTxCore.EmvTxnData)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_15);

            // When the host call fails for an inserted card with full data, the three statuses
            // listed are rewritten to Success so the card can still finish in FinishEmv and
            // produce its own final cryptogram.
            if (cardEntryMethod == PTxCore.CardEntryMethod.EmvContactInsert &&
                emvTxnData == PTxCore.EmvTxnData.Full)
            {
                if (txnStatus == PTxCore.TxnStatus.HostDeclined ||
                    txnStatus == PTxCore.TxnStatus.EmvOnlyDataAvailable ||
                    txnStatus == PTxCore.TxnStatus.EmvDataError)
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
                }
                return PTxEngineStateCode.FinishEmv;
            }
            else
            {
                // For other cards, -1 (no host result) declines offline. MerchantStandIn returns
                // that state without touching Tag_1, so MerchantStandIn decides the outcome.
                // Not-processed results become Unsuccessful and anything else Declined.
                if ((int)hostResult == -1)
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineDeclined);
                else if (hostResult == PTxCore.HostResult.MerchantStandIn)
                    return PTxEngineStateCode.MerchantStandIn;
                else if (hostResult == PTxCore.HostResult.MayHaveBeenProcessed ||
                    hostResult == PTxCore.HostResult.NotProcessed)
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                else
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Declined);

                return PTxEngineStateCode.FinishTxn;
            }
        }
    }

    /// <summary>
    /// Completes the EMV session after the host reply. It is skipped for a cancelled transaction,
    /// and for quick chip because ProcessEmv already ejected the card.
    /// </summary>
    public PTxEngineStateCode FinishEmv(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);
        
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2) == (int)PTxCore.TxnStatus.Cancel)
            return PTxEngineStateCode.FinishTxn;
        else if (txnObj.ConfigObj.EMV.EnableQuickChip)
            return PTxEngineStateCode.FinishTxn;
        else
        {
            PTxCore.HostResult hostResult = (PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19);

            Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Processing));

            // If the card cannot finish, the host display texts in Tag_24 and Tag_25 are dropped
            // so FinishTransaction fills in default texts matching the new outcome.
            if (!txnObj.PINPadObj.EmvFinish())
            {
                txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_24);
                txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_25);

                PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
               
                if(txnStatus == PTxCore.TxnStatus.HostApprovedNoEmvData)
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.HostApprovedNoEmvData);
                else
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);

                return PTxEngineStateCode.FinishTxn;
            }

            switch (PTxCore.GetCryptogramType(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40743)))
            {
                case CryptogramTC:
                    if (hostResult == PTxCore.HostResult.Declined ||
                        hostResult == PTxCore.HostResult.Error)
                        throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UnsupportedTransaction)));

                    if (hostResult == PTxCore.HostResult.MayHaveBeenProcessed ||
                        hostResult == PTxCore.HostResult.NotProcessed)
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                    else if (hostResult == PTxCore.HostResult.MerchantStandIn)
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineApproved);
                    else if (hostResult == PTxCore.HostResult.PartialApproval)
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.PartialApprovalAvailable);
                    else
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Approved);
                    break;
                case CryptogramAAC:
                    // The card declined after the host approved, so the outcome is CardDeclined
                    // and the host-only tags Tag_24 to Tag_27 are removed. FinishTransaction
                    // answers this combination with HostSendChipReversal.
                    if (hostResult == PTxCore.HostResult.Approved)
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.CardDeclined);

                        // Remove online only tags
                        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_25);
                        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_24);
                        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_27);
                        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_26);
                        _statsObj.Increment(StatsObject.Field.EmvOfflineDecline);
                    }
                    else if ((int)hostResult == -1)
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineDeclined);
                        _statsObj.Increment(StatsObject.Field.EmvOfflineDecline);
                    }
                    else if (hostResult == PTxCore.HostResult.MerchantStandIn)
                    {
                        // This branch sets OfflineDeclined but still returns MerchantStandIn. That
                        // step may replace the outcome with StandInApproved, or leave this decline
                        // in place.
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineDeclined);
                        _statsObj.Increment(StatsObject.Field.EmvOfflineDecline);
                        return PTxEngineStateCode.MerchantStandIn;
                    }
                    else if (hostResult == PTxCore.HostResult.MayHaveBeenProcessed ||
                        hostResult == PTxCore.HostResult.NotProcessed)
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                    else
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Declined);
                    break;
                default:
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UnsupportedTransaction)));
            }
        }
        return PTxEngineStateCode.FinishTxn;
    }

    public PTxEngineStateCode MerchantStandIn(PTxEngineTxnObject txnObj)
    {
        PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10);
        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);         

        if (!Properties.TxnTypeListMerchantStandin(txnType) ||
            txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_5) > txnObj.ConfigObj.Host.StandinFloorLimit)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
            return PTxEngineStateCode.FinishTxn;
        }
        else
        {
            if (cardEntryMethod == PTxCore.CardEntryMethod.EmvContactInsert)
            {
                // An inserted card qualifies only when Tag_80 is not "Visa DEBIT", Tag_24360
                // equals the merchant country code, and the TVR masked over 40 bits is all ten
                // zero characters. In addition, every bit of the TSI mask must be set in Tag_155.
                // Only then is the host asked through GetOfflineApproval.
                if(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_80) != "Visa DEBIT" &&
                    txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_24360) == (int)txnObj.ConfigObj.Merchant.CountryCode &&
                    // TVR-- all bits parsed by network bits must be off for standing authority 
                    B2Utilities.BinaryAnd(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_149), txnObj.ConfigObj.EMV.StandinTvrMask, 40) == "0000000000" &&
                    (B2Utilities.BinaryAnd(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_155), txnObj.ConfigObj.EMV.StandinTsiMask, 16) == txnObj.ConfigObj.EMV.StandinTsiMask))
                {

                    if (txnObj.HostObj != null && txnObj.HostObj.GetOfflineApproval())
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.OfflineSalesComp);
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.StandInApproved);
                    }
                }
            }
            else if (cardEntryMethod == PTxCore.CardEntryMethod.MagStripeSwipe ||
                cardEntryMethod == PTxCore.CardEntryMethod.MagStripeTap)
            {
                if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) != (int)PTxCore.Fallback.EmvFallbackSwipe &&
                    txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) != (int)PTxCore.Fallback.TechnicalFallbackSwipe &&
                    txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24368)[1] != '2')
                {
                    if (txnObj.HostObj != null && txnObj.HostObj.GetOfflineApproval())
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.OfflineSalesComp);
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.StandInApproved);
                    }
                }
            }
        }

        return PTxEngineStateCode.FinishTxn;
    }

    /// <summary>
    /// Closes every kind of transaction: it logs, shows results, captures a signature, stores the
    /// record, ejects the card, prints receipts and then picks a follow-up state. Status, outcome,
    /// host result and entry method are read once at the start, so later changes to Tag_2, such as
    /// a failed signature capture, do not affect the receipts or the follow-up choice made here.
    /// </summary>
    public PTxEngineStateCode FinishTransaction(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);

        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        PTxCore.HostResult hostResult = (PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19);
        PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10);
        
        if (txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription() + ": " + txnStatus.ToDescription(), true));
            
        if (txnStatus == PTxCore.TxnStatus.Success)
        {
            switch (txnOutcome)
            {
                case PTxCore.TxnOutcome.Approved:
                case PTxCore.TxnOutcome.OfflineApproved:
                case PTxCore.TxnOutcome.StandInApproved:
                case PTxCore.TxnOutcome.PartialApprovalAvailable:
                    Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Detailed, "Approval Code: " + txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_137)));
                    break;
            }

            // Display texts already supplied, for example by the host, are kept. Defaults are
            // written back into Tag_25 and Tag_24 only when empty, in the cardholder language from
            // Tag_12. An admin Successful outcome shows nothing.
            string cardholderDisplayText = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_25);
            string merchantDisplayText = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24);
            switch (txnOutcome)
            {
                case PTxCore.TxnOutcome.Approved:
                case PTxCore.TxnOutcome.OfflineApproved:
                case PTxCore.TxnOutcome.StandInApproved:
                case PTxCore.TxnOutcome.PartialApprovalAvailable:	
                    if (cardholderDisplayText.Length == 0)
                    {
                        cardholderDisplayText = Message.GetPINPadText(Message.PINPadMessageID.Approved, (PTxCore.Language)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_12));
                        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_25, cardholderDisplayText);
                    }
                    if (merchantDisplayText.Length == 0)
                    {
                        // The merchant default for approvals joins the authorisation-code label
                        // with Tag_137. An approval code of "A1B2C3" would display as the label, a
                        // space and "A1B2C3".
                        merchantDisplayText = Message.GetOperatorText(Message.OperatorMessageID.AuthorisationCode);
                        merchantDisplayText += " " + txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_137);
                        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_24, merchantDisplayText);
                    }

                    break;
                case PTxCore.TxnOutcome.Declined:
                case PTxCore.TxnOutcome.OfflineDeclined:
                case PTxCore.TxnOutcome.CardDeclined:
                case PTxCore.TxnOutcome.HostError:
                    if (cardholderDisplayText.Length == 0)
                    {
                        cardholderDisplayText = Message.GetPINPadText(Message.PINPadMessageID.Declined, (PTxCore.Language)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_12));
                        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_25, cardholderDisplayText);
                    }
                    if (merchantDisplayText.Length == 0)
                    {
                        merchantDisplayText = Message.GetOperatorText(Message.OperatorMessageID.TxDeclined);
                        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_24, merchantDisplayText);
                    }

                    break;
                case PTxCore.TxnOutcome.Successful:
                    break;
                default:
                    if (cardholderDisplayText.Length == 0)
                    {
                        cardholderDisplayText = Message.GetPINPadText(Message.PINPadMessageID.UnsuccessfulTx, (PTxCore.Language)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_12));
                        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_25, cardholderDisplayText);
                    }
                    if (merchantDisplayText.Length == 0)
                    {
                        merchantDisplayText = Message.GetOperatorText(Message.OperatorMessageID.TxUnsuccessful);
                        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_24, merchantDisplayText);
                    }
                    break;
            }

            if (merchantDisplayText.Length > 0)
            {
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Detailed, "Merchant Display: " + merchantDisplayText));
                Events.TriggerPosDisplayEvent(merchantDisplayText);
            }
            if (cardholderDisplayText.Length > 0)
            {
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Detailed, "Cardholder Display: " + cardholderDisplayText));
                // With a card still inserted, the cardholder text is handed to EmvRemoveCard.
                // Otherwise it is displayed for a fixed two seconds, blocking the calling thread.
                if (txnObj.PINPadObj.IsCardInserted)
                    txnObj.PINPadObj.EmvRemoveCard(cardholderDisplayText);
                else
                {
                    txnObj.PINPadObj.DisplayText(cardholderDisplayText, false);
                    Thread.Sleep(2000);
                }
            }
        }
        else
        {
            Events.TriggerPosDisplayEvent(txnOutcome.ToDescription() + " - " + txnStatus.ToDescription());
            // After a failure, the PIN pad shows a declined or unsuccessful message only when a
            // card was actually entered. Host or EMV decline statuses choose TxDeclined.
            if (cardEntryMethod != PTxCore.CardEntryMethod.None)
            {
                if (txnStatus == PTxCore.TxnStatus.HostDeclined ||
                    txnStatus == PTxCore.TxnStatus.EmvOnlyDataAvailable ||
                    txnStatus == PTxCore.TxnStatus.EmvDataError)
                    txnObj.PINPadObj.DisplayText(Message.PINPadMessageID.TxDeclined, false);
                else
                    txnObj.PINPadObj.DisplayText(Message.PINPadMessageID.UnsuccessfulTx, false);
                
                Thread.Sleep(2000);
            }
        }
        
        if (txnOutcome == PTxCore.TxnOutcome.Approved ||
            txnOutcome == PTxCore.TxnOutcome.OfflineApproved ||
            txnOutcome == PTxCore.TxnOutcome.StandInApproved ||
            txnOutcome == PTxCore.TxnOutcome.PartialApprovalAvailable)
        {
            // A signature is captured only for approved-style outcomes where Tag_23 is set and the
            // PIN pad supports capture. A capture that does not end Okay marks Tag_2 Failure, but
            // the outcome stays approved, so the record below is still stored.
            if (txnObj.TagsObj.GetBoolValue(TagsObject.Element.Tag_23) &&
                txnObj.PINPadObj.IsSignatureCaptureSupported)
            {
                Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Authorisation));
                TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent pinpadResult =
                    txnObj.PINPadObj.GetSignatureCapture(null);
                if (pinpadResult != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            }
        }

        // For an approval with Tag_45 set, the caller is asked for Tag_46 when it is empty and for
        // Tag_47 when it is negative. The answers are not checked, so declining these prompts does
        // not stop the transaction.
        if (txnOutcome == PTxCore.TxnOutcome.Approved &&
            txnObj.TagsObj.GetBoolValue(TagsObject.Element.Tag_45))
        {
            string amtOtherParamString = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_46);
            if(amtOtherParamString == null || amtOtherParamString.Length == 0)
            {
                Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_46, 1, 15, "^[a-zA-Z0-9]*$", false);
            }

            int amtOther = txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_47);
            if(amtOther < 0)
            {
                Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_47, 0, 5, "^[0-9]+$", true);
            }
        }

        // Records are kept only when a host driver is configured and the outcome is
        // approved-style. Declines and errors never enter the batch.
        if (txnObj.ConfigObj.Host.HostDriverType != HostDrivers.PTxCoreHostDriverType.None)
        {
            if (txnOutcome == PTxCore.TxnOutcome.Approved ||
                txnOutcome == PTxCore.TxnOutcome.OfflineApproved ||
                txnOutcome == PTxCore.TxnOutcome.StandInApproved ||
                txnOutcome == PTxCore.TxnOutcome.PartialApprovalAvailable)
            {
                txnObj.TxnRecordObj = new TxnRecord(txnObj.ConfigObj, txnObj.TagsObj);
                // A void of an unsent (SAF) source removes the source and stores nothing, so
                // neither is ever sent. Otherwise the void is added and the source is marked
                // Voided so it cannot be voided again. A source that cannot be found stores
                // nothing.
                if (txnType == PTxCore.TxnType.VoidSales ||
                    txnType == PTxCore.TxnType.VoidRefund ||
                    txnType == PTxCore.TxnType.VoidPreauth)
                {
                    //void
                    Guid txnGuid = new Guid(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40));
                    if (txnGuid == Guid.Empty)
                        throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.AuthSource)));

                    TxnRecord sourceTxnRecord = _txnBatch.GetRecord(txnObj.ConfigObj.Host.HostDriverType, txnGuid);
                    if (sourceTxnRecord != null)
                    {
                        if (sourceTxnRecord.SafNotProcessed)
                        {
                            _txnBatch.DeleteRecord(txnObj.ConfigObj.Host.HostDriverType, txnGuid);
                        }
                        else
                        {
                            _txnBatch.AddRecord(txnObj.ConfigObj.Host.HostDriverType, txnObj.TxnRecordObj);
                            sourceTxnRecord.Voided = true;
                            _txnBatch.UpdateRecord(txnObj.ConfigObj.Host.HostDriverType, sourceTxnRecord);
                        }
                    }
                }
                else if (txnType == PTxCore.TxnType.SalesComp)
                {
                    //completion
                    _txnBatch.AddRecord(txnObj.ConfigObj.Host.HostDriverType, txnObj.TxnRecordObj);
                    // The completion record is added before its source Guid is checked. An empty
                    // Tag_40 therefore throws with the completion already in the batch. A source
                    // that is found is marked Completed so StartCompletionTransaction rejects it
                    // next time.
                    Guid txnGuid = new Guid(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40));
                    if (txnGuid == Guid.Empty)
                        throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.AuthSource)));

                    TxnRecord sourceTxnRecord = _txnBatch.GetRecord(txnObj.ConfigObj.Host.HostDriverType, txnGuid);
                    if (sourceTxnRecord != null)
                    {
                        sourceTxnRecord.Completed = true;
                        _txnBatch.UpdateRecord(txnObj.ConfigObj.Host.HostDriverType, sourceTxnRecord);
                    }
                }
                else if (Properties.TxnTypeListStoreInDatabase(txnType))
                {
                    if (txnOutcome == PTxCore.TxnOutcome.OfflineApproved ||
                        txnOutcome == PTxCore.TxnOutcome.StandInApproved)
                    {
                        txnObj.TxnRecordObj.SafNotProcessed = true;
                        _txnBatch.AddSafRecord(txnObj.ConfigObj.Host.HostDriverType, txnObj.TxnRecordObj);
                    }
                    else
                        _txnBatch.AddRecord(txnObj.ConfigObj.Host.HostDriverType, txnObj.TxnRecordObj);
                }
            }
        }

        if (txnObj.PINPadObj.IsCardInserted)
            txnObj.PINPadObj.EmvRemoveCard("");

        if (txnObj.HostObj != null)
        {
            // A receipt is printed when the status was Success, when the response text in Tag_16
            // is non-empty, or when the host returned any result. So only a failure with no host
            // contact and no response text prints nothing.
            bool doPrintReceipt = false;
            if (txnStatus == PTxCore.TxnStatus.Success)
                doPrintReceipt = true;
            else if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_16).Length > 0) //response message is non-empty
                doPrintReceipt = true;
            else if ((int)hostResult != -1) //host result valid
                doPrintReceipt = true;

            if (doPrintReceipt)
            {
                // Tokenization never prints. A preauth prints a merchant copy only when
                // PrintPreAuthMerchantCopy is set. Completions and forced sales print no
                // cardholder copy.
                if (txnType != PTxCore.TxnType.Tokenization &&
                    (txnType != PTxCore.TxnType.Preauth || Properties.PrintPreAuthMerchantCopy))
                {
                    txnObj.HostObj.PrintReceipt(PrinterBase.PrinterEventType.MerchantCopyReceipt);
                }
                if (txnType != PTxCore.TxnType.SalesComp &&
                    txnType != PTxCore.TxnType.ForcedSales &&
                    txnType != PTxCore.TxnType.Tokenization)
                {
                    txnObj.HostObj.PrintReceipt(PrinterBase.PrinterEventType.CardholderCopyReceipt);
                }
            }
        }

        txnObj.PINPadObj.DisplayWelcomeScreen();

        // If the host approved but an inserted card then declined, could not finish, or returned
        // no EMV data, the approval must be reversed through HostSendChipReversal. An approval the
        // host marks for adjustment goes to HostSendAdjustment. Both checks come after the welcome
        // screen, so the display is already idle.
        if (hostResult == PTxCore.HostResult.Approved &&
            cardEntryMethod == PTxCore.CardEntryMethod.EmvContactInsert &&
            (txnOutcome == PTxCore.TxnOutcome.CardDeclined ||
            txnOutcome == PTxCore.TxnOutcome.Unsuccessful ||
            txnOutcome == PTxCore.TxnOutcome.HostApprovedNoEmvData))
            return PTxEngineStateCode.HostSendChipReversal;
        else if (txnOutcome == PTxCore.TxnOutcome.Approved &&
            txnObj.HostObj != null &&
            txnObj.HostObj.IsAdjustmentReqd())
            return PTxEngineStateCode.HostSendAdjustment;

        return PTxEngineStateCode.Finished;
    }

    /// <summary>
    /// Status is forced to Success before the reversal. A card decline sends the AAC reversal type
    /// and every other case the TC type. A failed reversal throws ReversalError, and a successful
    /// one writes no log entry.
    /// </summary>
    public PTxEngineStateCode HostSendChipReversal(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, true);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
        bool reversalStatus;
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        if (txnOutcome == PTxCore.TxnOutcome.CardDeclined)
            reversalStatus = txnObj.HostObj.Reversal(PTxCore.ReversalType.ReversalEMVAAC);
        else 
            reversalStatus = txnObj.HostObj.Reversal(PTxCore.ReversalType.ReversalEMVTC);

        if (!reversalStatus)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ReversalError)));

        return PTxEngineStateCode.Finished;
    }

    /// <summary>
    /// Reverses the last transaction. It needs only the host, not the PIN pad. The host allow-list
    /// is checked against the stored class and type before any tag changes.
    /// </summary>
    public PTxEngineStateCode HostSendReversal(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, false, true);
        Events.StartEventLog("EventLog.txt", PTxCore.ReversalType.ReversalLastTxn.ToDescription());

        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Connecting));

        PTxCore.TxnClass txnClass = (PTxCore.TxnClass)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3);
        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        if (!txnObj.HostObj.isReversalAllowed(txnType, txnClass))
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));

        // The outcome is preset to Unsuccessful with Tag_19 at -1, and the display tags and Tag_26
        // and Tag_27 are cleared. The final tags therefore describe only this reversal and not the
        // transaction being reversed.
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);

        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_19, -1);
        
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_24);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_25);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_26);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_27);

        if (txnObj.HostObj.Reversal(PTxCore.ReversalType.ReversalLastTxn))
        {
            switch ((PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19))
            {
                // A reversal that was approved, or may have been processed, removes the reversed
                // record from the batch using the Guid in Tag_40, so it is not settled. A false
                // return from Reversal throws HostReversalError instead.
                case PTxCore.HostResult.Approved:
                case PTxCore.HostResult.MayHaveBeenProcessed:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Approved);
                    Guid txnGuid = new Guid(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40));
                    _txnBatch.DeleteRecord(txnObj.ConfigObj.Host.HostDriverType, txnGuid);
                    break;
                case PTxCore.HostResult.Declined:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Declined);
                    break;
                case PTxCore.HostResult.NotProcessed:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
                    break;
            }
        }
        else
        {
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.HostReversalError)));
        }


        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        if (txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnStatus.ToDescription() + ": " + txnOutcome.ToDescription(), true));
        
        return PTxEngineStateCode.Finished;
    }

    /// <summary>
    /// Sends the adjustment FinishTransaction asked for. That step only returns HostSendAdjustment
    /// when a host object exists, which means a host driver is configured, so TxnRecordObj has
    /// already been rebuilt from the approved tags there.
    /// </summary>
    public PTxEngineStateCode HostSendAdjustment(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, true);

        Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Summary, "SAF: " + PTxCore.TxnType.Adjustment.ToDescription()));	

        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        // Tag_8 receives the current type, the same slot the void and completion starts use for
        // the original type.
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_8, (int)txnType);

        if (txnObj.HostObj.Adjustment())
        {
            // On success the record is rebuilt from the adjusted tags but keeps its Guid, so the
            // batch row is overwritten. A failed adjustment leaves the stored record as approved.
            Guid guidCache = txnObj.TxnRecordObj.ID;
            txnObj.TxnRecordObj = new TxnRecord(txnObj.ConfigObj, txnObj.TagsObj);
            txnObj.TxnRecordObj.ID = guidCache;
            _txnBatch.UpdateRecord(txnObj.ConfigObj.Host.HostDriverType, txnObj.TxnRecordObj);
        }


        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        if (txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnStatus.ToDescription() + ": " + txnOutcome.ToDescription(), true));
        
        return PTxEngineStateCode.Finished;

    }

    // Void Transaction Processing

    public PTxEngineStateCode StartVoidTransaction(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, false, false);

        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        PTxCore.TxnType refTxnType;
        switch (txnType)
        {
            case PTxCore.TxnType.Sales:
            case PTxCore.TxnType.OfflineSalesComp:
            case PTxCore.TxnType.SalesComp:
            case PTxCore.TxnType.SalesWithCashback:
            case PTxCore.TxnType.MotoSales:
            case PTxCore.TxnType.ForcedSales:
                refTxnType = PTxCore.TxnType.VoidSales;
                break;
            case PTxCore.TxnType.Refund:
                refTxnType = PTxCore.TxnType.VoidRefund;
                break;
            case PTxCore.TxnType.Preauth:
                refTxnType = PTxCore.TxnType.VoidPreauth;
                break;
            default:
                throw ErrorHandle(txnObj,
                    new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TxNotAllowedToVoid)));
        }

        int txnBaseAmount = txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_5);

        Events.StartEventLog("EventLog.txt", refTxnType.ToDescription() + ": " +
            LanguageUtils.GetAmountString(txnBaseAmount, txnObj.ConfigObj.Merchant.CurrencyCode));	
		
        // A record already marked Voided by an earlier void throws TxAlreadyCancelled. The event
        // log has already been started, so the failure is logged under the void title.
        if (txnObj.TxnRecordObj.Voided)
            throw ErrorHandle(txnObj,
                new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TxAlreadyCancelled)));
		
		
        if (txnObj.ConfigObj.Terminal.EnableBranchTerminal)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidTxnConfig)));

        // The void starts from Unsuccessful with a Success status, fresh date and time stamps,
        // Tag_19 at -1, and the listed response and display tags removed. Nothing from the
        // original authorization carries into the void's result.
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_154, string.Format(CultureInfo.InvariantCulture, "{0:yyMMdd}", DateTime.Now));
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_40737, string.Format(CultureInfo.InvariantCulture, "{0:HHmmss}", DateTime.Now));

        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_145);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_113);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_114);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_19, -1);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_20);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_24);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_25);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_26);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_27);

        // Tag_4 becomes the void type and Tag_8 keeps the original type. GetCardReEntry reads
        // Tag_8 to treat voids of forced sales as manual.
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)refTxnType);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_8, (int)txnType);

        PTxCore.TxnClass txnClass = (PTxCore.TxnClass)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3);
        PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10);
        // The host allow-list is checked against the original entry method stored with the record.
        // EMV voids also need the stored AID from Tag_79 to exist in the contact or contactless
        // configuration matching that entry method. An entry method without a case throws.
        switch (cardEntryMethod)
        {
            case PTxCore.CardEntryMethod.Manual:
                if (txnObj.HostObj != null &&
                    !txnObj.HostObj.IsManualTransactionTypeAllowed(refTxnType, txnClass))
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));
                }
                break;
            case PTxCore.CardEntryMethod.MagStripeSwipe:
            case PTxCore.CardEntryMethod.MagStripeTap:
                if (txnObj.HostObj != null &&
                    !txnObj.HostObj.IsMsrTransactionTypeAllowed(refTxnType, txnClass))
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));
                }
                break;
            case PTxCore.CardEntryMethod.EmvContactInsert:
            case PTxCore.CardEntryMethod.EmvContactlessTap:
                string aid = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_79);

                if (cardEntryMethod == PTxCore.CardEntryMethod.EmvContactInsert &&
                    txnObj.ConfigObj.EMV.RetrieveAid(aid) == null)
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NonSupportedAid)));
                }
                if (cardEntryMethod == PTxCore.CardEntryMethod.EmvContactlessTap &&
                    txnObj.ConfigObj.Contactless.RetrieveAid(aid) == null)
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NonSupportedAid)));
                }
                if (txnObj.HostObj != null &&
                    !txnObj.HostObj.IsEmvTransactionTypeAllowed(refTxnType, txnClass, aid))
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));
                }
                break;
            default:
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));
        }

        // A void that is not a SAF type, or any void when CardReentryOnVoids is set, needs the
        // card again, so Tag_138 is cleared and entry is re-prompted. Otherwise it is approved
        // offline at once and goes straight to FinishTransaction, which stores it.
        if (PTxCore.IsSafTransaction(refTxnType, (PTxCore.TxnClass)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3)) == false ||
            Properties.CardReentryOnVoids)
        {
            txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_138);
            
            return PTxEngineStateCode.PromptForCardEntry;
        }
        else
        {
           txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineApproved);

            if (Properties.TxnTypeListRequireSignature(refTxnType))
            {
                if (!PTxCore.IsSignatureOverrideAllowed(txnObj.ConfigObj, txnObj.TagsObj))
                    txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);
            }
                

            return PTxEngineStateCode.FinishTxn;
        }
    }
   
    /// <summary>
    /// Completes a stored preauth. The record must be a preauth not yet completed, and the tags
    /// loaded from it must still say Preauth; otherwise the step throws before anything is sent.
    /// </summary>
    public PTxEngineStateCode StartCompletionTransaction(PTxEngineTxnObject txnObj, bool processAsSaf)
    {
        CheckForTxnObjects(txnObj, false, false);

        int txnBaseAmount = txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_5);
        
        Events.StartEventLog("EventLog.txt", PTxCore.TxnType.SalesComp.ToDescription() + ": " +
            LanguageUtils.GetAmountString(txnBaseAmount, txnObj.ConfigObj.Merchant.CurrencyCode));

        if (txnObj.TxnRecordObj.TxnType != PTxCore.TxnType.Preauth ||
                txnObj.TxnRecordObj.Completed)
            throw ErrorHandle(txnObj,
                new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TxNotPreAuth)));

        if (txnObj.ConfigObj.Terminal.EnableBranchTerminal)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidTxnConfig)));
       
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_154, string.Format(CultureInfo.InvariantCulture, "{0:yyMMdd}", DateTime.Now));
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_40737, string.Format(CultureInfo.InvariantCulture, "{0:HHmmss}", DateTime.Now));

        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        if(txnType != PTxCore.TxnType.Preauth)
            throw ErrorHandle(txnObj,
                new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TxNotAllowedToVoid)));
		
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_8, (int)txnType);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.SalesComp);
        // The tip is the amount in Tag_5 minus Tag_9, and it is written only when positive. For
        // example, 11500 minus 10000 sets Tag_7 to 1500, while a Tag_5 lowered to 9000 gives -1000
        // and leaves Tag_7 untouched.
        int tipAmount = txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_5) - txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_9);
        if (tipAmount > 0)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_7, tipAmount);
        }

        txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);
        // Signature flag, host result, display tags and Tag_15 from the preauth are cleared so the
        // completion is judged on its own reply.
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_19, -1);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_24);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_25);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_26);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_27);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_15);

        // Unlike StartTransaction, a zero amount is accepted here and only a negative one throws.
        // The event log has already been started with that amount.
        if (txnBaseAmount < 0)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_5));

        // As SAF, the completion is approved offline and stored by FinishTransaction for a later
        // HostSendSAF. Otherwise Tag_15 is set to None, so HostAuthorization ends at FinishTxn
        // rather than FinishEmv.
        if (processAsSaf)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineApproved);
            return PTxEngineStateCode.FinishTxn;
        }
        else
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_15, (int)PTxCore.EmvTxnData.None);
            return PTxEngineStateCode.HostAuthRequired;
        }
    }

    /// <summary>
    /// Re-reads the card for a void and requires it to be the stored card. The original entry
    /// method is captured before the card tags are cleared, and it alone decides between manual
    /// entry and the reader.
    /// </summary>
    public PTxEngineStateCode GetCardReEntry(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.InsertCard));

        string initialMaskedPan = txnObj.TxnRecordObj.MaskedPan;
        PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10);

        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_87);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_90);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_24356);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_10);
        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_11);

        // A void of a forced sale is marked Manual here, but the branch below still follows the
        // entry method captured from the stored record.
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_8) == (int)PTxCore.TxnType.ForcedSales)
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_10, (int)PTxCore.CardEntryMethod.Manual);

        if (cardEntryMethod == PTxCore.CardEntryMethod.Manual)
        {
            if (txnObj.ConfigObj.Terminal.E2EEMode == PTxCore.E2EEMode.None)
            {
                if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90).Length == 0)
                {
                    if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_90, 12, 25, "^[0-9]+$", false) ||
                        !Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_24356, 4, 4, "^[0-9]+$", false))
                        return PTxEngineStateCode.FinishTxn;
                }
            }
            else
            {
                if (!txnObj.PINPadObj.GetManualEntry())
                    return PTxEngineStateCode.FinishTxn;
            }

            if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90).Length == 0)
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_90));
            if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24356).Length == 0)
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_24356));
            // Manual entry sets Tag_10 back to Manual after the PAN and expiry checks, so the
            // switch below counts it.
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_10, (int)PTxCore.CardEntryMethod.Manual);
        }
        else
        {
            bool bStatus;
            if (txnObj.ConfigObj.EMV.EnableEMV)
                bStatus = txnObj.PINPadObj.GetSwipeOrInsert();
            else 
                bStatus = txnObj.PINPadObj.GetSwipe();

            if (!bStatus)
            {
                PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
                PTxCore.Fallback fallback = (PTxCore.Fallback)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14);
                if (txnStatus == PTxCore.TxnStatus.MsrReadError)
                {
                    _statsObj.Increment(StatsObject.Field.MsrReadError);
                    return PTxEngineStateCode.FinishTxn;
                }
                else if ((txnStatus == PTxCore.TxnStatus.Success) &&
                    (fallback == PTxCore.Fallback.EmvFallbackSwipe ||
                    fallback == PTxCore.Fallback.TechnicalFallbackSwipe))
                {
                    if (txnObj.PINPadObj.IsCardInserted)
                        txnObj.PINPadObj.EmvRemoveCard("");
                    return PTxEngineStateCode.PromptForCardEntry;
                }
                else
                    return PTxEngineStateCode.FinishTxn;

            }
        }
        
        switch ((PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10))
        {
            case PTxCore.CardEntryMethod.Manual:
                _statsObj.Increment(StatsObject.Field.ManualSuccess);
                break;
            case PTxCore.CardEntryMethod.MagStripeSwipe:
                _statsObj.Increment(StatsObject.Field.MsrSwipeSuccess);
                break;
            case PTxCore.CardEntryMethod.MagStripeTap:
                _statsObj.Increment(StatsObject.Field.MsrTapSuccess);
                break;
            case PTxCore.CardEntryMethod.EmvContactInsert:
                _statsObj.Increment(StatsObject.Field.EmvInsertSuccess);
                // Here, unlike GetCardEntry, a failed EMV start ends the transaction with no
                // fallback re-prompt. Tag_15 is decided as soon as the card starts, because
                // ProcessCard is the next step.
                if (!txnObj.PINPadObj.EmvStart())
                    return PTxEngineStateCode.FinishTxn;

                if (PTxCore.IsFullEmvDataTransaction((PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4), txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_79)))
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_15, (int)PTxCore.EmvTxnData.Full);
                else
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_15, (int)PTxCore.EmvTxnData.None);

                break;
            case PTxCore.CardEntryMethod.EmvContactlessTap:
                _statsObj.Increment(StatsObject.Field.EmvTapSuccess);
                break;
            default:
                return PTxEngineStateCode.FinishTxn;
        }

        // The new PAN is masked with PciDss.MaskPan and compared with the record's masked PAN. A
        // mismatch declines with CardDataMismatch and cancels the EMV session when the card was
        // inserted.
        if (initialMaskedPan != PciDss.MaskPan(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90)))
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.CardDataMismatch), true));
            
            if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10) == (int)PTxCore.CardEntryMethod.EmvContactInsert)
                txnObj.PINPadObj.EmvCancel();

            return PTxEngineStateCode.FinishTxn;
        }
        else
            return PTxEngineStateCode.CardEntered;
    }

    /// <summary>
    /// Starts change-PIN, online PIN verification or balance inquiry. Unlike StartTransaction, it
    /// requires a branch terminal and a PIN pad that supports PIN operations.
    /// </summary>
    public PTxEngineStateCode StartPinTransaction(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, false, false);

        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        Events.StartEventLog("EventLog.txt", txnType.ToDescription());

        if (txnType != PTxCore.TxnType.ChangePin &&
            txnType != PTxCore.TxnType.OnlinePinVerification &&
            txnType != PTxCore.TxnType.BalanceInquiry)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PinTransactionNotSupported)));

        if (!txnObj.ConfigObj.Terminal.EnableBranchTerminal)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.BranchTerminalRequired)));

        if (txnObj.PINPadObj.IsPinOperationsSupported == false)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PinPadApiNotSupport)));


        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_24362, (int)txnObj.ConfigObj.Merchant.CurrencyCode);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_11, (int)PTxCore.CardBrand.None);
        // The outcome is preset to Unsuccessful so that only an explicit decision by a later step
        // changes it. Tag_5 is set to 1 and Tag_6 to 0 regardless of what the caller supplied.
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_154, string.Format(CultureInfo.InvariantCulture, "{0:yyMMdd}", DateTime.Now));
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_40737, string.Format(CultureInfo.InvariantCulture, "{0:HHmmss}", DateTime.Now));
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_12, (int)txnObj.ConfigObj.Merchant.Language);
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_156, "00");
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_5, 1);
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_6, 0);
        txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);
        return PTxEngineStateCode.PromptForCardEntry;
    }

    /// <summary>
    /// Runs the chip part of a PIN operation. A change-PIN ignores the result of
    /// EmvVerifyOfflinePin and ends. The other two types must produce an ARQC so the host can act
    /// on them; any other cryptogram throws.
    /// </summary>
    public PTxEngineStateCode ProcessEmvPinOperation(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Processing));

        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        switch (txnType)
        {
            case PTxCore.TxnType.ChangePin:
                txnObj.PINPadObj.EmvVerifyOfflinePin();
                return PTxEngineStateCode.FinishTxn;


            case PTxCore.TxnType.OnlinePinVerification:
                if (!txnObj.PINPadObj.EmvExecute())
                    return PTxEngineStateCode.FinishTxn;

                if (PTxCore.GetCryptogramType(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40743)) != CryptogramARQC)
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UnsupportedTransaction)));
                return PTxEngineStateCode.HostAuthRequired;


            case PTxCore.TxnType.BalanceInquiry:
                if (!txnObj.PINPadObj.EmvExecute())
                    return PTxEngineStateCode.FinishTxn;

                if (PTxCore.GetCryptogramType(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40743)) != CryptogramARQC)
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UnsupportedTransaction)));
                return PTxEngineStateCode.HostAuthRequired;

            default:
                return PTxEngineStateCode.FinishTxn;
        }

    }

    public PTxEngineStateCode FinishEmvPinOperation(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);

        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.Processing));

        PTxCore.HostResult hostResult = (PTxCore.HostResult)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_19);

        if (txnObj.PINPadObj.EmvFinish())
        {
            switch (PTxCore.GetCryptogramType(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40743)))
            {
                case CryptogramTC:
                    if(hostResult == PTxCore.HostResult.MerchantStandIn)
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineApproved);
                    else
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Approved);
                        break;
                case CryptogramAAC:
                    if (hostResult == PTxCore.HostResult.Approved)
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.CardDeclined);
                        // Remove online only tags
                        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_25);
                        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_24);
                        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_27);
                        txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_26);
                        _statsObj.Increment(StatsObject.Field.EmvOfflineDecline);
                    }
                    else if ((int)hostResult == -1)
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineDeclined);
                        _statsObj.Increment(StatsObject.Field.EmvOfflineDecline);
                    }
                    else
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Declined);
                    break;
                default:
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UnsupportedTransaction)));
            }
        }
        else
        {
            PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
            // When the card cannot finish, only status HostApprovedNoEmvData keeps a matching
            // outcome; everything else is Unsuccessful.
            if (txnStatus == PTxCore.TxnStatus.HostApprovedNoEmvData)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.HostApprovedNoEmvData);
            else
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);


        }
        return PTxEngineStateCode.FinishTxn;
    }

    /// <summary>
    /// Closes a PIN operation without storing a record or printing receipts. It logs and displays
    /// the outcome, ejects the card and restores the welcome screen.
    /// </summary>
    public PTxEngineStateCode FinishPinTransaction(PTxEngineTxnObject txnObj)
    {
        CheckForTxnObjects(txnObj, true, false);

        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);

        if (txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription() + ": " + txnStatus.ToDescription(), true));

            Events.TriggerPosDisplayEvent(txnOutcome.ToDescription());
            if (txnObj.PINPadObj.IsCardInserted)
                txnObj.PINPadObj.EmvRemoveCard("");
            txnObj.PINPadObj.DisplayWelcomeScreen();
        return PTxEngineStateCode.Finished;

    }
    // private method

    private PTxEngineStateCode ProcessManualCard(PTxEngineTxnObject txnObj, bool doCardChecks)
    {
        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        string pan = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90);
        string expiryDate = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24356);
        txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_87, (pan + "=" + expiryDate));

        int binTableIndex = txnObj.ConfigObj.GetBinRange(pan);

        // A keyed CreditOrDebit card is treated as Credit without asking the cardholder, and gets
        // the signature rule. Debit only raises the priority in Tag_13.
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.CreditOrDebit)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Credit);

            if (Properties.TxnTypeListRequireSignature(txnType))
            {
                if (!PTxCore.IsSignatureOverrideAllowed(txnObj.ConfigObj, txnObj.TagsObj))
                    txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);
            }
        }
        else if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Debit)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_13, (int)PTxCore.TxnPriority.High);
        }
        else if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Credit)
        {
            if (Properties.TxnTypeListRequireSignature(txnType))
            {
                if (!PTxCore.IsSignatureOverrideAllowed(txnObj.ConfigObj, txnObj.TagsObj))
                    txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);
            }
        }
        else if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Cash)
        {
            // A Cash class needs a cash BIN range; without one the transaction is declined. The
            // index then switches to that range, so the later checks use the cash entry's flags,
            // and no signature is required.
            int binIndex = txnObj.ConfigObj.GetBinRangeByCardType(pan, PTxCore.TxnClass.Cash);
            if (binIndex < 0)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.CardNotAcceptedTxDeclined), true));
                return PTxEngineStateCode.FinishTxn;
            }
            binTableIndex = binIndex;
            txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);
        }

        if (txnObj.HostObj != null &&
            !txnObj.HostObj.IsManualTransactionTypeAllowed((PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4),
            (PTxCore.TxnClass)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3)))
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));
        }

        PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_11);
        // Interac and Maestro brands cannot be keyed and are declined, after the host allow-list
        // check.
        if(cardBrand == PTxCore.CardBrand.Interac || cardBrand == PTxCore.CardBrand.Maestro)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.InvalidCardEntry), true));
            return PTxEngineStateCode.FinishTxn;   
        }

        if (doCardChecks)
        {
            // The PAN length must lie within the BIN entry's inclusive minimum and maximum. MOD10
            // is checked only without E2EE.
            if (pan.Length < txnObj.ConfigObj.BinTable[binTableIndex].MinPANLength || pan.Length > txnObj.ConfigObj.BinTable[binTableIndex].MaxPANLength)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.PanNo) + " (PAN Length)", true));
                return PTxEngineStateCode.FinishTxn;
            }

            if (txnObj.ConfigObj.Terminal.E2EEMode == PTxCore.E2EEMode.None)
            {
                if (txnObj.ConfigObj.BinTable[binTableIndex].EnableMod10Check && PTxCore.Mod10Check(pan) == false)
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                    Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.PanNo) + " (MOD10)", true));
                    return PTxEngineStateCode.FinishTxn;
                }
            }

            // The expiry is read as YYMM, so characters 2 and 3 are the month. "2713" gives 13 and
            // throws InvalidNullData. Non-digits make Convert throw FormatException, and fewer
            // than four characters throw from Substring.
            int month = Convert.ToInt16(expiryDate.Substring(2, 2), CultureInfo.InvariantCulture);
            if (month > 12)
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_24356));

            if (txnObj.ConfigObj.BinTable[binTableIndex].EnableExpiryDateCheck &&
                PTxCore.ExpiryDateCheck(expiryDate) == false)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.PanNo) + " (Expiry Date)", true));
                return PTxEngineStateCode.FinishTxn;
            }
        }

        // Cash flows differ by type. A cash advance clears Tag_43 and prompts for Tag_44. A refund
        // clears Tag_43 and runs DoMsrDebit(false). Voids run DoMsrDebit(false) only. Any other
        // type prompts for Tag_43 first and then runs DoMsrDebit(false). A prompt refusal or a
        // non-Okay PIN pad result ends the transaction.
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Cash)
        {
            if (txnType == PTxCore.TxnType.CashAdvance)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_43, 0);
                if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_44, 1, 15, "^[a-zA-Z0-9]*$", false))
                    return PTxEngineStateCode.FinishTxn;
            }
            else if (txnType == PTxCore.TxnType.Refund)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_43, 0);
                if (txnObj.PINPadObj.DoMsrDebit(false) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                    return PTxEngineStateCode.FinishTxn;
            }
            else if (txnType == PTxCore.TxnType.VoidSales ||
                txnType == PTxCore.TxnType.VoidRefund)
            {
                if (txnObj.PINPadObj.DoMsrDebit(false) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                    return PTxEngineStateCode.FinishTxn;
            }
            else
            {
                if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_43, 0, 0, null, false))
                    return PTxEngineStateCode.FinishTxn;
                
                if (txnObj.PINPadObj.DoMsrDebit(false) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                    return PTxEngineStateCode.FinishTxn;
            }
        }
        else
        {
            // AVS data is requested only when the type list, the terminal and the BIN entry all
            // enable it. Tag_31 (5 to 9 alphanumerics) must be answered. The Tag_32 prompt result
            // is ignored, so it is optional.
            if (Properties.TxnTypeListPromptForAvs(txnType) &&
                txnObj.ConfigObj.Terminal.EnableAVSCheck &&
                txnObj.ConfigObj.BinTable[binTableIndex].EnableAVSCheck)
            {
                if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_31, 5, 9, "^[a-zA-Z0-9]*$", true))
                    return PTxEngineStateCode.FinishTxn;

                Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_32, 0, 20, "^[a-zA-Z0-9 ]*$", true);
            }

            // CVV is requested only when it is still empty and all three switches enable it.
            // American Express takes 4 digits and other brands 3. An empty answer leads to a
            // Tag_35 prompt; otherwise Tag_35 is set to Provided.
            if (Properties.TxnTypeListPromptForCvv(txnType) &&
                txnObj.ConfigObj.Terminal.EnableCVVCheck &&
                txnObj.ConfigObj.BinTable[binTableIndex].EnableCVVCheck &&
                txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_34).Length == 0)
            {
                if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_11) == (int)PTxCore.CardBrand.AmericanExpress)
                {
                    if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_34, 4, 4, "^[0-9]+$", true))
                        return PTxEngineStateCode.FinishTxn;
                }
                else
                {
                    if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_34, 3, 3, "^[0-9]+$", true))
                        return PTxEngineStateCode.FinishTxn;
                }

                if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_34).Length != 0)
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_35, (int)PTxCore.CvvPresent.Provided);
                else
                {
                    if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_35, 0, 0, null, false))
                        return PTxEngineStateCode.FinishTxn;
                }
            }
        }

        return PTxEngineStateCode.HostAuthRequired;
    }

    /// <summary>
    /// Handles swiped and tapped magstripe data. The service code from Tag_24368 is indexed by
    /// position, so it must have at least one character here and three for the service-code checks.
    /// </summary>
    private PTxEngineStateCode ProcessMsrCard(PTxEngineTxnObject txnObj, bool doCardChecks)
    {
        PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_10);
        PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
        string pan = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90);
        string serviceCode = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24368);
        int binTableIndex = txnObj.ConfigObj.GetBinRange(pan);

        // A swipe with EMV enabled and a service code starting with 2 or 6 is accepted only as a
        // fallback swipe. Otherwise the PIN pad shows TryAgain for two seconds, the tags are reset
        // and entry restarts so the card is inserted instead.
        if (cardEntryMethod == PTxCore.CardEntryMethod.MagStripeSwipe &&
            txnObj.ConfigObj.EMV.EnableEMV &&
            (serviceCode[0] == '2' || serviceCode[0] == '6'))
        {
            PTxCore.Fallback fallback = (PTxCore.Fallback)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14);
            if (fallback == PTxCore.Fallback.TechnicalFallbackSwipe ||
                fallback == PTxCore.Fallback.EmvFallbackSwipe)
            {
                // technical fall back
            }
            else
            {
                txnObj.PINPadObj.DisplayText(Message.PINPadMessageID.TryAgain, false);
                Thread.Sleep(2000);
                txnObj.TagsObj.ResetTransactionTags();

                return PTxEngineStateCode.PromptForCardEntry;
            }
        }

        // A fallback marker on a card whose service code does not start with 2 or 6 is removed, so
        // that swipe is not reported or counted as a fallback.
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) == (int)PTxCore.Fallback.TechnicalFallbackSwipe ||
            txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) == (int)PTxCore.Fallback.EmvFallbackSwipe)
        {
            if (serviceCode[0] != '2' && serviceCode[0] != '6')
                txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_14);
        }

        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_14) == (int)PTxCore.Fallback.TechnicalFallbackSwipe)
            _statsObj.Increment(StatsObject.Field.EmvTechnicalFallback);

        // Taps treat CreditOrDebit as Credit. For American Express the signature flag follows the
        // masked first CVM byte, and fewer than three CVM bytes leave Tag_23 unchanged. Other
        // brands use the type list and the override rule.
        if (cardEntryMethod == PTxCore.CardEntryMethod.MagStripeTap)
        {
            if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.CreditOrDebit)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Credit);							// Treat VISA/MasterCard as CREDIT card for mag stripe tap
            }
            if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_11) == (int)PTxCore.CardBrand.AmericanExpress)
            {
                byte[] cvmResults = B2Utilities.StringToHexArray(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40756));
                if (cvmResults.Length >= 3)
                {
                    int cvmCode = cvmResults[0] & CvmCodeMask;
                    if (cvmCode == CvmPlaintextPinAndSignature ||
                        cvmCode == CvmEncipheredPinAndSignature ||
                        cvmCode == CvmSignature)
                        txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);
                    else
                        txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);

                }
            }
            else if (Properties.TxnTypeListRequireSignature(txnType) &&
                !PTxCore.IsSignatureOverrideAllowed(txnObj.ConfigObj, txnObj.TagsObj))
            {
                txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);
            }
            else
                txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);
        }
        else
        {
            int interacIndex = -1;
            // Service code "120" or "220" on a PAN inside an Interac BIN range makes the card
            // Interac Debit with no signature, and switches the BIN index to that range.
            if ((serviceCode == "120" || serviceCode == "220") && 
                ((interacIndex = txnObj.ConfigObj.GetBinRangeByCardBrand(pan, PTxCore.CardBrand.Interac)) >= 0))
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_11, (int)PTxCore.CardBrand.Interac);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Debit);
                txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);
                binTableIndex = interacIndex;
                string track2 = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_87);
                int languageIndicator;
                // The language digit is the track character before '?', or the last character when
                // there is no '?' or '?' is first. The char is stored in an int and compared with
                // char constants: '1' selects English, '2' French, and anything else the merchant
                // language.
                int rightDelimiter = track2.IndexOf('?');
                if (rightDelimiter > 0)
                    languageIndicator = track2[rightDelimiter - 1];
                else
                    languageIndicator = track2[track2.Length - 1];
                switch (languageIndicator)
                {
                    case '1':
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_12, (int)PTxCore.Language.English);
                        break;
                    case '2':
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_12, (int)PTxCore.Language.French);
                        break;
                    default:
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_12, (int)txnObj.ConfigObj.Merchant.Language);
                        break;
                }
            }
            else
            {
                if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.CreditOrDebit)
                {
                    // For CreditOrDebit the cardholder chooses on the PIN pad, and Tag_3 is read
                    // again afterwards. The brand is then aligned with the choice: VISA becomes
                    // VISADebit for debit, and VISADebit or MasterCardDebit becomes the credit
                    // brand for credit.
                    if (txnObj.PINPadObj.SelectCreditOrDebit() != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                        return PTxEngineStateCode.FinishTxn;

                    PTxCore.TxnClass txnClass = (PTxCore.TxnClass)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3);
                    PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_11);
                    if (cardBrand == PTxCore.CardBrand.VISA && txnClass == PTxCore.TxnClass.Debit)
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_11, (int)PTxCore.CardBrand.VISADebit);
                    else if (cardBrand == PTxCore.CardBrand.VISADebit && txnClass == PTxCore.TxnClass.Credit)
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_11, (int)PTxCore.CardBrand.VISA);
                    else if (cardBrand == PTxCore.CardBrand.MasterCardDebit && txnClass == PTxCore.TxnClass.Credit)
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_11, (int)PTxCore.CardBrand.MasterCard);
                }
                if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Debit)
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_13, (int)PTxCore.TxnPriority.High);
                }
                else if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Credit)
                {
                    if (Properties.TxnTypeListRequireSignature(txnType))
                    {
                        if (!PTxCore.IsSignatureOverrideAllowed(txnObj.ConfigObj, txnObj.TagsObj))
                            txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);
                    }
                }
                else if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Cash)
                {
                    int binIndex = txnObj.ConfigObj.GetBinRangeByCardType(pan, PTxCore.TxnClass.Cash);
                    if (binIndex < 0)
                    {
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                        Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.CardNotAcceptedTxDeclined), true));
                        return PTxEngineStateCode.FinishTxn;
                    }
                    binTableIndex = binIndex;
                    txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, false);
                }
            }
        }

        if (txnObj.HostObj != null &&
            !txnObj.HostObj.IsMsrTransactionTypeAllowed(txnType, (PTxCore.TxnClass)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3)))
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));
        }

        if (doCardChecks)
        {
            // The same length and MOD10 rules as manual entry apply. The expiry is checked only
            // for swipes, not taps.
            if (pan.Length < txnObj.ConfigObj.BinTable[binTableIndex].MinPANLength || pan.Length > txnObj.ConfigObj.BinTable[binTableIndex].MaxPANLength)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.PanNo) + " (PAN Length)", true));
                return PTxEngineStateCode.FinishTxn;
            }

            if (txnObj.ConfigObj.Terminal.E2EEMode == PTxCore.E2EEMode.None)
            {
                if (txnObj.ConfigObj.BinTable[binTableIndex].EnableMod10Check && PTxCore.Mod10Check(pan) == false)
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                    Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.PanNo) + " (MOD10)", true));
                    return PTxEngineStateCode.FinishTxn;
                }
            }

            if (cardEntryMethod == PTxCore.CardEntryMethod.MagStripeSwipe &&
                txnObj.ConfigObj.BinTable[binTableIndex].EnableExpiryDateCheck &&
                PTxCore.ExpiryDateCheck(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24356)) == false)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.PanNo) + " (Expiry Date)", true));
                return PTxEngineStateCode.FinishTxn;
            }

            // For swiped credit cards with service-code checks enabled, a third service-code digit
            // of 3 declines with the logged reason "ATM Only Card". A third digit of 0, 5, 6 or 7
            // runs DoMsrDebit(false) on the PIN pad, and a non-Okay result ends the transaction.
            if (cardEntryMethod == PTxCore.CardEntryMethod.MagStripeSwipe &&
                txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Credit &&
                Properties.TxnTypeListServiceCodeChecks(txnType) &&
                txnObj.ConfigObj.BinTable[binTableIndex].EnableServiceCodeCheck)
            {
                if (serviceCode[2] == '3')
                {
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                    Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.PanNo) + " (ATM Only Card)", true));
                    return PTxEngineStateCode.FinishTxn;
                }

                if (serviceCode[2] == '0' || serviceCode[2] == '5' || serviceCode[2] == '6'
                    || serviceCode[2] == '7')
                {
                    if (txnObj.PINPadObj.DoMsrDebit(false) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                        return PTxEngineStateCode.FinishTxn;
                }
            }
        }

        // Cash handling matches ProcessManualCard, except that a cash advance allows an empty
        // Tag_44.
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Cash)
        {
            if (txnType == PTxCore.TxnType.CashAdvance)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_43, 0);
                if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_44, 0, 15, "^[a-zA-Z0-9]*$", false))
                    return PTxEngineStateCode.FinishTxn;
            }
            else if (txnType == PTxCore.TxnType.Refund)
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_43, 0);
                if (txnObj.PINPadObj.DoMsrDebit(false) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                    return PTxEngineStateCode.FinishTxn;
            }
            else if (txnType == PTxCore.TxnType.VoidSales ||
                txnType == PTxCore.TxnType.VoidRefund)
            {
                if (txnObj.PINPadObj.DoMsrDebit(false) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                    return PTxEngineStateCode.FinishTxn;
            }
            else
            {
                if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_43, 0, 0, null, false))
                    return PTxEngineStateCode.FinishTxn;

                if (txnObj.PINPadObj.DoMsrDebit(false) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                    return PTxEngineStateCode.FinishTxn;
            }
          
        }
        else if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3) == (int)PTxCore.TxnClass.Debit)
        {
            // Debit PIN operations collect PINs in order: ChangePin asks for the current PIN and
            // then the new one, BalanceInquiry asks for the current PIN and then a re-entry, and
            // OnlinePinVerification asks once. Other debit types run DoMsrDebit(false). Any
            // non-Okay result ends the transaction.
            switch (txnType)
            {
                case PTxCore.TxnType.ChangePin:
                    if (txnObj.PINPadObj.GetOnlinePin(TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PinEntryPrompt.EnterCurrentPin) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                        return PTxEngineStateCode.FinishTxn;
                    if (txnObj.PINPadObj.GetOnlinePin(TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PinEntryPrompt.EnterNewPin) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                        return PTxEngineStateCode.FinishTxn;
                    break;
                case PTxCore.TxnType.BalanceInquiry:
                    if (txnObj.PINPadObj.GetOnlinePin(TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PinEntryPrompt.EnterCurrentPin) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                        return PTxEngineStateCode.FinishTxn;
                    if (txnObj.PINPadObj.GetOnlinePin(TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PinEntryPrompt.ReEnterPin) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                        return PTxEngineStateCode.FinishTxn;
                    break;
                case PTxCore.TxnType.OnlinePinVerification:
                    if (txnObj.PINPadObj.GetOnlinePin(TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PinEntryPrompt.EnterPin) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                        return PTxEngineStateCode.FinishTxn;
                    break;
                default:
                    if (txnObj.PINPadObj.DoMsrDebit(false) != TELNOVO.PaymentTransactionEngine.PINPadDrivers.PINPadBase.PINPadEvent.Okay)
                        return PTxEngineStateCode.FinishTxn;
                    break;
            }
        }
        else
        {
            // A PIN operation presented with a non-debit card shows UseDebitCard for two seconds,
            // resets the tags and restarts entry.
            if (txnType == PTxCore.TxnType.ChangePin ||
                txnType == PTxCore.TxnType.OnlinePinVerification ||
                txnType == PTxCore.TxnType.BalanceInquiry)
            {
                txnObj.PINPadObj.DisplayText(Message.PINPadMessageID.UseDebitCard, false);
                Thread.Sleep(2000);
                txnObj.TagsObj.ResetTransactionTags();
                return PTxEngineStateCode.PromptForCardEntry;
            }
        }

        // Card verification repeats the AVS and CVV prompts without the type-list checks used for
        // keyed entry. CVV is prompted even when Tag_34 is already filled.
        if (txnType == PTxCore.TxnType.CardVerification &&
            txnObj.ConfigObj.Terminal.EnableAVSCheck &&
            txnObj.ConfigObj.BinTable[binTableIndex].EnableAVSCheck)
        {
            if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_31, 5, 9, "^[a-zA-Z0-9]*$", true))
                return PTxEngineStateCode.FinishTxn;

            Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_32, 0, 20, "^[a-zA-Z0-9 ]*$", true);
        }

        if (txnType == PTxCore.TxnType.CardVerification &&
            txnObj.ConfigObj.Terminal.EnableCVVCheck &&
            txnObj.ConfigObj.BinTable[binTableIndex].EnableCVVCheck)
        {
            if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_11) == (int)PTxCore.CardBrand.AmericanExpress)
            {
                if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_34, 4, 4, "^[0-9]+$", true))
                    return PTxEngineStateCode.FinishTxn;
            }
            else
            {
                if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_34, 3, 3, "^[0-9]+$", true))
                    return PTxEngineStateCode.FinishTxn;
            }

            if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_34).Length != 0)
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_35, (int)PTxCore.CvvPresent.Provided);
            else
            {
                if (!Events.TriggerCallbackEvent(txnObj, TagsObject.Element.Tag_35, 0, 0, null, false))
                    return PTxEngineStateCode.FinishTxn;
            }
        }

        return PTxEngineStateCode.HostAuthRequired;
    }

    /// <summary>
    /// Validates an inserted card before the kernel runs. Tag_14 is set to -1 first, so no fallback
    /// marker left from an earlier attempt reaches later steps. The AID in Tag_79 must exist in the
    /// EMV configuration; every rejection here cancels the EMV session before throwing or
    /// declining.
    /// </summary>
    private PTxEngineStateCode ProcessEmvCard(PTxEngineTxnObject txnObj)
    {
        txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_14, -1);
        string aid = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_79);
        PTxCoreConfigAid aidObj = txnObj.ConfigObj.EMV.RetrieveAid(aid);

        if (aidObj == null)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            txnObj.PINPadObj.EmvCancel();
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NonSupportedAid)));
        }

        PTxCore.TxnClass txnClass = (PTxCore.TxnClass)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3);
        if (txnObj.HostObj != null &&
            !txnObj.HostObj.IsEmvTransactionTypeAllowed((PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4),
            txnClass, aid))
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            txnObj.PINPadObj.EmvCancel();
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));
        }

        if (aidObj.EnablePanExpiryValidation)
        {
            string track2Data = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_87);
            string pan = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90);

            // With PAN and expiry validation on, the PAN must be the prefix of Tag_87. Substring
            // throws if the track is shorter than the PAN.
            if (pan != track2Data.Substring(0, pan.Length))
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.CardDataMismatch), true));
                txnObj.PINPadObj.EmvCancel();
                return PTxEngineStateCode.FinishTxn;
            }

            string emvExpiryDate = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24356);
            // The expiry is taken as the four characters after 'D', or after '=' when there is no
            // 'D'. If neither is found, IndexOf returns -1 and the comparison uses the first four
            // track characters.
            int indexSeparator = track2Data.IndexOf('D');
            if (indexSeparator == -1)
                indexSeparator = track2Data.IndexOf('=');


            if (emvExpiryDate.Substring(0, 4) != track2Data.Substring(indexSeparator + 1, 4))
            {
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.InvalidTxnDeclined);
                Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, Message.GetOperatorText(Message.OperatorMessageID.ExpiryDateInvalid), true));
                txnObj.PINPadObj.EmvCancel();
                return PTxEngineStateCode.FinishTxn;
            }
        }
        
        if (txnClass == PTxCore.TxnClass.Debit)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_13, (int)PTxCore.TxnPriority.High);
        }

        // Tag_15 set here decides later whether ProcessEmv reads the CVM result and the
        // cryptogram, and whether HostAuthorization returns to FinishEmv.
        if (PTxCore.IsFullEmvDataTransaction((PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4), txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_79)))
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_15, (int)PTxCore.EmvTxnData.Full);
        else
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_15, (int)PTxCore.EmvTxnData.None);

        return PTxEngineStateCode.ProcessEmv;
    }

    /// <summary>
    /// Validates a contactless EMV tap and may decide it offline. The AID must exist in the
    /// contactless configuration.
    /// </summary>
    private PTxEngineStateCode ProcessEmvContactlessCard(PTxEngineTxnObject txnObj)
    {
        string aid = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_79);
        PTxCoreConfigContactlessAid aidObj = txnObj.ConfigObj.Contactless.RetrieveAid(aid);

        if (aidObj == null)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            txnObj.PINPadObj.EmvCancel();
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NonSupportedAid)));
        }

        // Without a PAN, one is derived from Tag_87. A track not starting with ';' has 'D'
        // replaced by '=', gets ';' in front and '?' at the end if missing. For example,
        // "1234D5678" becomes ";1234=5678?", which gives PAN "1234" and, when Tag_24356 is empty,
        // expiry "5678".
        if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_90).Length == 0)
        {
            string pan = "";
            string track2 = txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_87);
            if (track2.Length == 0)
                throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidNullData) + ": " + TagsObject.Element.Tag_87));

            if (track2[0] != ';')
            {
                track2 = track2.Replace('D', '=');
                track2 = ";" + track2;
                if (track2[track2.Length - 1] != '?')
                    track2 += "?";
            }

            int startSentinelIndex = track2.IndexOf(';');
            int separatorIndex = track2.IndexOf('=');

            // Without a separator the PAN stays empty, and separatorIndex of -1 makes the expiry
            // come from the first four characters.
            if (startSentinelIndex >= 0 && separatorIndex > 0 && separatorIndex > startSentinelIndex)
                pan = track2.Substring(startSentinelIndex + 1, separatorIndex - startSentinelIndex - 1);


            txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_90, pan);
            if (txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_24356).Length == 0)
            {
                string track2ExpiryDate = track2.Substring(separatorIndex + 1, 4);

                txnObj.TagsObj.SetStringValue(TagsObject.Element.Tag_24356, track2ExpiryDate);
            }
        }

        // validate
        PTxCore.TxnClass txnClass = (PTxCore.TxnClass)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_3);
        if (txnObj.HostObj != null &&
            !txnObj.HostObj.IsEmvTransactionTypeAllowed((PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4),
            txnClass, aid))
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Failure);
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionNotAllowed)));
        }

        if (txnClass == PTxCore.TxnClass.Debit)
        {
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_13, (int)PTxCore.TxnPriority.High);
        }

        if (PTxCore.IsFullEmvDataTransaction((PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4), txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_79)))
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_15, (int)PTxCore.EmvTxnData.Full);
        else
            txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_15, (int)PTxCore.EmvTxnData.None);

        if (PTxCore.IsContactlessSignatureRequired(txnObj.TagsObj))
            txnObj.TagsObj.SetBoolValue(TagsObject.Element.Tag_23, true);

        // An outcome other than Unsuccessful already in Tag_1 ends the flow here without checking
        // the cryptogram.
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1) != (int)PTxCore.TxnOutcome.Unsuccessful)
            return PTxEngineStateCode.FinishTxn;
        
        // Without full EMV data the tap always goes online. Otherwise the cryptogram decides as in
        // ProcessEmv.
        if (txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_15) == (int)PTxCore.EmvTxnData.None)
            return PTxEngineStateCode.HostAuthRequired;
        else
        {
            PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_11);
            switch (PTxCore.GetCryptogramType(txnObj.TagsObj.GetStringValue(TagsObject.Element.Tag_40743)))
            {
                case CryptogramTC:
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineApproved);
                    if (txnObj.HostObj != null)
                        txnObj.HostObj.GetOfflineApproval();
                    return PTxEngineStateCode.FinishTxn;
                case CryptogramARQC:
                    return PTxEngineStateCode.HostAuthRequired;
                case CryptogramAAC:
                    // A MasterCard-brand refund that the card declined with AAC is still sent
                    // online instead of being declined offline.
                    PTxCore.TxnType txnType = (PTxCore.TxnType)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_4);
					// Refund should be online approved
                    if (txnType == PTxCore.TxnType.Refund &&
                            (cardBrand == PTxCore.CardBrand.MasterCard || cardBrand == PTxCore.CardBrand.MasterCardDebit))
                        return PTxEngineStateCode.HostAuthRequired;
     					
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.OfflineDeclined);
                    return PTxEngineStateCode.FinishTxn;
                default:
                    throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UnsupportedTransaction)));
            }
        }
    }

    // error handling method
    private void CheckForTxnObjects(PTxEngineTxnObject txnObj, bool pinPadObjectRequired, bool hostObjectRequired)
    {
        if (txnObj == null)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NullInterface)));
        if (pinPadObjectRequired && txnObj.PINPadObj == null)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PinPadNotSet)));
        if (hostObjectRequired && txnObj.HostObj == null)
            throw ErrorHandle(txnObj, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.HostNotSet)));
    }
    /// <summary>
    /// Returns the exception instead of throwing it, so callers write "throw ErrorHandle(...)" and
    /// the stack trace starts at the failing step. It logs the message, then the outcome and status
    /// from the tags, shows ErrorMessage with the outcome on the POS, and ejects any inserted card.
    /// It changes no tags, so a step that wants a Failure logged must set Tag_2 before calling it.
    /// </summary>
    private PTxCoreException ErrorHandle(PTxEngineTxnObject txnObj, PTxCoreException ex)
    {
        Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, ex.Message, true));

        if (txnObj == null)
            return ex;

        PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_2);
        PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_1);
        if (txnStatus == PTxCore.TxnStatus.Success)
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription()));
        else
            Events.TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Normal, txnOutcome.ToDescription() + ": " + txnStatus.ToDescription(), true));
        Events.TriggerPosDisplayEvent(Message.GetOperatorText(Message.OperatorMessageID.ErrorMessage) + ": " + txnOutcome.ToDescription());

        if (txnObj.PINPadObj != null && txnObj.PINPadObj.IsOpen)
        {
            if (txnObj.PINPadObj.IsCardInserted)
                txnObj.PINPadObj.EmvRemoveCard("");
        }

        return ex;
    }
}
}
