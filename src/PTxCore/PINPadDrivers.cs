/*
 * Defines how a PIN pad driver is reached, in two forms. IPINPad is the in-process driver surface,
 * and PINPadBase holds what drivers share: the configuration, one TagsObject and the log and trace
 * events. ICommsAgentPINPadApi is a WCF session contract for a PIN pad driven through the comms
 * agent. Tags cannot be shared across processes, so nearly every remote operation passes them as a
 * ref dictionary that goes to the agent and comes back. Calls return a bool or a PINPadEvent,
 * while card data travels in the tags. Log and trace leave through events locally and through
 * one-way callbacks remotely.
 */
namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    /// <summary>
    /// Driver choice held by PTxCoreConfigPINPad.PINPadDriverType. None is first, so it is both the
    /// enum's default value (0) and the config's default.
    /// </summary>
    public enum PTxCorePINPadDriverType
    {
        None, IngenicoCPX8, IngenicoRBA, Modularity_MP3, UIC_PP791, VeriFone_CXPI, VeriFone_XPI,
    }

    /// <summary>
    /// Base of the PIN pad drivers: the configuration and tags they work on, and their log and trace events.
    /// </summary>
    public abstract class PINPadBase
    {
        /// <summary>
        /// Outcome returned by the display, menu, selection, PIN entry and signature calls, as
        /// opposed to the bool results of the other calls.
        /// </summary>
        public enum PINPadEvent { Okay, Cancel, Timeout, Error }

        /// <summary>
        /// Selects the prompt that GetOnlinePin shows.
        /// </summary>
        public enum PinEntryPrompt { EnterPin, EnterCurrentPin, EnterNewPin, ReEnterPin }

        /// <summary>
        /// Raised through TriggerEventLog and TriggerPINPadTraceEvent below. Remotely, the same
        /// content travels through ICommsAgentPINPadApiEvents.
        /// </summary>
        public event EventHandler<EventLogArgs> PINPadEventLog;
        public event EventHandler<TraceEventArgs> PINPadTraceEvent;

        /// <summary>
        /// Both objects are class references taken from the caller, not copies, so a driver's
        /// writes to _tagsObj are seen by whoever holds that TagsObject.
        /// </summary>
        protected PTxCoreConfig _configObj;
        protected TagsObject _tagsObj;
        /// <summary>
        /// These capability flags stay false unless a derived driver sets them, because the base
        /// constructor never touches them.
        /// </summary>
        protected bool _signatureCaptureSupported;
        protected bool _pinOperationsSupported;

        protected PINPadBase(PTxCoreConfig configObj, TagsObject tagsObj)
        {
            _configObj = configObj;
            _tagsObj = tagsObj;
        }

        public abstract bool IsOpen { get; }

        public abstract bool IsCardInserted { get; }

        /// <summary>
        /// Virtual, so a driver can answer from the device instead of the stored flag.
        /// </summary>
        public virtual bool IsSignatureCaptureSupported
        {
            get { return _signatureCaptureSupported; }
        }

        public virtual bool IsPinOperationsSupported
        {
            get { return _pinOperationsSupported; }
        }

        /// <summary>
        /// A no-op in the base; a driver overrides it when it has something to release.
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Always reports this driver as the sender. With no subscriber, no EventLogArgs is built
        /// and the message is dropped.
        /// </summary>
        protected void TriggerEventLog(EventLogArgs.Level level, string eventText, bool error)
        {
            if (PINPadEventLog != null)
                PINPadEventLog(this, new EventLogArgs(level, eventText, error));
        }

        /// <summary>
        /// Unlike TriggerEventLog, the given sender is passed through, so a trace raised by a
        /// helper object keeps its own sender.
        /// </summary>
        protected void TriggerPINPadTraceEvent(object sender, TraceEventArgs e)
        {
            if (PINPadTraceEvent != null)
                PINPadTraceEvent(sender, e);
        }
    }

    /// <summary>
    /// A PIN pad driver. Card reads write what they read into the driver's tags.
    /// </summary>
    public interface IPINPad : IDisposable
    {
        event EventHandler<EventLogArgs> PINPadEventLog;
        event EventHandler<TraceEventArgs> PINPadTraceEvent;

        bool IsOpen { get; }
        bool IsCardInserted { get; }
        bool IsSignatureCaptureSupported { get; }
        bool IsPinOperationsSupported { get; }

        void Open();
        void Close();
        string GetSerialNumber();
        bool Initialize();
        bool Download(string fileName, bool restartDevice);

        bool ClearDisplay();
        PINPadBase.PINPadEvent DisplayText(string text, bool waitForKey);
        PINPadBase.PINPadEvent DisplayText(Message.PINPadMessageID id, bool waitForKey);
        PINPadBase.PINPadEvent DisplayRawText(string[] textLines, bool waitForKey);
        PINPadBase.PINPadEvent DisplaySecurePrompt(int promptIndex, string formName);
        PINPadBase.PINPadEvent DisplayMenu(string title, string[] items);
        PINPadBase.PINPadEvent DisplayCustomForm(string localFileName, string formName, string[] textLines, bool waitForKey);
        bool DisplayWelcomeScreen();
        bool Cancel();

        bool LoadSessionKeys(string macSessionKey, string pinSessionKey, string msgSessionKey);
        string GenerateMac(string macText);
        bool VerifyMac(string macText, string macValue);
        bool DecryptBalance(string encryptedBalance, string msgSessionKey);
        bool GetManualEntry();

        bool GetSwipe();
        bool GetSwipeOrInsert();
        PINPadBase.PINPadEvent SelectCreditOrDebit();
        PINPadBase.PINPadEvent DoMsrDebit(bool retryAttempt);
        bool EmvStart();
        bool EmvExecute();
        bool EmvFinish();
        bool EmvCancel();
        bool EmvRemoveCard(string text);
        bool CheckCardInserted();
        PINPadBase.PINPadEvent GetSignatureCapture(string[] textLines);
        PINPadBase.PINPadEvent GetOnlinePin(PINPadBase.PinEntryPrompt promptType);
        bool EmvVerifyOfflinePin();
    }

    /// <summary>
    /// The comms agent's service: a PIN pad on another machine. Each call carries the caller's
    /// tags and hands them back as the PIN pad left them.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ICommsAgentPINPadApiEvents))]
    public interface ICommsAgentPINPadApi
    {
        /// <summary>
        /// The only operation that takes the configuration. It also takes the tags by value rather
        /// than by ref, so no tag changes come back from it.
        /// </summary>
        [OperationContract] void CreatePinpadObj(PTxCoreConfig configObj, Dictionary<TagsObject.Element, string> tagsMap);
        /// <summary>
        /// A ref parameter makes WCF send the map with the request and return the updated map in
        /// the reply. To see the PIN pad's changes, the caller loads the returned map, for example
        /// with TagsObject.FromMap, which replaces every local tag.
        /// </summary>
        [OperationContract] void Dispose(ref Dictionary<TagsObject.Element, string> tagsMap);
        /// <summary>
        /// Properties cannot be WCF operations, so IPINPad's four properties become methods here,
        /// and none of them carries tags.
        /// </summary>
        [OperationContract] bool IsOpen();
        [OperationContract] void Open(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] void Close(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] string GetSerialNumber(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool Initialize(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool Download(ref Dictionary<TagsObject.Element, string> tagsMap, string fileName, bool restartDevice);
        [OperationContract] bool ClearDisplay(ref Dictionary<TagsObject.Element, string> tagsMap);
        /// <summary>
        /// WCF needs unique operation names, so the two IPINPad.DisplayText overloads become
        /// DisplayText1 (free text) and DisplayText2 (message ID).
        /// </summary>
        [OperationContract] PINPadBase.PINPadEvent DisplayText1(ref Dictionary<TagsObject.Element, string> tagsMap, string text, bool waitForKey);
        [OperationContract] PINPadBase.PINPadEvent DisplayText2(ref Dictionary<TagsObject.Element, string> tagsMap, Message.PINPadMessageID id, bool waitForKey);
        [OperationContract] PINPadBase.PINPadEvent DisplayRawText(ref Dictionary<TagsObject.Element, string> tagsMap, string[] textLines, bool waitForKey);
        [OperationContract] PINPadBase.PINPadEvent DisplaySecurePrompt(ref Dictionary<TagsObject.Element, string> tagsMap, int promptIndex, string formName);
        [OperationContract] PINPadBase.PINPadEvent DisplayMenu(ref Dictionary<TagsObject.Element, string> tagsMap, string title, string[] items);
        [OperationContract] PINPadBase.PINPadEvent DisplayCustomForm(ref Dictionary<TagsObject.Element, string> tagsMap, string localFileName, string formName, string[] textLines, bool waitForKey);
        [OperationContract] bool DisplayWelcomeScreen(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool Cancel(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool LoadSessionKeys(ref Dictionary<TagsObject.Element, string> tagsMap, string macSessionKey, string pinSessionKey, string msgSessionKey);
        [OperationContract] string GenerateMac(ref Dictionary<TagsObject.Element, string> tagsMap, string macText);
        [OperationContract] bool VerifyMac(ref Dictionary<TagsObject.Element, string> tagsMap, string macText, string macValue);
        [OperationContract] bool DecryptBalance(ref Dictionary<TagsObject.Element, string> tagsMap, string encryptedBalance, string msgSessionKey);
        [OperationContract] bool GetManualEntry(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool GetSwipe(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool GetSwipeOrInsert(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] PINPadBase.PINPadEvent SelectCreditOrDebit(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] PINPadBase.PINPadEvent DoMsrDebit(ref Dictionary<TagsObject.Element, string> tagsMap, bool retryAttempt);
        [OperationContract] bool EmvStart(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool EmvExecute(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool EmvFinish(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool EmvCancel(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool EmvRemoveCard(ref Dictionary<TagsObject.Element, string> tagsMap, string text);
        [OperationContract] bool CheckCardInserted(ref Dictionary<TagsObject.Element, string> tagsMap);
        [OperationContract] bool IsCardInserted();
        [OperationContract] bool IsSignatureCaptureSupported();
        [OperationContract] PINPadBase.PINPadEvent GetSignatureCapture(ref Dictionary<TagsObject.Element, string> tagsMap, string[] textLines);
        [OperationContract] bool IsPinOperationsSupported();
        [OperationContract] PINPadBase.PINPadEvent GetOnlinePin(ref Dictionary<TagsObject.Element, string> tagsMap, PINPadBase.PinEntryPrompt promptType);
        [OperationContract] bool EmvVerifyOfflinePin(ref Dictionary<TagsObject.Element, string> tagsMap);
    }

    /// <summary>
    /// What the comms agent sends back to its client: the PIN pad's log and trace.
    /// </summary>
    public interface ICommsAgentPINPadApiEvents
    {
        /// <summary>
        /// One-way: the agent sends the log entry without waiting for any reply from the client.
        /// </summary>
        [OperationContract(IsOneWay = true)] void EventLogEventHandler(EventLogArgs e);
        [OperationContract(IsOneWay = true)] void TraceEventHandler(TraceEventArgs e);
    }
}
