namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Shared core of the payment transaction engine: the transaction enums, held in the
    /// tags as ints (a tag never set reads as -1), and the card and transaction rules.
    /// </summary>
    public static class PTxCore
    {
        public enum TxnType
        {
            Sales, Preauth, SalesComp, CardVerification, ForcedSales, MotoSales, Refund,
            VoidSales, VoidRefund, VoidPreauth, OfflineSalesComp, SalesWithCashback, CashAdvance,
            Tokenization, ChangePin, OnlinePinVerification, BalanceInquiry,
            ParameterDownload, KeyExchange, Settlement, Adjustment,
        }

        public enum TxnClass { Credit, Debit, CreditOrDebit, Cash, Admin }

        public enum TxnStatus
        {
            Success, Failure, Cancel, Timeout, MsrReadError, HostDeclined, HostApprovedNoEmvData,
            EmvOnlyDataAvailable, EmvDataError,
        }

        public enum TxnOutcome
        {
            Approved, Declined, PartialApprovalAvailable, OfflineApproved, OfflineDeclined,
            StandInApproved, CardDeclined, HostError, HostApprovedNoEmvData, InvalidTxnDeclined,
            Successful, Unsuccessful, SettlementDifferenceFound,
        }

        public enum HostResult
        {
            Approved, Declined, PartialApproval, Error, MayHaveBeenProcessed, NotProcessed,
            MerchantStandIn, Successful, SettlementOutOfBalance,
        }

        public enum CardEntryMethod { None, Manual, MagStripeSwipe, MagStripeTap, EmvContactInsert, EmvContactlessTap }

        public enum CardBrand { None, VISA, VISADebit, MasterCard, MasterCardDebit, AmericanExpress, Discover, Interac, Maestro }

        public enum Fallback { None, EmvFallbackSwipe, TechnicalFallbackSwipe }

        public enum EmvTxnData { None, Full }

        public enum Language { English, French }

        public enum TxnPriority { Normal, High }

        public enum CvvPresent { NotProvided, Provided, Illegible, NotOnCard }

        public enum ReversalType { ReversalLastTxn, ReversalEMVAAC, ReversalEMVTC }

        public enum E2EEMode { None, PINPadEncrypted }

        // ISO 4217 numeric codes, as tag 5F2A holds them
        public enum CurrencyCode { CAD = 124, GBP = 826, USD = 840, EUR = 978 }

        // ISO 3166 numeric codes, as tag 5F28 holds them
        public enum CountryCode { CA = 124, FR = 250, GB = 826, US = 840 }

        private const int CvmCodeMask = 0x3F;

        /// <summary>
        /// A tip may be prompted for when the terminal enables it and the card is not a debit card.
        /// </summary>
        public static bool IsTipPromptAllowed(TagsObject tagsObj, PTxCoreConfig configObj)
        {
            return configObj.Terminal.EnableTipPrompt &&
                tagsObj.GetIntValue(TagsObject.Element.Tag_3) != (int)TxnClass.Debit;
        }

        /// <summary>
        /// Adds the tip to the amount, keeping the amount before tip in Tag_9.
        /// </summary>
        public static void SetTipAmount(int tipAmount, TagsObject tagsObj)
        {
            int baseAmount = tagsObj.GetIntValue(TagsObject.Element.Tag_9);
            if (baseAmount < 0)
            {
                baseAmount = tagsObj.GetIntValue(TagsObject.Element.Tag_5);
                tagsObj.SetIntValue(TagsObject.Element.Tag_9, baseAmount);
            }
            if (tipAmount < 0)
                tipAmount = 0;
            tagsObj.SetIntValue(TagsObject.Element.Tag_7, tipAmount);
            tagsObj.SetIntValue(TagsObject.Element.Tag_5, baseAmount + tipAmount);
        }

        /// <summary>
        /// Sets the transaction class from the card's BIN range when none is set.
        /// Returns false when the BIN range does not allow the class.
        /// </summary>
        public static bool SetTxnClass(PTxCoreConfig configObj, TagsObject tagsObj)
        {
            string pan = tagsObj.GetStringValue(TagsObject.Element.Tag_90);
            int index = configObj.GetBinRange(pan);
            if (index < 0)
                return false;

            TxnClass cardType = configObj.BinTable[index].CardType;
            int txnClass = tagsObj.GetIntValue(TagsObject.Element.Tag_3);
            if (txnClass < 0)
            {
                tagsObj.SetIntValue(TagsObject.Element.Tag_3, (int)cardType);
                return true;
            }
            if (txnClass == (int)cardType)
                return true;
            if (cardType == TxnClass.CreditOrDebit && (txnClass == (int)TxnClass.Credit || txnClass == (int)TxnClass.Debit))
                return true;
            return configObj.GetBinRangeByCardType(pan, (TxnClass)txnClass) >= 0;
        }

        /// <summary>
        /// Sets Tag_11 to the brand of the card's BIN range and returns it; None when no range matches.
        /// </summary>
        public static CardBrand SetCardBrand(PTxCoreConfig configObj, TagsObject tagsObj)
        {
            int index = configObj.GetBinRange(tagsObj.GetStringValue(TagsObject.Element.Tag_90));
            CardBrand cardBrand = index < 0 ? CardBrand.None : configObj.BinTable[index].CardBrand;
            tagsObj.SetIntValue(TagsObject.Element.Tag_11, (int)cardBrand);
            return cardBrand;
        }

        /// <summary>
        /// No signature is needed for amounts up to the terminal's no-signature limit.
        /// </summary>
        public static bool IsSignatureOverrideAllowed(PTxCoreConfig configObj, TagsObject tagsObj)
        {
            return tagsObj.GetIntValue(TagsObject.Element.Tag_5) <= configObj.Terminal.NoSignatureLimit;
        }

        /// <summary>
        /// Cryptogram type of the cryptogram information data (9F27): 0x00 AAC, 0x40 TC, 0x80 ARQC; -1 when absent.
        /// </summary>
        public static int GetCryptogramType(string cid)
        {
            byte[] data = B2Utilities.StringToHexArray(cid);
            return data.Length == 0 ? -1 : data[0] & 0xC0;
        }

        /// <summary>
        /// A credit void or forced completion may be stored and forwarded without going online.
        /// </summary>
        public static bool IsSafTransaction(TxnType txnType, TxnClass txnClass)
        {
            return txnClass == TxnClass.Credit &&
                (txnType == TxnType.VoidSales || txnType == TxnType.VoidRefund ||
                 txnType == TxnType.VoidPreauth || txnType == TxnType.OfflineSalesComp);
        }

        /// <summary>
        /// Transactions that run the full EMV flow (card risk management and a host cryptogram)
        /// rather than sending the card data only.
        /// </summary>
        public static bool IsFullEmvDataTransaction(TxnType txnType, string aid)
        {
            if (string.IsNullOrEmpty(aid))
                return false;
            switch (txnType)
            {
                case TxnType.Sales:
                case TxnType.Preauth:
                case TxnType.SalesWithCashback:
                case TxnType.CashAdvance:
                case TxnType.CardVerification:
                case TxnType.OnlinePinVerification:
                case TxnType.BalanceInquiry:
                case TxnType.ChangePin:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Luhn (mod 10) check digit test.
        /// </summary>
        public static bool Mod10Check(string pan)
        {
            if (string.IsNullOrEmpty(pan))
                return false;
            int sum = 0;
            bool doubleDigit = false;
            for (int i = pan.Length - 1; i >= 0; i--)
            {
                if (!char.IsDigit(pan[i]))
                    return false;
                int digit = pan[i] - '0';
                if (doubleDigit)
                {
                    digit *= 2;
                    if (digit > 9)
                        digit -= 9;
                }
                sum += digit;
                doubleDigit = !doubleDigit;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// False once the expiry month (YYMM) is past.
        /// </summary>
        public static bool ExpiryDateCheck(string expiryDate)
        {
            int year, month;
            if (expiryDate == null || expiryDate.Length < 4 ||
                !int.TryParse(expiryDate.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out year) ||
                !int.TryParse(expiryDate.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out month) ||
                month < 1 || month > 12)
                return false;
            DateTime now = DateTime.Now;
            return (2000 + year) * 12 + month >= now.Year * 12 + now.Month;
        }

        /// <summary>
        /// The contactless card's CVM results (9F34) ask for a signature.
        /// </summary>
        public static bool IsContactlessSignatureRequired(TagsObject tagsObj)
        {
            byte[] cvmResults = B2Utilities.StringToHexArray(tagsObj.GetStringValue(TagsObject.Element.Tag_40756));
            if (cvmResults.Length < 3)
                return false;
            int cvmCode = cvmResults[0] & CvmCodeMask;
            return cvmCode == 0x03 || cvmCode == 0x05 || cvmCode == 0x1E;
        }
    }
}
