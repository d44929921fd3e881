// Stand-in for the PTx comms agent: the service on the machine a PIN pad hangs off, which
// CommsAgentPINPadObject reaches over WCF net.tcp. It serves ICommsAgentPINPadApi at
// net.tcp://<address>:<port>/PTxCommsAgent, one session (and one PIN pad) per client, drives the
// stand-in Ingenico RBA PIN pad, and sends the PIN pad's log and trace back through the callback
// contract. Run it as "PTxCommsAgent.exe <address> <port>", or host CommsAgentHost in a process.
namespace TELNOVO.PaymentTransactionEngine.CommsAgent
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading;
    using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class CommsAgentService : ICommsAgentPINPadApi
    {
        private IPINPad _pinpadObj;
        private readonly TagsObject _tagsObj = new TagsObject();

        public void CreatePinpadObj(PTxCoreConfig configObj, Dictionary<TagsObject.Element, string> tagsMap)
        {
            if (configObj.PINPad.PINPadDriverType != PTxCorePINPadDriverType.IngenicoRBA)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_UnknownIPINPad));

            _tagsObj.FromMap(tagsMap);
            string driverFile = Path.Combine(Path.GetDirectoryName(typeof(CommsAgentService).Assembly.Location), "CybeVoIngenicoRBA.dll");
            Type pinpadType = Assembly.LoadFile(driverFile).GetType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.IngenicoRBA.IngenicoRBAPINPad");
            _pinpadObj = (IPINPad)Activator.CreateInstance(pinpadType, configObj, _tagsObj);

            ICommsAgentPINPadApiEvents callback = OperationContext.Current.GetCallbackChannel<ICommsAgentPINPadApiEvents>();
            _pinpadObj.PINPadEventLog += (sender, e) => callback.EventLogEventHandler(e);
            _pinpadObj.PINPadTraceEvent += (sender, e) => callback.TraceEventHandler(e);
        }

        // applies the caller's tags, runs the PIN pad call, and hands the tags back
        private T Call<T>(ref Dictionary<TagsObject.Element, string> tagsMap, Func<T> call)
        {
            _tagsObj.FromMap(tagsMap);
            T result = call();
            tagsMap = _tagsObj.ToMap();
            return result;
        }

        public void Dispose(ref Dictionary<TagsObject.Element, string> tagsMap) { Call(ref tagsMap, () => { _pinpadObj.Dispose(); return true; }); }
        public bool IsOpen() { return _pinpadObj != null && _pinpadObj.IsOpen; }
        public void Open(ref Dictionary<TagsObject.Element, string> tagsMap) { Call(ref tagsMap, () => { _pinpadObj.Open(); return true; }); }
        public void Close(ref Dictionary<TagsObject.Element, string> tagsMap) { Call(ref tagsMap, () => { _pinpadObj.Close(); return true; }); }
        public string GetSerialNumber(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.GetSerialNumber); }
        public bool Initialize(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.Initialize); }
        public bool Download(ref Dictionary<TagsObject.Element, string> tagsMap, string fileName, bool restartDevice) { return Call(ref tagsMap, () => _pinpadObj.Download(fileName, restartDevice)); }
        public bool ClearDisplay(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.ClearDisplay); }
        public PINPadBase.PINPadEvent DisplayText1(ref Dictionary<TagsObject.Element, string> tagsMap, string text, bool waitForKey) { return Call(ref tagsMap, () => _pinpadObj.DisplayText(text, waitForKey)); }
        public PINPadBase.PINPadEvent DisplayText2(ref Dictionary<TagsObject.Element, string> tagsMap, Message.PINPadMessageID id, bool waitForKey) { return Call(ref tagsMap, () => _pinpadObj.DisplayText(id, waitForKey)); }
        public PINPadBase.PINPadEvent DisplayRawText(ref Dictionary<TagsObject.Element, string> tagsMap, string[] textLines, bool waitForKey) { return Call(ref tagsMap, () => _pinpadObj.DisplayRawText(textLines, waitForKey)); }
        public PINPadBase.PINPadEvent DisplaySecurePrompt(ref Dictionary<TagsObject.Element, string> tagsMap, int promptIndex, string formName) { return Call(ref tagsMap, () => _pinpadObj.DisplaySecurePrompt(promptIndex, formName)); }
        public PINPadBase.PINPadEvent DisplayMenu(ref Dictionary<TagsObject.Element, string> tagsMap, string title, string[] items) { return Call(ref tagsMap, () => _pinpadObj.DisplayMenu(title, items)); }
        public PINPadBase.PINPadEvent DisplayCustomForm(ref Dictionary<TagsObject.Element, string> tagsMap, string localFileName, string formName, string[] textLines, bool waitForKey) { return Call(ref tagsMap, () => _pinpadObj.DisplayCustomForm(localFileName, formName, textLines, waitForKey)); }
        public bool DisplayWelcomeScreen(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.DisplayWelcomeScreen); }
        public bool Cancel(ref Dictionary<TagsObject.Element, string> tagsMap) { return _pinpadObj.Cancel(); }
        public bool LoadSessionKeys(ref Dictionary<TagsObject.Element, string> tagsMap, string macSessionKey, string pinSessionKey, string msgSessionKey) { return Call(ref tagsMap, () => _pinpadObj.LoadSessionKeys(macSessionKey, pinSessionKey, msgSessionKey)); }
        public string GenerateMac(ref Dictionary<TagsObject.Element, string> tagsMap, string macText) { return Call(ref tagsMap, () => _pinpadObj.GenerateMac(macText)); }
        public bool VerifyMac(ref Dictionary<TagsObject.Element, string> tagsMap, string macText, string macValue) { return Call(ref tagsMap, () => _pinpadObj.VerifyMac(macText, macValue)); }
        public bool DecryptBalance(ref Dictionary<TagsObject.Element, string> tagsMap, string encryptedBalance, string msgSessionKey) { return Call(ref tagsMap, () => _pinpadObj.DecryptBalance(encryptedBalance, msgSessionKey)); }
        public bool GetManualEntry(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.GetManualEntry); }
        public bool GetSwipe(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.GetSwipe); }
        public bool GetSwipeOrInsert(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.GetSwipeOrInsert); }
        public PINPadBase.PINPadEvent SelectCreditOrDebit(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.SelectCreditOrDebit); }
        public PINPadBase.PINPadEvent DoMsrDebit(ref Dictionary<TagsObject.Element, string> tagsMap, bool retryAttempt) { return Call(ref tagsMap, () => _pinpadObj.DoMsrDebit(retryAttempt)); }
        public bool EmvStart(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.EmvStart); }
        public bool EmvExecute(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.EmvExecute); }
        public bool EmvFinish(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.EmvFinish); }
        public bool EmvCancel(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.EmvCancel); }
        public bool EmvRemoveCard(ref Dictionary<TagsObject.Element, string> tagsMap, string text) { return Call(ref tagsMap, () => _pinpadObj.EmvRemoveCard(text)); }
        public bool CheckCardInserted(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.CheckCardInserted); }
        public bool IsCardInserted() { return _pinpadObj.IsCardInserted; }
        public bool IsSignatureCaptureSupported() { return _pinpadObj.IsSignatureCaptureSupported; }
        public PINPadBase.PINPadEvent GetSignatureCapture(ref Dictionary<TagsObject.Element, string> tagsMap, string[] textLines) { return Call(ref tagsMap, () => _pinpadObj.GetSignatureCapture(textLines)); }
        public bool IsPinOperationsSupported() { return _pinpadObj.IsPinOperationsSupported; }
        public PINPadBase.PINPadEvent GetOnlinePin(ref Dictionary<TagsObject.Element, string> tagsMap, PINPadBase.PinEntryPrompt promptType) { return Call(ref tagsMap, () => _pinpadObj.GetOnlinePin(promptType)); }
        public bool EmvVerifyOfflinePin(ref Dictionary<TagsObject.Element, string> tagsMap) { return Call(ref tagsMap, _pinpadObj.EmvVerifyOfflinePin); }
    }

    /// <summary>
    /// The agent's service host, listening at net.tcp://address:port/PTxCommsAgent.
    /// </summary>
    public sealed class CommsAgentHost : IDisposable
    {
        private readonly ServiceHost _serviceHost = new ServiceHost(typeof(CommsAgentService));

        public CommsAgentHost(string address, int port)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;
            _serviceHost.AddServiceEndpoint(typeof(ICommsAgentPINPadApi), binding, string.Format("net.tcp://{0}:{1}/PTxCommsAgent", address, port));
            _serviceHost.Open();
        }

        public void Dispose()
        {
            _serviceHost.Close();
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: PTxCommsAgent.exe <address> <port>");
                return 2;
            }
            using (new CommsAgentHost(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("PTx comms agent listening on net.tcp://" + args[0] + ":" + args[1] + "/PTxCommsAgent (Ctrl+C stops)");
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
