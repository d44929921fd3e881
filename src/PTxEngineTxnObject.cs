namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
    using TELNOVO.PaymentTransactionEngine.HostDrivers;

    /// <summary>
    /// Transaction Object used by the PTxEngine
    /// </summary>
    public class PTxEngineTxnObject : IDisposable
    {
        public TxnRecord TxnRecordObj;
        public PTxCoreConfig ConfigObj;
        public TagsObject TagsObj;
        public IPINPad PINPadObj;
        public IHost HostObj;

        /// <summary>
        /// Transaction Object used by the PTxEngine
        /// </summary>
        /// <param name="configObj">PTxCoreConfig Configuration Object</param>
        /// <param name="tagsObj">Pre-Processed Tags Object</param>
        public PTxEngineTxnObject(PTxCoreConfig configObj, TagsObject tagsObj)
        {
            TxnRecordObj = null;
            ConfigObj = configObj;
            TagsObj = tagsObj;
        }

        /// <summary>
        /// Cancels an active transaction.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Cancel(object sender, EventArgs e)
        {
            if (TagsObj != null)
            {
                TagsObj.SetIntValue(TagsObject.Element.Cancelled, (Int32)TagsObject.CancelType.OperatorCancel);
            }

            if (PINPadObj != null)
            {
                PINPadObj.Cancel();
            }
        }

        /// <summary>
        /// Cleans up and disposes of the internal host and pinpad pointers.
        /// </summary>
        public void Dispose()
        {
            if (HostObj != null)
            {
                HostObj.Dispose();
            }

            if (PINPadObj != null)
            {
                if (PINPadObj.IsOpen)
                {
                    if (PINPadObj.IsCardInserted == true)
                    {
                        PINPadObj.EmvRemoveCard("");
                    }

                    PINPadObj.DisplayWelcomeScreen();
                }
                PINPadObj.Dispose();
            }
        }
    }
}
