
namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// Values number from zero in declaration order, so NotCompleted is the default of an unset
    /// field. Inserting a member renumbers the ones after it for anything that stores or compares
    /// the integers.
    /// </summary>
    public enum PTxEngineResult
    {
        NotCompleted,               // neither approved or declined
        Approved,                   // approved for full requested amount
        ApprovedPartial,            // approved for partial amount - do NOT take the partial amount - check error message
        Declined,                   // customer balance is insufficient or card issuer does not like the request, check error message
        DeclinedUseOtherInterface,  // card should be inserted, but was not, or some other card read error happened - consider retrying transaction, check error message
        Completed,                  // Transaction was completed including any refund, void or manual auth completion operations, check error message
        Error,                      // Some unrecoverable error happened. check error message
    }

    /// <summary>
    /// PromptForCardEntry has value zero and is the default of an unset field. The same renumbering
    /// rule applies when members are inserted.
    /// </summary>
    public enum PTxEngineStateCode
    {
        PromptForCardEntry,         // interface should prompt for swipe, insert, or tap card if message display is non-zero
        CardEntered,                // card has been inserted, swiped or tapped. A card may only be Inserted or Swiped but not both.
        ProcessEmv,                 // a transaction with chip commands must be sent to the card. GetPendingApdu(), SetEmvApduResponse()
        HostAuthRequired,           // host TxnAuth method must be called to authorize the transaction
        FinishEmv,                  // chip card has been authorized by the host. Finish processing any chip commands. If finished returns Completed
        MerchantStandIn,            // Host not available. Merchant requests a specified approval code
        FinishTxn,                  // Finish transaction
        HostSendChipReversal,       // Host comm failure. Send Chip Reversal
        HostSendAdjustment,         // Host comm success but card returned allow plus amount and now needs adjustment
        Finished,                   // transaction is finished with result. call GetResult().
    }
}
