namespace TELNOVO.PaymentTransactionEngine.HostDrivers
{
    using System;
    using System.Collections.Generic;

    public enum PTxCoreHostDriverType
    {
        None, Configure, ChaseISO, CredoraxAPI, ElavonEncompass, ElavonISO, GPIEastISO, GPIEastText,
        GPIGlobalTransport, GPINorth, GPIEnterpriseHub, GPIUcsApi, NBSEpos, ULTLV,
    }

    /// <summary>
    /// A payment host driver. It reads the transaction from the tags it was created with and
    /// writes the host's answer back: Tag_19 HostResult, Tag_2 TxnStatus, Tag_16 response text,
    /// Tag_137 approval code, Tag_138 response code.
    /// </summary>
    public interface IHost : IDisposable
    {
        event EventHandler<PrinterEventArgs> PrinterEvent;
        event EventHandler<EventLogArgs> HostEventLog;
        event EventHandler<HostDriverCallbackEventArgs> HostDriverCallbackEvent;
        event EventHandler<TraceEventArgs> HostTraceEvent;

        bool IsOpen { get; }
        void Open();
        void Close();

        bool Transaction();
        bool Reversal(PTxCore.ReversalType reversalType);
        bool Adjustment();
        bool ParameterDownload();
        bool Settlement(List<TxnRecord> txnBatch);
        bool GetOfflineApproval();
        bool IsAdjustmentReqd();

        void PrintReceipt(PrinterBase.PrinterEventType receiptType);
        void PrintSettlementReport();

        bool IsAdminTransactionTypeAllowed(PTxCore.TxnType txnType);
        bool IsManualTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass);
        bool IsMsrTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass);
        bool IsEmvTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass, string aid);
        bool isReversalAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass);
    }
}
