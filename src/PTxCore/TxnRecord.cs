/*
 * Turns one transaction's tag data into a flat record for the batch. The constructor takes
 * merchant and terminal IDs and the currency from configuration and reads the other fields from
 * the tag object, masking the card number on the way. It keeps the whole tag map as well. Two
 * static helpers each return a copy of a tag map with a fixed set of tags removed. They leave the
 * record's own TagsMap untouched, so the caller chooses which scrub to apply.
 */
namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One transaction as the batch keeps it.
    /// </summary>
    public class TxnRecord
    {
        public Guid ID;
        public string MerchantID = "";
        public string TerminalID = "";
        public string Date = "";
        public string Time = "";
        public PTxCore.TxnClass TxnClass;
        public PTxCore.TxnType TxnType;
        public int AuthAmount;
        public PTxCore.CurrencyCode CurrencyCode;
        public PTxCore.TxnOutcome Outcome;
        public string ApprovalCode = "";
        public PTxCore.CardEntryMethod CardEntryMethod;
        public PTxCore.CardBrand CardBrand;
        public string MaskedPan = "";
        public bool SafNotProcessed;
        public bool Voided;
        public bool Completed;
        public Dictionary<TagsObject.Element, string> TagsMap;

        // tags that authenticate the card or cardholder, never stored
        private static readonly TagsObject.Element[] SensitiveAuthenticationTags =
            { TagsObject.Element.Tag_87, TagsObject.Element.Tag_34, TagsObject.Element.Tag_153 };

        // tags that identify the cardholder, stored only where PAN storage is allowed
        private static readonly TagsObject.Element[] CardholderTags =
            { TagsObject.Element.Tag_90, TagsObject.Element.Tag_24356, TagsObject.Element.Tag_24352 };

        /// <summary>
        /// Leaves ID as the empty Guid and TagsMap null, and the string fields keep their empty
        /// defaults.
        /// </summary>
        public TxnRecord()
        {
        }

        /// <summary>
        /// A new record, with a new ID, of the transaction the tags hold.
        /// </summary>
        public TxnRecord(PTxCoreConfig configObj, TagsObject tagsObj)
        {
            // A fresh Guid on every call, so two records built from the same tags still get
            // different IDs.
            ID = Guid.NewGuid();
            MerchantID = configObj.Host.MerchantID;
            TerminalID = configObj.Host.TerminalID;
            Date = tagsObj.GetStringValue(TagsObject.Element.Tag_154);
            Time = tagsObj.GetStringValue(TagsObject.Element.Tag_40737);
            // The raw integers are cast straight to enums with no range check, so an undefined
            // value is kept as its bare number.
            TxnClass = (PTxCore.TxnClass)tagsObj.GetIntValue(TagsObject.Element.Tag_3);
            TxnType = (PTxCore.TxnType)tagsObj.GetIntValue(TagsObject.Element.Tag_4);
            AuthAmount = tagsObj.GetIntValue(TagsObject.Element.Tag_5);
            CurrencyCode = configObj.Merchant.CurrencyCode;
            Outcome = (PTxCore.TxnOutcome)tagsObj.GetIntValue(TagsObject.Element.Tag_1);
            ApprovalCode = tagsObj.GetStringValue(TagsObject.Element.Tag_137);
            CardEntryMethod = (PTxCore.CardEntryMethod)tagsObj.GetIntValue(TagsObject.Element.Tag_10);
            CardBrand = (PTxCore.CardBrand)tagsObj.GetIntValue(TagsObject.Element.Tag_11);
            // Tag_90 is one of the CardholderTags, so ScrubCardholderData removes it from a map.
            MaskedPan = PciDss.MaskPan(tagsObj.GetStringValue(TagsObject.Element.Tag_90));
            TagsMap = tagsObj.ToMap();
        }

        public static Dictionary<TagsObject.Element, string> ScrubSensitiveAuthenticationData(Dictionary<TagsObject.Element, string> tagsMap)
        {
            return Scrub(tagsMap, SensitiveAuthenticationTags);
        }

        public static Dictionary<TagsObject.Element, string> ScrubCardholderData(Dictionary<TagsObject.Element, string> tagsMap)
        {
            return Scrub(tagsMap, CardholderTags);
        }

        /// <summary>
        /// Null in gives null out. Removing a tag that isn't present does nothing, so a map of
        /// Tag_87 and Tag_5 scrubbed of authentication tags comes back holding only Tag_5.
        /// </summary>
        private static Dictionary<TagsObject.Element, string> Scrub(Dictionary<TagsObject.Element, string> tagsMap, TagsObject.Element[] tags)
        {
            if (tagsMap == null)
                return null;
            // Works on a copy, so the dictionary the caller passed in keeps all its tags.
            Dictionary<TagsObject.Element, string> scrubbed = new Dictionary<TagsObject.Element, string>(tagsMap);
            foreach (TagsObject.Element tag in tags)
                scrubbed.Remove(tag);
            return scrubbed;
        }
    }
}
