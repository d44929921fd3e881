// Stand-in for the Chase Paymentech ISO host driver (B2DrvChaseISO): the payment processor is a
// server this machine cannot reach, so this driver answers from the transaction's own tags.
//
// Rules, on the cents of the amount (Tag_5) of an online transaction:
//   .05  declined (response code 05)
//   .10  partial approval of half the amount (Tag_5 becomes the approved amount)
//   .91  host unreachable: Transaction() returns false with HostResult MerchantStandIn
//   .92  host error
//   .93  no answer after sending: HostResult MayHaveBeenProcessed
//   .95  approved, with an "allow plus" amount: the POS is asked for a reference (Tag_46) and an
//        extra amount (Tag_47), which the host then wants as an adjustment
//   else approved, with a fresh approval code (Tag_137), response code 00 (Tag_138), a reference
//        number (Tag_17), and issuer authentication data (Tag_145) when Tag_15 is Full.
// Store-and-forward advices, reversals, adjustments and administration always reach the host.
// The host keeps, per merchant and terminal, the net total it approved; Settlement compares it
// with the online records of the batch it is handed (SettlementOutOfBalance when they differ).
// Settings and totals are kept in a file beside this DLL, so every process sees the same host.
namespace TELNOVO.PaymentTransactionEngine.HostDrivers.ChasePNSISO
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Xml.Serialization;
    using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

    /// <summary>
    /// The driver's settings, per merchant and terminal.
    /// </summary>
    public class ChasePNSISOHostConfig
    {
        public string AcquirerName { get; set; } = "CHASE PAYMENTECH";
        public int BatchNumber { get; set; } = 1;
    }

    /// <summary>
    /// What the host keeps for one merchant and terminal.
    /// </summary>
    public class ChasePNSISOHostState
    {
        public ChasePNSISOHostConfig Config { get; set; } = new ChasePNSISOHostConfig();
        public int ApprovedTotal { get; set; }
        public int ApprovedCount { get; set; }
        public int Sequence { get; set; }
    }

    public class ChasePNSISOHost : IHost
    {
        public event EventHandler<PrinterEventArgs> PrinterEvent;
        public event EventHandler<EventLogArgs> HostEventLog;
        public event EventHandler<HostDriverCallbackEventArgs> HostDriverCallbackEvent;
        public event EventHandler<TraceEventArgs> HostTraceEvent;

        private readonly PTxCoreConfig _configObj;
        private readonly TagsObject _tagsObj;
        private readonly IPINPad _pinpadObj;
        private bool _isOpen;
        private int _settledTotal;
        private int _settledCount;
        private int _batchTotal;

        public ChasePNSISOHost(PTxCoreConfig configObj, TagsObject tagsObj, IPINPad pinpadObj)
        {
            _configObj = configObj;
            _tagsObj = tagsObj;
            _pinpadObj = pinpadObj;
        }

        #region Driver settings

        private static string StateFile(string merchantID, string terminalID)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(ChasePNSISOHost).Assembly.Location),
                "B2DrvChaseISO_" + merchantID + "_" + terminalID + ".xml");
        }

        private static ChasePNSISOHostState LoadState(string merchantID, string terminalID)
        {
            string file = StateFile(merchantID, terminalID);
            if (!File.Exists(file))
                return new ChasePNSISOHostState();
            using (FileStream stream = File.OpenRead(file))
                return (ChasePNSISOHostState)new XmlSerializer(typeof(ChasePNSISOHostState)).Deserialize(stream);
        }

        private static void SaveState(string merchantID, string terminalID, ChasePNSISOHostState state)
        {
            using (FileStream stream = File.Create(StateFile(merchantID, terminalID)))
                new XmlSerializer(typeof(ChasePNSISOHostState)).Serialize(stream, state);
        }

        public static object GetDriverConfigObject(string merchantID, string terminalID)
        {
            return LoadState(merchantID, terminalID).Config;
        }

        public static void SetDriverConfigObject(string merchantID, string terminalID, object driverConfigObj)
        {
            ChasePNSISOHostState state = LoadState(merchantID, terminalID);
            state.Config = (ChasePNSISOHostConfig)driverConfigObj;
            SaveState(merchantID, terminalID, state);
        }

        private ChasePNSISOHostState Load()
        {
            return LoadState(_configObj.Host.MerchantID, _configObj.Host.TerminalID);
        }

        private void Save(ChasePNSISOHostState state)
        {
            SaveState(_configObj.Host.MerchantID, _configObj.Host.TerminalID, state);
        }

        #endregion

        #region Connection

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public void Open()
        {
            _isOpen = true;
            Log(EventLogArgs.Level.Maximum, "Host driver opened: " + _configObj.Host.MerchantID + "/" + _configObj.Host.TerminalID);
        }

        public void Close()
        {
            _isOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        #endregion

        #region Transactions

        public bool Transaction()
        {
            PTxCore.TxnType txnType = (PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.Tag_4);
            int amount = _tagsObj.GetIntValue(TagsObject.Element.Tag_5);
            Send("0200", txnType);

            if (txnType == PTxCore.TxnType.KeyExchange)
            {
                string[] keys = { NewKey(), NewKey(), NewKey() };
                if (_pinpadObj == null || !_pinpadObj.LoadSessionKeys(keys[0], keys[1], keys[2]))
                    return Answer(PTxCore.HostResult.Declined, PTxCore.TxnStatus.Failure, "96", "KEYS NOT LOADED");
                return Answer(PTxCore.HostResult.Approved, PTxCore.TxnStatus.Success, "00", "KEYS LOADED");
            }

            int cents = amount % 100;
            if (txnType != PTxCore.TxnType.OfflineSalesComp)
            {
                if (cents == 91)
                {
                    Answer(PTxCore.HostResult.MerchantStandIn, PTxCore.TxnStatus.Failure, "", "HOST UNAVAILABLE");
                    return false;
                }
                if (cents == 92)
                    return Answer(PTxCore.HostResult.Error, PTxCore.TxnStatus.Success, "96", "SYSTEM ERROR");
                if (cents == 93)
                    return Answer(PTxCore.HostResult.MayHaveBeenProcessed, PTxCore.TxnStatus.Failure, "", "NO RESPONSE");
                if (cents == 5)
                    return Answer(PTxCore.HostResult.Declined, PTxCore.TxnStatus.Success, "05", "DECLINED");
            }

            PTxCore.HostResult hostResult = PTxCore.HostResult.Approved;
            string responseText = "APPROVED";
            if (cents == 10 && txnType != PTxCore.TxnType.OfflineSalesComp)
            {
                amount /= 2;
                _tagsObj.SetIntValue(TagsObject.Element.Tag_5, amount);
                hostResult = PTxCore.HostResult.PartialApproval;
                responseText = "PARTIAL APPROVAL " + LanguageUtils.GetAmountString(amount, _configObj.Merchant.CurrencyCode);
            }
            if (cents == 95)
                _tagsObj.SetBoolValue(TagsObject.Element.Tag_45, true);

            ChasePNSISOHostState state = Load();
            state.Sequence++;
            state.ApprovedTotal += LedgerAmount(txnType, amount);
            state.ApprovedCount++;
            Save(state);

            if (txnType != PTxCore.TxnType.OfflineSalesComp)
                _tagsObj.SetStringValue(TagsObject.Element.Tag_137, (100000 + new Random().Next(900000)).ToString(CultureInfo.InvariantCulture));
            _tagsObj.SetStringValue(TagsObject.Element.Tag_17, state.Sequence.ToString("D6", CultureInfo.InvariantCulture));
            if (_tagsObj.GetIntValue(TagsObject.Element.Tag_15) == (int)PTxCore.EmvTxnData.Full)
                _tagsObj.SetStringValue(TagsObject.Element.Tag_145, NewKey().Substring(0, 16) + "3030");
            return Answer(hostResult, PTxCore.TxnStatus.Success, "00", responseText);
        }

        public bool GetOfflineApproval()
        {
            bool standIn = _tagsObj.GetIntValue(TagsObject.Element.Tag_19) == (int)PTxCore.HostResult.MerchantStandIn;
            _tagsObj.SetStringValue(TagsObject.Element.Tag_137, (standIn ? "SA" : "OF") + new Random().Next(10000).ToString("D4", CultureInfo.InvariantCulture));
            _tagsObj.SetStringValue(TagsObject.Element.Tag_138, standIn ? "Y3" : "Y1");
            Log(EventLogArgs.Level.Detailed, "Offline approval " + _tagsObj.GetStringValue(TagsObject.Element.Tag_137));
            return true;
        }

        public bool Reversal(PTxCore.ReversalType reversalType)
        {
            PTxCore.TxnType txnType = (PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.Tag_4);
            Send("0400", txnType);

            ChasePNSISOHostState state = Load();
            state.ApprovedTotal -= LedgerAmount(txnType, _tagsObj.GetIntValue(TagsObject.Element.Tag_5));
            state.ApprovedCount--;
            Save(state);

            if (reversalType == PTxCore.ReversalType.ReversalLastTxn)
                Answer(PTxCore.HostResult.Approved, PTxCore.TxnStatus.Success, "00", "REVERSED");
            else
                Receive("00", "CHIP REVERSAL ACCEPTED");
            return true;
        }

        public bool IsAdjustmentReqd()
        {
            return _tagsObj.GetBoolValue(TagsObject.Element.Tag_45) && _tagsObj.GetIntValue(TagsObject.Element.Tag_47) > 0;
        }

        public bool Adjustment()
        {
            int extraAmount = _tagsObj.GetIntValue(TagsObject.Element.Tag_47);
            Send("0220", PTxCore.TxnType.Adjustment);

            ChasePNSISOHostState state = Load();
            state.ApprovedTotal += extraAmount;
            Save(state);

            _tagsObj.SetIntValue(TagsObject.Element.Tag_5, _tagsObj.GetIntValue(TagsObject.Element.Tag_5) + extraAmount);
            _tagsObj.SetBoolValue(TagsObject.Element.Tag_45, false);
            return Answer(PTxCore.HostResult.Approved, PTxCore.TxnStatus.Success, "00", "ADJUSTMENT APPROVED");
        }

        public bool ParameterDownload()
        {
            Send("0800", PTxCore.TxnType.ParameterDownload);
            return Answer(PTxCore.HostResult.Successful, PTxCore.TxnStatus.Success, "00", "PARAMETERS UPDATED");
        }

        public bool Settlement(List<TxnRecord> txnBatch)
        {
            ChasePNSISOHostState state = Load();
            HostDriverCallbackEventArgs confirm = new HostDriverCallbackEventArgs("Close batch " + state.Config.BatchNumber + "? (YES/NO)");
            if (HostDriverCallbackEvent != null)
                HostDriverCallbackEvent(this, confirm);
            if (string.Equals(confirm.Response, "NO", StringComparison.OrdinalIgnoreCase))
            {
                Answer(PTxCore.HostResult.NotProcessed, PTxCore.TxnStatus.Cancel, "", "SETTLEMENT CANCELLED");
                return false;
            }

            Send("0500", PTxCore.TxnType.Settlement);
            _batchTotal = 0;
            foreach (TxnRecord txnRecord in txnBatch)
            {
                if (txnRecord.SafNotProcessed ||
                    txnRecord.Outcome == PTxCore.TxnOutcome.OfflineApproved || txnRecord.Outcome == PTxCore.TxnOutcome.StandInApproved)
                    continue;
                _batchTotal += LedgerAmount(txnRecord.TxnType, txnRecord.AuthAmount);
            }
            _settledTotal = state.ApprovedTotal;
            _settledCount = txnBatch.Count;

            state.ApprovedTotal = 0;
            state.ApprovedCount = 0;
            state.Config.BatchNumber++;
            Save(state);

            if (_batchTotal != _settledTotal)
                return Answer(PTxCore.HostResult.SettlementOutOfBalance, PTxCore.TxnStatus.Success, "95", "OUT OF BALANCE");
            return Answer(PTxCore.HostResult.Successful, PTxCore.TxnStatus.Success, "00", "BATCH CLOSED");
        }

        // what a transaction adds to the merchant's net total; a void takes back its source
        private static int LedgerAmount(PTxCore.TxnType txnType, int amount)
        {
            switch (txnType)
            {
                case PTxCore.TxnType.Sales:
                case PTxCore.TxnType.SalesComp:
                case PTxCore.TxnType.OfflineSalesComp:
                case PTxCore.TxnType.ForcedSales:
                case PTxCore.TxnType.MotoSales:
                case PTxCore.TxnType.SalesWithCashback:
                case PTxCore.TxnType.CashAdvance:
                case PTxCore.TxnType.VoidRefund:
                    return amount;
                case PTxCore.TxnType.Refund:
                case PTxCore.TxnType.VoidSales:
                    return -amount;
                default:
                    return 0;
            }
        }

        private bool Answer(PTxCore.HostResult hostResult, PTxCore.TxnStatus txnStatus, string responseCode, string responseText)
        {
            _tagsObj.SetIntValue(TagsObject.Element.Tag_19, (int)hostResult);
            _tagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)txnStatus);
            _tagsObj.SetStringValue(TagsObject.Element.Tag_16, responseText);
            if (responseCode.Length > 0)
                _tagsObj.SetStringValue(TagsObject.Element.Tag_138, responseCode);
            Receive(responseCode, responseText);
            return true;
        }

        private static string NewKey()
        {
            byte[] key = new byte[16];
            new Random().NextBytes(key);
            return B2Utilities.HexArrayToString(key, 0, key.Length);
        }

        #endregion

        #region Capabilities

        public bool IsAdminTransactionTypeAllowed(PTxCore.TxnType txnType)
        {
            return txnType == PTxCore.TxnType.ParameterDownload || txnType == PTxCore.TxnType.KeyExchange || txnType == PTxCore.TxnType.Settlement;
        }

        public bool IsManualTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass)
        {
            return txnClass != PTxCore.TxnClass.Debit;
        }

        public bool IsMsrTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass)
        {
            return txnClass != PTxCore.TxnClass.Admin;
        }

        public bool IsEmvTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass, string aid)
        {
            return txnClass != PTxCore.TxnClass.Admin && !string.IsNullOrEmpty(aid);
        }

        public bool isReversalAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass)
        {
            return txnClass != PTxCore.TxnClass.Admin && txnType != PTxCore.TxnType.Preauth;
        }

        #endregion

        #region Printing

        private class Report : ReportsBase
        {
            public Report(PTxCoreConfig configObj) : base(configObj)
            {
            }

            public string Header()
            {
                return InitReport() + PrintHeader() + @"<html><table border=""0"" width=""440"">";
            }

            public string Line(string text)
            {
                return FormatLine(text);
            }

            public string Row(string left, string right)
            {
                return FormatTwoColumn(left, right);
            }

            public void Print(string text, PrinterBase.PrinterEventType eventType)
            {
                PrintText(text + "</table></html>" + PrintTrailer(), eventType);
            }
        }

        private Report NewReport()
        {
            Report report = new Report(_configObj);
            report.PrinterEvent += (sender, e) => { if (PrinterEvent != null) PrinterEvent(this, e); };
            return report;
        }

        public void PrintReceipt(PrinterBase.PrinterEventType receiptType)
        {
            Report report = NewReport();
            PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)_tagsObj.GetIntValue(TagsObject.Element.Tag_1);
            string text = report.Header() +
                report.Line("<center>" + Load().Config.AcquirerName + "</center>") +
                report.Line("<center>" + (receiptType == PrinterBase.PrinterEventType.MerchantCopyReceipt ? "MERCHANT COPY" : "CARDHOLDER COPY") + "</center>") +
                report.Row(((PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.Tag_4)).ToDescription(),
                    LanguageUtils.GetAmountString(_tagsObj.GetIntValue(TagsObject.Element.Tag_5), _configObj.Merchant.CurrencyCode)) +
                report.Row("Card", PciDss.MaskPan(_tagsObj.GetStringValue(TagsObject.Element.Tag_90))) +
                report.Row("Entry", ((PTxCore.CardEntryMethod)_tagsObj.GetIntValue(TagsObject.Element.Tag_10)).ToDescription()) +
                report.Row("Approval Code", _tagsObj.GetStringValue(TagsObject.Element.Tag_137)) +
                report.Row("Response", _tagsObj.GetStringValue(TagsObject.Element.Tag_138) + " " + _tagsObj.GetStringValue(TagsObject.Element.Tag_16));
            if (_tagsObj.GetStringValue(TagsObject.Element.Tag_79).Length > 0)
                text += report.Row("AID", _tagsObj.GetStringValue(TagsObject.Element.Tag_79)) +
                    report.Row("TVR", _tagsObj.GetStringValue(TagsObject.Element.Tag_149));
            text += report.Line("<h3><center>" + txnOutcome.ToDescription() + "</center></h3>");
            if (receiptType == PrinterBase.PrinterEventType.MerchantCopyReceipt && _tagsObj.GetBoolValue(TagsObject.Element.Tag_23))
                text += report.Line("<br/>X______________________________");
            report.Print(text, receiptType);
        }

        public void PrintSettlementReport()
        {
            Report report = NewReport();
            string text = report.Header() +
                report.Line("<h3><center>SETTLEMENT</center></h3>") +
                report.Row("Records", _settledCount.ToString(CultureInfo.InvariantCulture)) +
                report.Row("Host Total", LanguageUtils.GetAmountString(_settledTotal, _configObj.Merchant.CurrencyCode)) +
                report.Row("Terminal Total", LanguageUtils.GetAmountString(_batchTotal, _configObj.Merchant.CurrencyCode)) +
                report.Line("<center>" + _tagsObj.GetStringValue(TagsObject.Element.Tag_16) + "</center>");
            report.Print(text, PrinterBase.PrinterEventType.Finished);
        }

        #endregion

        #region Log and trace

        private void Log(EventLogArgs.Level level, string text)
        {
            if (HostEventLog != null)
                HostEventLog(this, new EventLogArgs(level, "ChaseISO: " + text));
        }

        private void Send(string messageType, PTxCore.TxnType txnType)
        {
            Log(EventLogArgs.Level.Detailed, "Send " + messageType + " " + txnType.ToDescription());
            Trace("TX " + messageType + " PAN=" + PciDss.MaskPan(_tagsObj.GetStringValue(TagsObject.Element.Tag_90)) +
                " AMT=" + _tagsObj.GetIntValue(TagsObject.Element.Tag_5).ToString("D12", CultureInfo.InvariantCulture));
        }

        private void Receive(string responseCode, string responseText)
        {
            Log(EventLogArgs.Level.Detailed, "Response " + responseCode + " " + responseText);
            Trace("RX RC=" + responseCode + " " + responseText);
        }

        private void Trace(string text)
        {
            if (HostTraceEvent != null)
                HostTraceEvent(this, new TraceEventArgs(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine, TraceEventArgs.TraceModes.Enabled));
        }

        #endregion
    }
}
