namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Collections.Generic;
    using static TELNOVO.PaymentTransactionEngine.PTxCore;

    /// <summary>
    /// This is a class of properties for this assembly.
    /// </summary>
    /// <remarks>
    /// Any and all properties for the PTxEngine should be populated
    /// into this class. This class will then be sent to the PTxEngine
    /// assembly's constructor.
    /// </remarks>
    public class PTxEngineProperties
    {
        /// <summary>
        /// These defaults turn on immediate SAF sending, card re-entry on voids and merchant
        /// pre-auth copies. The token prompt for returns is off.
        /// </summary>
        private bool _sendSAFsImmediately = true;
        private bool _cardReentryOnVoids = true;
        private bool _printPreAuthMerchantCopy = true;
        private bool _promptTxnTokenForReturnTxn = false;

        /// <summary>
        /// The rule lists are static and shared by every instance, so all engines in the process
        /// use the same sets. They are only ever read through Contains.
        /// </summary>
        private static List<TxnType> _txnTypeListForceManualEntry =
            new List<TxnType> {   TxnType.SalesComp,
                                TxnType.CardVerification
                            };

        private static List<TxnType> _txnTypeListPromptForTipEntry =
            new List<TxnType> {   TxnType.Sales,
                                TxnType.Preauth };

        private static List<TxnType> _txnTypeListPromptForApprovalCode =
            new List<TxnType> {   TxnType.Preauth,
								TxnType.ForcedSales,
                                TxnType.SalesComp
                            };

        private static List<TxnType> _txnTypeListPromptForAvs =
            new List<TxnType> {   TxnType.Sales,
                                  TxnType.MotoSales,
                                  TxnType.Refund,
                                  TxnType.SalesComp
                               };

        /// <summary>
        /// This list holds the same members as the AVS list, but it is a separate list, so changing
        /// one leaves the other unchanged.
        /// </summary>
        private static List<TxnType> _txnTypeListPromptForCvv =
            new List<TxnType> {   TxnType.Sales,
                                  TxnType.MotoSales,
                                  TxnType.Refund,
                                  TxnType.SalesComp
                               };

        private static List<TxnType> _txnTypeListServiceCodeChecks =
            new List<TxnType> {   TxnType.Sales,
                                TxnType.Refund
                            };

        /// <summary>
        /// Membership in this list and in the database list are independent. CardVerification is
        /// stored but not in the signature list, and VoidSales is in both.
        /// </summary>
        private static List<TxnType> _txnTypeListRequireSignature =
            new List<TxnType> {   TxnType.Sales,             
                                TxnType.Preauth,
                                TxnType.SalesComp,
                                TxnType.VoidSales,
                                TxnType.Refund,
                                TxnType.OfflineSalesComp,
								TxnType.ForcedSales
                            };

        private static List<TxnType> _txnTypeListStoreInDatabase =
            new List<TxnType> {   TxnType.Sales,             
                                TxnType.Preauth,
                                TxnType.SalesComp,
                                TxnType.Refund,
                                TxnType.VoidSales,
                                TxnType.ForcedSales,
                                TxnType.CardVerification,
                                TxnType.OfflineSalesComp
                            };

        /// <summary>
        /// The trailing comma after SalesComp is valid C# and adds no entry.
        /// </summary>
        private static List<TxnType> _txnTypeListMerchantStandin =
            new List<TxnType> {   TxnType.Sales,
                                TxnType.CardVerification,
                                TxnType.SalesComp,
                            };


        /// <summary>
        /// 'Immediately Send Store and Forward Transactions' setting.
        /// </summary>
        /// <remarks>
        /// If enabled, a Store And Forward transaction will be submitted immediately
        /// after it's decline.
        /// </remarks>
        public bool SendSAFsImmediately
        {
            get { return _sendSAFsImmediately; }
            set { _sendSAFsImmediately = value; }
        }

        /// <summary>
        /// 'Card Payment Entry After Void' setting.
        /// </summary>
        /// <remarks>
        /// If enabled, any all voids will result in a card payment re-entry
        /// in order to properly reverse the transaction in question.
        /// This setting will be overridden by a TPP settings
        /// whereby 'AllowCardReentryForVoidTxn' is disabled.
        /// </remarks>
        public bool CardReentryOnVoids
        {
            get { return _cardReentryOnVoids; }
            set { _cardReentryOnVoids = value; }
        }

        /// <summary>
        /// 'Print Merchant Copies of PreAuth' setting.
        /// </summary>
        /// <remarks>
        /// If enabled, any all pre-auths will print out both a customer and merchant copy.
        /// </remarks>
        public bool PrintPreAuthMerchantCopy
        {
            get { return _printPreAuthMerchantCopy; }
            set { _printPreAuthMerchantCopy = value; }
        }

        /// <summary>
        /// 'Prompt For Transaction Token For Return'
        /// </summary>
        /// <remarks>
        /// If enabled, when a Return txntype is not initiated as a return from a purchase,
        /// or, when a return is attempted to be initiated from an unsupported card type,
        /// the operator is prompted to enter in a valid transaction token.
        /// </remarks>
        public bool PromptTxnTokenForReturnTxn
        {
            get { return _promptTxnTokenForReturnTxn; }
            set { _promptTxnTokenForReturnTxn = value; }
        }

        // internals
        internal PTxEngineProperties()
        {
        }

        /// <summary>
        /// Each check is a linear Contains on a short list. A type that is not listed returns
        /// false, meaning the rule is off for it.
        /// </summary>
        internal bool TxnTypeListForceManualEntry(TxnType txnType)
        {
            return _txnTypeListForceManualEntry.Contains(txnType);
        }

        internal bool TxnTypeListPromptForTipEntry(TxnType txnType)
        {
            return _txnTypeListPromptForTipEntry.Contains(txnType);
        }

        internal bool TxnTypeListPromptForApprovalCode(TxnType txnType)
        {
            return _txnTypeListPromptForApprovalCode.Contains(txnType);
        }

        internal bool TxnTypeListPromptForAvs(TxnType txnType)
        {
            return _txnTypeListPromptForAvs.Contains(txnType);
        }

        internal bool TxnTypeListPromptForCvv(TxnType txnType)
        {
            return _txnTypeListPromptForCvv.Contains(txnType);
        }

        internal bool TxnTypeListServiceCodeChecks(TxnType txnType)
        {
            return _txnTypeListServiceCodeChecks.Contains(txnType);
        }

        internal bool TxnTypeListRequireSignature(TxnType txnType)
        {
            return _txnTypeListRequireSignature.Contains(txnType);
        }

        internal bool TxnTypeListStoreInDatabase(TxnType txnType)
        {
            return _txnTypeListStoreInDatabase.Contains(txnType);
        }

        internal bool TxnTypeListMerchantStandin(TxnType txnType)
        {
            return _txnTypeListMerchantStandin.Contains(txnType);
        }
    }
}
