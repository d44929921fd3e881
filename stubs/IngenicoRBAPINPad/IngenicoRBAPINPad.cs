// Stand-in for the Ingenico RBA PIN pad driver (CybeVoIngenicoRBA): the card reader is a device
// this machine does not have. Its settings object is the device's front panel: the serial number
// and the card presented next (entry method, track 2, AID, PIN, credit-or-debit choice, signature).
// Settings are kept in one file per machine, CybeVoIngenicoRBA.xml in the temp folder, so every
// process on the machine that loads this driver (a POS, a comms agent) presents the same card.
// From them a card read sets the tags a real reader sets. With no card presented (EntryMethod None)
// a card read waits until Cancel() or CardWaitSeconds, and reports Cancel or Timeout in Tag_2.
// The chip answers ARQC on EmvExecute, then TC on EmvFinish when the host's response code (Tag_138)
// is 00, or AAC when it is not, or when DeclineAfterApproval is set.
namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.IngenicoRBA
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml.Serialization;

    /// <summary>
    /// The front panel: the device and the card presented next.
    /// </summary>
    public class IngenicoRBAConfig
    {
        public string SerialNumber { get; set; } = "RBA-0001";
        public PTxCore.CardEntryMethod EntryMethod { get; set; } = PTxCore.CardEntryMethod.MagStripeSwipe;
        public string Track2 { get; set; } = "4111111111111111=30121010000000000000";
        public string Aid { get; set; } = "A0000000031010";
        public string ApplicationLabel { get; set; } = "VISA CREDIT";
        public string CardholderName { get; set; } = "CARDHOLDER/TEST";
        public PTxCore.CountryCode IssuerCountry { get; set; } = PTxCore.CountryCode.US;
        public string Pin { get; set; } = "1234";
        public PTxCore.TxnClass AccountChoice { get; set; } = PTxCore.TxnClass.Credit;
        public bool Signs { get; set; } = true;
        public bool DeclineAfterApproval { get; set; }
        public int CardWaitSeconds { get; set; } = 5;
    }

    public class IngenicoRBAPINPad : PINPadBase, IPINPad
    {
        private bool _isOpen;
        private bool _isCardInserted;
        private readonly ManualResetEvent _cancel = new ManualResetEvent(false);
        private string _macKey = "";
        private string _msgKey = "";

        public IngenicoRBAPINPad(PTxCoreConfig configObj, TagsObject tagsObj) : base(configObj, tagsObj)
        {
            _signatureCaptureSupported = true;
            _pinOperationsSupported = true;
        }

        #region Front panel settings

        private static string SettingsFile
        {
            get { return Path.Combine(Path.GetTempPath(), "CybeVoIngenicoRBA.xml"); }
        }

        public static object GetDriverConfigObject()
        {
            if (!File.Exists(SettingsFile))
                return new IngenicoRBAConfig();
            using (FileStream stream = File.OpenRead(SettingsFile))
                return new XmlSerializer(typeof(IngenicoRBAConfig)).Deserialize(stream);
        }

        public static void SetDriverConfigObject(object driverConfigObj)
        {
            using (FileStream stream = File.Create(SettingsFile))
                new XmlSerializer(typeof(IngenicoRBAConfig)).Serialize(stream, driverConfigObj);
        }

        private static IngenicoRBAConfig Card
        {
            get { return (IngenicoRBAConfig)GetDriverConfigObject(); }
        }

        #endregion

        #region Device

        public override bool IsOpen
        {
            get { return _isOpen; }
        }

        public override bool IsCardInserted
        {
            get { return _isCardInserted; }
        }

        public void Open()
        {
            _isOpen = true;
            _cancel.Reset();
            Trace("OPEN " + Card.SerialNumber);
        }

        public void Close()
        {
            _isOpen = false;
            Trace("CLOSE");
        }

        public override void Dispose()
        {
            Close();
        }

        public string GetSerialNumber()
        {
            string serialNumber = Card.SerialNumber;
            TriggerEventLog(EventLogArgs.Level.Detailed, "PIN pad serial number " + serialNumber, false);
            return serialNumber;
        }

        public bool Initialize()
        {
            _isCardInserted = false;
            TriggerEventLog(EventLogArgs.Level.Detailed, "PIN pad initialized", false);
            Trace("RESET");
            return true;
        }

        public bool Download(string fileName, bool restartDevice)
        {
            long length = new FileInfo(fileName).Length;
            TriggerEventLog(EventLogArgs.Level.Detailed, "Downloaded " + Path.GetFileName(fileName) + " (" + length + " bytes)" + (restartDevice ? ", restarting" : ""), false);
            Trace("DOWNLOAD " + fileName + " " + length);
            if (restartDevice)
                Initialize();
            return true;
        }

        public bool Cancel()
        {
            _cancel.Set();
            Trace("CANCEL");
            return true;
        }

        #endregion

        #region Display

        public bool ClearDisplay()
        {
            Trace("DISPLAY CLEAR");
            return true;
        }

        public PINPadEvent DisplayText(string text, bool waitForKey)
        {
            Trace("DISPLAY " + text);
            return PINPadEvent.Okay;
        }

        public PINPadEvent DisplayText(Message.PINPadMessageID id, bool waitForKey)
        {
            return DisplayText(Message.GetPINPadText(id, (PTxCore.Language)_tagsObj.GetIntValue(TagsObject.Element.Tag_12)), waitForKey);
        }

        public PINPadEvent DisplayRawText(string[] textLines, bool waitForKey)
        {
            return DisplayText(string.Join(" | ", textLines), waitForKey);
        }

        public PINPadEvent DisplaySecurePrompt(int promptIndex, string formName)
        {
            return DisplayText(formName + " #" + promptIndex, false);
        }

        public PINPadEvent DisplayMenu(string title, string[] items)
        {
            return DisplayText(title + ": " + string.Join(" / ", items), true);
        }

        public PINPadEvent DisplayCustomForm(string localFileName, string formName, string[] textLines, bool waitForKey)
        {
            return DisplayText(formName + ": " + string.Join(" | ", textLines ?? new string[0]), waitForKey);
        }

        public bool DisplayWelcomeScreen()
        {
            DisplayText(Message.PINPadMessageID.Welcome, false);
            return true;
        }

        #endregion

        #region Security

        public bool LoadSessionKeys(string macSessionKey, string pinSessionKey, string msgSessionKey)
        {
            _macKey = macSessionKey;
            _msgKey = msgSessionKey;
            TriggerEventLog(EventLogArgs.Level.Detailed, "Session keys loaded", false);
            return !string.IsNullOrEmpty(macSessionKey) && !string.IsNullOrEmpty(pinSessionKey) && !string.IsNullOrEmpty(msgSessionKey);
        }

        public string GenerateMac(string macText)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.ASCII.GetBytes(_macKey)))
                return B2Utilities.HexArrayToString(hmac.ComputeHash(Encoding.ASCII.GetBytes(macText)), 0, 8);
        }

        public bool VerifyMac(string macText, string macValue)
        {
            return GenerateMac(macText) == macValue;
        }

        // the balance arrives as hex, XORed with the message key
        public bool DecryptBalance(string encryptedBalance, string msgSessionKey)
        {
            byte[] data = B2Utilities.StringToHexArray(encryptedBalance);
            byte[] key = B2Utilities.StringToHexArray(msgSessionKey ?? _msgKey);
            if (data.Length == 0 || key.Length == 0)
                return false;
            for (int i = 0; i < data.Length; i++)
                data[i] ^= key[i % key.Length];
            _tagsObj.SetStringValue(TagsObject.Element.Tag_16, "BALANCE " + Encoding.ASCII.GetString(data));
            return true;
        }

        private string PinBlock(string pin)
        {
            using (SHA256 sha = SHA256.Create())
                return B2Utilities.HexArrayToString(sha.ComputeHash(Encoding.ASCII.GetBytes(pin + _tagsObj.GetStringValue(TagsObject.Element.Tag_90))), 0, 8);
        }

        public PINPadEvent GetOnlinePin(PinEntryPrompt promptType)
        {
            string pin = Card.Pin;
            Trace("PIN PROMPT " + promptType);
            if (string.IsNullOrEmpty(pin))
                return PINPadEvent.Cancel;
            _tagsObj.SetStringValue(TagsObject.Element.Tag_153, PinBlock(pin));
            return PINPadEvent.Okay;
        }

        public PINPadEvent DoMsrDebit(bool retryAttempt)
        {
            _tagsObj.SetIntValue(TagsObject.Element.Tag_43, 0);
            return GetOnlinePin(retryAttempt ? PinEntryPrompt.ReEnterPin : PinEntryPrompt.EnterPin);
        }

        public bool EmvVerifyOfflinePin()
        {
            bool verified = !string.IsNullOrEmpty(Card.Pin);
            _tagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
            _tagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)(verified ? PTxCore.TxnOutcome.Successful : PTxCore.TxnOutcome.Unsuccessful));
            Trace("OFFLINE PIN " + (verified ? "VERIFIED" : "FAILED"));
            return verified;
        }

        public PINPadEvent SelectCreditOrDebit()
        {
            _tagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)Card.AccountChoice);
            return PINPadEvent.Okay;
        }

        public PINPadEvent GetSignatureCapture(string[] textLines)
        {
            bool signs = Card.Signs;
            Trace("SIGNATURE " + (signs ? "CAPTURED" : "REFUSED"));
            return signs ? PINPadEvent.Okay : PINPadEvent.Cancel;
        }

        #endregion

        #region Card reads

        public bool GetSwipe()
        {
            return ReadCard(true);
        }

        public bool GetSwipeOrInsert()
        {
            return ReadCard(false);
        }

        public bool GetManualEntry()
        {
            IngenicoRBAConfig card = Card;
            SetPanAndExpiry(card, false);
            Trace("MANUAL ENTRY");
            return true;
        }

        private bool ReadCard(bool swipeOnly)
        {
            IngenicoRBAConfig card = Card;
            if (card.EntryMethod == PTxCore.CardEntryMethod.None)
            {
                bool cancelled = _cancel.WaitOne(card.CardWaitSeconds * 1000);
                _cancel.Reset();
                _tagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)(cancelled ? PTxCore.TxnStatus.Cancel : PTxCore.TxnStatus.Timeout));
                TriggerEventLog(EventLogArgs.Level.Normal, cancelled ? "Card read cancelled" : "Card read timed out", true);
                return false;
            }

            PTxCore.CardEntryMethod entryMethod = swipeOnly ? PTxCore.CardEntryMethod.MagStripeSwipe : card.EntryMethod;
            bool chip = entryMethod == PTxCore.CardEntryMethod.EmvContactInsert || entryMethod == PTxCore.CardEntryMethod.EmvContactlessTap;
            _tagsObj.SetIntValue(TagsObject.Element.Tag_10, (int)entryMethod);
            _tagsObj.SetIntValue(TagsObject.Element.Tag_2, (int)PTxCore.TxnStatus.Success);
            _tagsObj.SetIntValue(TagsObject.Element.Tag_1, (int)PTxCore.TxnOutcome.Unsuccessful);
            _tagsObj.SetStringValue(TagsObject.Element.Tag_24352, card.CardholderName);
            SetPanAndExpiry(card, chip);
            if (entryMethod != PTxCore.CardEntryMethod.Manual)
            {
                _tagsObj.SetStringValue(TagsObject.Element.Tag_87, chip ? card.Track2.Replace('=', 'D') : card.Track2);
                _tagsObj.SetStringValue(TagsObject.Element.Tag_24368, card.Track2.Substring(card.Track2.IndexOf('=') + 5, 3));
            }
            if (chip)
            {
                _tagsObj.SetStringValue(TagsObject.Element.Tag_79, card.Aid);
                _tagsObj.SetStringValue(TagsObject.Element.Tag_80, card.ApplicationLabel);
                _tagsObj.SetIntValue(TagsObject.Element.Tag_24360, (int)card.IssuerCountry);
                _isCardInserted = entryMethod == PTxCore.CardEntryMethod.EmvContactInsert;
                if (entryMethod == PTxCore.CardEntryMethod.EmvContactlessTap)
                    Generate(card, "80");
            }
            TriggerEventLog(EventLogArgs.Level.Detailed, "Card read: " + entryMethod.ToDescription() + " " + PciDss.MaskPan(_tagsObj.GetStringValue(TagsObject.Element.Tag_90)), false);
            Trace("CARD " + entryMethod + " " + PciDss.MaskPan(_tagsObj.GetStringValue(TagsObject.Element.Tag_90)));
            return true;
        }

        private void SetPanAndExpiry(IngenicoRBAConfig card, bool chip)
        {
            int separator = card.Track2.IndexOf('=');
            _tagsObj.SetStringValue(TagsObject.Element.Tag_90, card.Track2.Substring(0, separator));
            _tagsObj.SetStringValue(TagsObject.Element.Tag_24356, card.Track2.Substring(separator + 1, 4) + (chip ? "31" : ""));
        }

        public bool CheckCardInserted()
        {
            return _isCardInserted;
        }

        #endregion

        #region EMV

        public bool EmvStart()
        {
            Trace("EMV START " + _tagsObj.GetStringValue(TagsObject.Element.Tag_79));
            return _isCardInserted;
        }

        public bool EmvExecute()
        {
            if (!_isCardInserted && _tagsObj.GetIntValue(TagsObject.Element.Tag_10) != (int)PTxCore.CardEntryMethod.EmvContactlessTap)
                return false;
            Generate(Card, "80");
            return true;
        }

        public bool EmvFinish()
        {
            IngenicoRBAConfig card = Card;
            bool approved = _tagsObj.GetStringValue(TagsObject.Element.Tag_138) == "00" && !card.DeclineAfterApproval;
            Generate(card, approved ? "40" : "00");
            return true;
        }

        public bool EmvCancel()
        {
            Trace("EMV CANCEL");
            return true;
        }

        public bool EmvRemoveCard(string text)
        {
            if (text.Length > 0)
                DisplayText(text, false);
            _isCardInserted = false;
            Trace("CARD REMOVED");
            return true;
        }

        // the card's risk management result and a cryptogram of the given type (9F27)
        private void Generate(IngenicoRBAConfig card, string cid)
        {
            bool pin = card.AccountChoice == PTxCore.TxnClass.Debit && !string.IsNullOrEmpty(card.Pin);
            if (pin)
                _tagsObj.SetStringValue(TagsObject.Element.Tag_153, PinBlock(card.Pin));
            _tagsObj.SetStringValue(TagsObject.Element.Tag_149, "0000000000");
            _tagsObj.SetStringValue(TagsObject.Element.Tag_155, "E800");
            _tagsObj.SetStringValue(TagsObject.Element.Tag_40756, pin ? "420300" : card.Signs ? "1E0300" : "1F0002");
            _tagsObj.SetStringValue(TagsObject.Element.Tag_40743, cid);
            byte[] cryptogram = new byte[8];
            // The cryptogram is eight random bytes, so no issuer could check it. A real EMV chip
            // computes its application cryptogram from the transaction data with a key held on the
            // card.
            new Random().NextBytes(cryptogram);
            _tagsObj.SetStringValue(TagsObject.Element.Tag_40742, B2Utilities.HexArrayToString(cryptogram, 0, cryptogram.Length));
            Trace("GENERATE AC " + cid);
        }

        #endregion

        private void Trace(string text)
        {
            TriggerPINPadTraceEvent(this, new TraceEventArgs(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine, TraceEventArgs.TraceModes.Enabled));
        }
    }
}
