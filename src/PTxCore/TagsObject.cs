namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// The data of one transaction: a value per tag, kept as text.
    /// An int tag never set reads as -1, a string tag as "".
    /// </summary>
    public class TagsObject
    {
        /// <summary>
        /// Tag_N has the value N. The small ones are the engine's own, the large ones
        /// EMV tags in decimal (Tag_40743 = 0x9F27).
        /// </summary>
        public enum Element
        {
            Tag_1 = 1,          // TxnOutcome
            Tag_2 = 2,          // TxnStatus
            Tag_3 = 3,          // TxnClass
            Tag_4 = 4,          // TxnType
            Tag_5 = 5,          // amount
            Tag_6 = 6,          // cashback amount
            Tag_7 = 7,          // tip amount
            Tag_8 = 8,          // original TxnType
            Tag_9 = 9,          // base amount before tip
            Tag_10 = 10,        // CardEntryMethod
            Tag_11 = 11,        // CardBrand
            Tag_12 = 12,        // Language
            Tag_13 = 13,        // TxnPriority
            Tag_14 = 14,        // Fallback
            Tag_15 = 15,        // EmvTxnData
            Tag_16 = 16,        // host response text
            Tag_17 = 17,        // host reference number
            Tag_19 = 19,        // HostResult
            Tag_20 = 20,        // host trace data
            Tag_23 = 23,        // signature required
            Tag_24 = 24,        // POS display text
            Tag_25 = 25,        // PIN pad display text
            Tag_26 = 26,        // host receipt text, merchant
            Tag_27 = 27,        // host receipt text, cardholder
            Tag_31 = 31,        // AVS zip code
            Tag_32 = 32,        // AVS address
            Tag_34 = 34,        // CVV
            Tag_35 = 35,        // CvvPresent
            Tag_40 = 40,        // transaction record GUID
            Tag_43 = 43,        // account type
            Tag_44 = 44,        // cash advance reference
            Tag_45 = 45,        // extra approval data required
            Tag_46 = 46,        // extra approval reference
            Tag_47 = 47,        // extra approval amount
            Tag_48 = 48,        // transaction token
            Tag_79 = 79,        // 4F AID
            Tag_80 = 80,        // 50 application label
            Tag_87 = 87,        // 57 track 2 equivalent data
            Tag_90 = 90,        // 5A PAN
            Tag_113 = 113,      // 71 issuer script 1
            Tag_114 = 114,      // 72 issuer script 2
            Tag_137 = 137,      // 89 approval code
            Tag_138 = 138,      // 8A response code
            Tag_145 = 145,      // 91 issuer authentication data
            Tag_149 = 149,      // 95 TVR
            Tag_153 = 153,      // 99 PIN data
            Tag_154 = 154,      // 9A date
            Tag_155 = 155,      // 9B TSI
            Tag_156 = 156,      // 9C transaction type
            Tag_24352 = 24352,  // 5F20 cardholder name
            Tag_24356 = 24356,  // 5F24 expiry date
            Tag_24360 = 24360,  // 5F28 issuer country code
            Tag_24362 = 24362,  // 5F2A currency code
            Tag_24368 = 24368,  // 5F30 service code
            Tag_40737 = 40737,  // 9F21 time
            Tag_40743 = 40743,  // 9F27 cryptogram information data
            Tag_40742 = 40742,  // 9F26 application cryptogram
            Tag_40756 = 40756,  // 9F34 CVM results
            Cancelled = 1000,
            TransactionState = 1001,
            TERMINAL_STATUS = 1002,
        }

        public enum CancelType { None, OperatorCancel }

        public event EventHandler<UpdatedTagsEventArgs> UpdatedTagsEvent;

        // what a transaction's own set-up holds; a card read sets the rest
        private static readonly Element[] TransactionSetupTags =
        {
            Element.Tag_4, Element.Tag_5, Element.Tag_6, Element.Tag_7, Element.Tag_8, Element.Tag_9,
            Element.Tag_12, Element.Tag_14, Element.Tag_40, Element.Tag_43, Element.Tag_44, Element.Tag_48,
            Element.Tag_154, Element.Tag_156, Element.Tag_24362, Element.Tag_40737,
            Element.Cancelled, Element.TransactionState, Element.TERMINAL_STATUS,
        };

        private readonly Dictionary<Element, string> _tags = new Dictionary<Element, string>();
        private readonly object _lock = new object();

        public string GetStringValue(Element tag)
        {
            lock (_lock)
            {
                string value;
                return _tags.TryGetValue(tag, out value) ? value : "";
            }
        }

        public void SetStringValue(Element tag, string value)
        {
            lock (_lock)
                _tags[tag] = value ?? "";
            if (UpdatedTagsEvent != null)
                UpdatedTagsEvent(this, new UpdatedTagsEventArgs(tag, value));
        }

        public int GetIntValue(Element tag)
        {
            int value;
            return int.TryParse(GetStringValue(tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : -1;
        }

        public void SetIntValue(Element tag, int value)
        {
            SetStringValue(tag, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool GetBoolValue(Element tag)
        {
            return GetStringValue(tag) == "1";
        }

        public void SetBoolValue(Element tag, bool value)
        {
            SetStringValue(tag, value ? "1" : "0");
        }

        public void RemoveTag(Element tag)
        {
            lock (_lock)
                _tags.Remove(tag);
        }

        /// <summary>
        /// Clears what a card read set, keeping the transaction's own set-up and the fallback flag.
        /// </summary>
        public void ResetTransactionTags()
        {
            lock (_lock)
            {
                foreach (Element tag in new List<Element>(_tags.Keys))
                {
                    if (Array.IndexOf(TransactionSetupTags, tag) < 0)
                        _tags.Remove(tag);
                }
            }
        }

        public Dictionary<Element, string> ToMap()
        {
            lock (_lock)
                return new Dictionary<Element, string>(_tags);
        }

        /// <summary>
        /// Replaces every tag with those of the map.
        /// </summary>
        public void FromMap(Dictionary<Element, string> tagsMap)
        {
            lock (_lock)
            {
                _tags.Clear();
                if (tagsMap != null)
                {
                    foreach (KeyValuePair<Element, string> tag in tagsMap)
                        _tags[tag.Key] = tag.Value;
                }
            }
        }
    }
}
