/*
 * Runs whole card transactions end to end through Pos with both drivers. Each test gets its own
 * folder and its own merchant ID, so the host's per-merchant totals never mix. PresentCard sets
 * what the PIN pad reports next, and Answers feed the engine's prompts in order. Each test then
 * checks the outcome in Tag_1, the printed receipts, the stored batch and the states the loop
 * passed through. The tests cover swiped, keyed, chip and tap sales, offline approval with later
 * forwarding, void, pre-auth completion, reversal and adjustment, PIN transactions, host
 * administration and settlement, device calls, driver settings, cancel, and the batch API with its
 * log files.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TELNOVO.PaymentTransactionEngine;
using Xunit;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;
using TxnOutcome = TELNOVO.PaymentTransactionEngine.PTxCore.TxnOutcome;
using TxnType = TELNOVO.PaymentTransactionEngine.PTxCore.TxnType;

namespace PTxEngine.Tests
{
    public class TransactionTests
    {
        [Fact]
        public void SwipeSaleApprovedIsStoredAndPrintedDeclinedIsNot()
        {
            using (Pos pos = new Pos(true))
            {
                pos.PresentCard("EntryMethod=MagStripeSwipe");

                // Sale opens the transaction, calls StartTransaction and then runs the state loop
                // to Finished before closing it. The test expects this amount to be approved.
                PTxEngineTxnObject sale = pos.Sale(1250);

                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(sale));
                Assert.Equal("00", sale.TagsObj.GetStringValue(Element.Tag_138));
                Assert.Equal(6, sale.TagsObj.GetStringValue(Element.Tag_137).Length);
                // Printed was empty before this sale. An approval prints two receipts, merchant
                // copy first, and the cardholder copy shows only the masked PAN.
                Assert.Equal(2, pos.Printed.Count);
                Assert.Contains("MERCHANT COPY", pos.Printed[0]);
                Assert.Contains("CARDHOLDER COPY", pos.Printed[1]);
                Assert.Contains("************1111", pos.Printed[1]);
                Assert.Contains(sale.TagsObj.GetStringValue(Element.Tag_137), pos.Printed[1]);
                TxnRecord record = Assert.Single(pos.Batch);
                Assert.Equal(sale.TxnRecordObj.ID, record.ID);
                Assert.Equal(1250, record.AuthAmount);
                // Statistics are read from the live engine, so this approved swipe already counts
                // once.
                Assert.Equal(1, pos.Engine.GetStatistics(pos.Config, false)["MsrSwipeSuccess"]);

                // The test expects this amount to be declined. Nothing new is stored, and the last
                // printout is the declined receipt.
                PTxEngineTxnObject declined = pos.Sale(1205);

                Assert.Equal(TxnOutcome.Declined, Pos.Outcome(declined));
                Assert.Single(pos.Batch);
                Assert.Contains("Declined", pos.Printed.Last());

                // With Signs=false in the PIN pad settings, the same amount that was approved
                // before now ends with status Failure in Tag_2.
                pos.PresentCard("EntryMethod=MagStripeSwipe", "Signs=false");
                PTxEngineTxnObject unsigned = pos.Sale(1250);

                Assert.Equal(PTxCore.TxnStatus.Failure, (PTxCore.TxnStatus)unsigned.TagsObj.GetIntValue(Element.Tag_2));
            }
        }

        [Fact]
        public void KeyedSaleAsksForPanAndExpiryAndChecksThem()
        {
            using (Pos pos = new Pos(true))
            {
                // Two years ahead keeps the expiry valid whenever the test runs.
                string expiry = DateTime.Now.AddYears(2).ToString("yyMM", CultureInfo.InvariantCulture);
                // Setting the entry method to Manual before the start makes the engine prompt
                // first for the PAN and then for the expiry. The two queued answers are taken in
                // that order.
                Func<string, string, PTxEngineTxnObject> keyedSale = (pan, yymm) =>
                {
                    PTxEngineTxnObject txnObj = pos.Open(TxnType.Sales, 1000);
                    txnObj.TagsObj.SetIntValue(Element.Tag_10, (int)PTxCore.CardEntryMethod.Manual);
                    pos.Answers.Enqueue(pan);
                    pos.Answers.Enqueue(yymm);
                    return pos.Run(txnObj, pos.Engine.StartTransaction(txnObj));
                };

                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(keyedSale("4111111111111111", expiry)));
                // Only the first keyed sale has run so far, so Asked holds exactly its two
                // prompts.
                Assert.Equal(new[] { Element.Tag_90, Element.Tag_24356 }, pos.Asked.ToArray());
                Assert.Equal(PTxCore.CardEntryMethod.Manual, Assert.Single(pos.Batch).CardEntryMethod);

                // A bad Luhn digit or last month's expiry ends as an invalid-transaction decline
                // without an exception, while an empty PAN throws. None of the three reaches the
                // batch.
                Assert.Equal(TxnOutcome.InvalidTxnDeclined, Pos.Outcome(keyedSale("4111111111111112", expiry)));
                Assert.Equal(TxnOutcome.InvalidTxnDeclined, Pos.Outcome(keyedSale("4111111111111111", DateTime.Now.AddMonths(-1).ToString("yyMM", CultureInfo.InvariantCulture))));
                PTxCoreException ex = Assert.Throws<PTxCoreException>(() => keyedSale("", expiry));
                Assert.Contains(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_InvalidCardData), ex.Message);
                Assert.Single(pos.Batch);
            }
        }

        [Fact]
        public void ChipSalesGoOnlineAndACardDecliningAfterApprovalIsReversed()
        {
            using (Pos pos = new Pos(true))
            {
                pos.PresentCard("EntryMethod=EmvContactInsert");
                PTxEngineTxnObject chip = pos.Sale(2000);

                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(chip));
                // States records every state the loop entered, so FinishEmv in it shows the sale
                // took the chip path.
                Assert.Contains(PTxEngineStateCode.FinishEmv, pos.States);
                Assert.Equal(0x40, PTxCore.GetCryptogramType(chip.TagsObj.GetStringValue(Element.Tag_40743)));
                Assert.Equal(PTxCore.CardEntryMethod.EmvContactInsert, Assert.Single(pos.Batch).CardEntryMethod);

                // DeclineAfterApproval makes the card refuse after the host has approved. The loop
                // then ends by sending a chip reversal, and this sale is not kept in the batch.
                pos.PresentCard("EntryMethod=EmvContactInsert", "DeclineAfterApproval=true");
                // Clearing States makes the last entry belong to this sale only.
                pos.States.Clear();
                PTxEngineTxnObject declined = pos.Sale(2100);

                Assert.Equal(TxnOutcome.CardDeclined, Pos.Outcome(declined));
                Assert.Equal(PTxEngineStateCode.HostSendChipReversal, pos.States.Last());
                Assert.Single(pos.Batch);

                pos.PresentCard("EntryMethod=EmvContactlessTap");
                PTxEngineTxnObject tap = pos.Sale(700);

                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(tap));
                // The first chip sale and this tap are the only non-swipe records, because the
                // card-declined sale was not stored.
                Assert.Equal(2, pos.Batch.Count(r => r.CardEntryMethod != PTxCore.CardEntryMethod.MagStripeSwipe));
                Assert.Equal(1, pos.Engine.GetStatistics(pos.Config, false)["EmvTapSuccess"]);
            }
        }

        [Fact]
        public void HostUnreachableStandsInUnderTheFloorLimitAndForwardsLater()
        {
            using (Pos pos = new Pos(true))
            {
                pos.PresentCard("EntryMethod=MagStripeSwipe");
                // The test expects this amount to find the host unreachable. Under the default
                // floor limit the merchant approves it offline, and it is stored as an
                // OfflineSalesComp with its forwarding still pending.
                PTxEngineTxnObject standIn = pos.Sale(1291);

                Assert.Equal(TxnOutcome.StandInApproved, Pos.Outcome(standIn));
                TxnRecord record = Assert.Single(pos.Batch);
                Assert.True(record.SafNotProcessed);
                Assert.Equal(TxnType.OfflineSalesComp, record.TxnType);

                // The follow-up opens on the stored record's ID. Passing -1 leaves Tag_5 unset, so
                // the stored amount is used. HostSendSAF forwards it in a single call that returns
                // Finished without the state loop, then clears the record's pending flag and
                // records the approval.
                PTxEngineTxnObject saf = pos.Open(TxnType.OfflineSalesComp, -1, record.ID);
                Assert.Equal(PTxEngineStateCode.Finished, pos.Engine.HostSendSAF(saf));
                pos.Engine.Close(saf);

                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(saf));
                TxnRecord sent = pos.Record(record.ID);
                Assert.False(sent.SafNotProcessed);
                Assert.Equal(TxnOutcome.Approved, sent.Outcome);

                // Once the floor limit is lowered to 1000, the same unreachable amount is no
                // longer approved offline. It ends Unsuccessful and adds no record.
                pos.Config.Host.StandinFloorLimit = 1000;
                Assert.Equal(TxnOutcome.Unsuccessful, Pos.Outcome(pos.Sale(1291)));
                Assert.Single(pos.Batch);
            }
        }

        [Fact]
        public void VoidReadsTheSameCardAndMarksTheSaleVoided()
        {
            using (Pos pos = new Pos(true))
            {
                pos.PresentCard("EntryMethod=MagStripeSwipe");
                Guid saleID = pos.Sale(1500).TxnRecordObj.ID;

                // A void opens on the sale's record ID and runs with cardReEntry. The loop
                // therefore calls GetCardReEntry, and the card read must match the stored sale.
                PTxEngineTxnObject voidTxn = pos.Open(TxnType.Sales, -1, saleID);
                pos.Run(voidTxn, pos.Engine.StartVoidTransaction(voidTxn), cardReEntry: true);

                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(voidTxn));
                Assert.True(pos.Record(saleID).Voided);
                // The void is stored as its own VoidSales record next to the sale it voided.
                Assert.Contains(pos.Batch, r => r.TxnType == TxnType.VoidSales);

                // This sale is made before the presented card changes, so it is read with the
                // original swipe card.
                Guid otherID = pos.Sale(1600).TxnRecordObj.ID;
                // The new track 2 carries a different PAN. The void of the other sale is declined
                // as invalid, the mismatch text is logged and the sale stays unvoided.
                pos.PresentCard("EntryMethod=MagStripeSwipe", "Track2=5454545454545454=30121010000000000000");
                PTxEngineTxnObject mismatch = pos.Open(TxnType.Sales, -1, otherID);
                pos.Run(mismatch, pos.Engine.StartVoidTransaction(mismatch), cardReEntry: true);

                Assert.Equal(TxnOutcome.InvalidTxnDeclined, Pos.Outcome(mismatch));
                Assert.Contains(Message.GetOperatorText(Message.OperatorMessageID.CardDataMismatch), pos.Log);
                Assert.False(pos.Record(otherID).Voided);
            }
        }

        [Fact]
        public void PreAuthIsCompletedOnlineOrStoredAndForwarded()
        {
            using (Pos pos = new Pos(true))
            {
                pos.PresentCard("EntryMethod=MagStripeSwipe");
                // The same card serves both rounds, and each round makes a fresh pre-auth to
                // complete.
                foreach (bool processAsSaf in new[] { false, true })
                {
                    // The queued answer fills the Tag_137 prompt that the pre-auth asks for.
                    pos.Answers.Enqueue("AB1234");
                    PTxEngineTxnObject preauth = pos.Sale(3000, TxnType.Preauth);
                    Assert.Equal(TxnOutcome.Approved, Pos.Outcome(preauth));
                    Assert.Equal(Element.Tag_137, pos.Asked.Last());

                    PTxEngineTxnObject completion = pos.Open(TxnType.Preauth, -1, preauth.TxnRecordObj.ID);
                    // The completion runs on the pre-auth's record. With processAsSaf it is
                    // approved offline, otherwise online. Either way the pre-auth is marked
                    // completed and the completion is stored as a SalesComp.
                    pos.Run(completion, pos.Engine.StartCompletionTransaction(completion, processAsSaf));

                    Assert.Equal(processAsSaf ? TxnOutcome.OfflineApproved : TxnOutcome.Approved, Pos.Outcome(completion));
                    Assert.True(pos.Record(preauth.TxnRecordObj.ID).Completed);
                    Assert.Equal(TxnType.SalesComp, pos.Record(completion.TxnRecordObj.ID).TxnType);
                }
            }
        }

        [Fact]
        public void LastTransactionIsReversedAndAnAllowPlusApprovalAdjusted()
        {
            using (Pos pos = new Pos(true))
            {
                pos.PresentCard("EntryMethod=MagStripeSwipe");
                Guid saleID = pos.Sale(1800).TxnRecordObj.ID;

                PTxEngineTxnObject reversal = pos.Open(TxnType.Sales, -1, saleID);
                // HostSendReversal works on the sale's record in a single call, without the state
                // loop, and removes the sale from the batch.
                Assert.Equal(PTxEngineStateCode.Finished, pos.Engine.HostSendReversal(reversal));
                pos.Engine.Close(reversal);

                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(reversal));
                Assert.Empty(pos.Batch);

                // The test expects this amount to be approved in a way that leads to
                // HostSendAdjustment. The two answers fill Tag_46 and then Tag_47, and the stored
                // amount becomes 1295 + 500 = 1795.
                pos.Answers.Enqueue("PUMP7");
                pos.Answers.Enqueue("500");
                pos.Sale(1295);

                Assert.Equal(PTxEngineStateCode.HostSendAdjustment, pos.States.Last());
                Assert.Equal(new[] { Element.Tag_46, Element.Tag_47 }, pos.Asked.ToArray());
                Assert.Equal(1795, Assert.Single(pos.Batch).AuthAmount);
            }
        }

        [Fact]
        public void PinTransactionsRunOnABranchTerminal()
        {
            using (Pos pos = new Pos(true))
            {
                pos.PresentCard("EntryMethod=EmvContactInsert", "AccountChoice=Debit");
                // Without the branch-terminal setting, StartPinTransaction refuses a PIN change.
                PTxEngineTxnObject sale = pos.Open(TxnType.ChangePin, -1);
                Assert.Throws<PTxCoreException>(() => pos.Engine.StartPinTransaction(sale));

                pos.Config.Terminal.EnableBranchTerminal = true;
                // Each PIN transaction type runs through the PIN variants of the EMV and finish
                // steps. A PIN change ends Successful without passing FinishEmv, while the other
                // two end Approved and pass it. None of them is stored in the batch.
                foreach (TxnType txnType in new[] { TxnType.ChangePin, TxnType.OnlinePinVerification, TxnType.BalanceInquiry })
                {
                    pos.States.Clear();
                    PTxEngineTxnObject txnObj = pos.Open(txnType, -1);
                    pos.Run(txnObj, pos.Engine.StartPinTransaction(txnObj), pinTransaction: true);

                    Assert.Equal(txnType == TxnType.ChangePin ? TxnOutcome.Successful : TxnOutcome.Approved, Pos.Outcome(txnObj));
                    Assert.Equal(txnType != TxnType.ChangePin, pos.States.Contains(PTxEngineStateCode.FinishEmv));
                }
                Assert.Empty(pos.Batch);

                // Inserting at index 0 puts this range ahead of every default range, so 4111 cards
                // now resolve to this debit class and brand at the first match.
                pos.Config.BinTable.Insert(0, new PTxCoreConfigBinRange { PanLow = "4111", PanHigh = "4111", CardBrand = PTxCore.CardBrand.Interac, CardType = PTxCore.TxnClass.Debit });
                pos.PresentCard("EntryMethod=MagStripeSwipe", "Track2=4111111111111111=30121200000000000001");
                string prompts = "";
                // The PIN pad trace is collected per transaction to see which PIN prompts were
                // shown. Only the PIN change asks for a new PIN.
                pos.Engine.DebugEvents.PINPadTraceEvent += (s, e) => prompts += e.TraceText;
                foreach (TxnType txnType in new[] { TxnType.ChangePin, TxnType.OnlinePinVerification })
                {
                    prompts = "";
                    PTxEngineTxnObject txnObj = pos.Open(txnType, -1);
                    pos.Run(txnObj, pos.Engine.StartPinTransaction(txnObj), pinTransaction: true);

                    Assert.Equal(txnType == TxnType.ChangePin, prompts.Contains("PIN PROMPT EnterNewPin"));
                }
            }
        }

        [Fact]
        public void AdministrationAndSettlement()
        {
            using (Pos pos = new Pos(true))
            {
                // Parameter download and key exchange run on plain opened transactions with no
                // type, amount or card set.
                PTxEngineTxnObject download = pos.Engine.Open(pos.Config);
                pos.Engine.HostParameterDownload(download);
                Assert.Equal(TxnOutcome.Successful, Pos.Outcome(download));

                PTxEngineTxnObject keys = pos.Engine.Open(pos.Config);
                pos.Engine.HostKeyExchange(keys);
                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(keys));

                pos.PresentCard("EntryMethod=MagStripeSwipe");
                // Of the 1000 and 2500 sales, the first is voided before settlement. The report
                // therefore totals $25.00, and settlement empties the batch.
                Guid voidedID = pos.Sale(1000).TxnRecordObj.ID;
                pos.Sale(2500);
                PTxEngineTxnObject voidTxn = pos.Open(TxnType.Sales, -1, voidedID);
                pos.Run(voidTxn, pos.Engine.StartVoidTransaction(voidTxn), cardReEntry: true);
                PTxEngineTxnObject settlement = pos.Engine.Open(pos.Config);
                pos.Engine.HostSettlement(settlement);

                Assert.Equal(TxnOutcome.Successful, Pos.Outcome(settlement));
                Assert.Contains("SETTLEMENT", pos.Printed.Last());
                Assert.Contains("$25.00", pos.Printed.Last());
                Assert.Empty(pos.Batch);

                pos.Sale(1000);
                // The 1200 sale is deleted locally after the host has counted it for this
                // merchant. The local batch and the host totals then differ, and settlement
                // reports out of balance.
                pos.Engine.DeleteTxnRecord(pos.Config.Host.HostDriverType, pos.Sale(1200).TxnRecordObj.ID);
                PTxEngineTxnObject outOfBalance = pos.Engine.Open(pos.Config);
                pos.Engine.HostSettlement(outOfBalance);

                Assert.Equal(TxnOutcome.SettlementDifferenceFound, Pos.Outcome(outOfBalance));
                Assert.Contains("OUT OF BALANCE", pos.Printed.Last());
            }
        }

        [Fact]
        public void DeviceSerialNumberInitializeAndDownload()
        {
            using (Pos pos = new Pos(true))
            {
                // The serial number set in the PIN pad settings is the one DeviceGetSerialNumber
                // writes to the log.
                pos.PresentCard("SerialNumber=RBA-4242");
                PTxEngineTxnObject txnObj = pos.Engine.Open(pos.Config);

                pos.Engine.DeviceGetSerialNumber(txnObj);
                Assert.Equal(TxnOutcome.Successful, Pos.Outcome(txnObj));
                Assert.Contains("PIN pad serial number RBA-4242", pos.Log);

                // Tag_1 is removed between calls, so each outcome read comes from the call just
                // made and not from an earlier one.
                txnObj.TagsObj.RemoveTag(Element.Tag_1);
                pos.Engine.DeviceInitialize(txnObj);
                Assert.Equal(TxnOutcome.Successful, Pos.Outcome(txnObj));

                string file = pos.In("form.pgz");
                // A 300-byte file is enough for the download, which logs the file name and size. A
                // path that does not exist is refused with the invalid-file-name text.
                File.WriteAllBytes(file, new byte[300]);
                txnObj.TagsObj.RemoveTag(Element.Tag_1);
                pos.Engine.DeviceDownloadToPINPad(txnObj, file, false);
                Assert.Equal(TxnOutcome.Successful, Pos.Outcome(txnObj));
                Assert.Contains("Downloaded form.pgz (300 bytes)", pos.Log);

                PTxCoreException ex = Assert.Throws<PTxCoreException>(() => pos.Engine.DeviceDownloadToPINPad(txnObj, pos.In("missing.pgz"), false));
                Assert.StartsWith(Message.GetOperatorText(Message.OperatorMessageID.InvalidFileName), ex.Message);
            }
        }

        [Fact]
        public void DriverSettingsRoundTripAndMissingDriversAreRefused()
        {
            using (Pos pos = new Pos(true))
            {
                pos.Engine.DebugEvents.EnableLogging = true;
                // Settings set through PresentCard are read back through the static driver config
                // object for the driver type, with no engine call involved.
                pos.PresentCard("SerialNumber=RBA-7777", "Pin=9876");
                object card = TELNOVO.PaymentTransactionEngine.PTxEngine.GetPINPadDriverConfigObject(pos.Config.PINPad.PINPadDriverType);
                Assert.Equal("RBA-7777", card.GetType().GetProperty("SerialNumber").GetValue(card));
                Assert.Equal("9876", card.GetType().GetProperty("Pin").GetValue(card));

                // Host driver settings are addressed by driver type, merchant and terminal, and a
                // value stored with Set is returned by the next Get.
                object host = TELNOVO.PaymentTransactionEngine.PTxEngine.GetHostDriverConfigObject(pos.Config.Host.HostDriverType, pos.Config.Host.MerchantID, "T1");
                host.GetType().GetProperty("AcquirerName").SetValue(host, "TEST ACQUIRER");
                TELNOVO.PaymentTransactionEngine.PTxEngine.SetHostDriverConfigObject(pos.Config.Host.HostDriverType, pos.Config.Host.MerchantID, "T1", host);
                host = TELNOVO.PaymentTransactionEngine.PTxEngine.GetHostDriverConfigObject(pos.Config.Host.HostDriverType, pos.Config.Host.MerchantID, "T1");
                Assert.Equal("TEST ACQUIRER", host.GetType().GetProperty("AcquirerName").GetValue(host));

                // Switching to a host driver type with no driver behind it makes Open fail with
                // exactly the InvalidHostDriver text.
                pos.Config.Host.HostDriverType = TELNOVO.PaymentTransactionEngine.HostDrivers.PTxCoreHostDriverType.CredoraxAPI;
                PTxCoreException noHost = Assert.Throws<PTxCoreException>(() => pos.Engine.Open(pos.Config));
                Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.InvalidHostDriver), noHost.Message);
                // the transaction that failed to open no longer takes the POS's cancel
                pos.Engine.CancelPTxEngine();
                Assert.DoesNotContain("CANCEL", File.ReadAllText(pos.In("Traces/PINPad Trace.txt")));

                // An unknown PIN pad driver type is refused the same way, with its own message.
                pos.Config.PINPad.PINPadDriverType = TELNOVO.PaymentTransactionEngine.PINPadDrivers.PTxCorePINPadDriverType.IngenicoCPX8;
                PTxCoreException noPINPad = Assert.Throws<PTxCoreException>(() => pos.Engine.Open(pos.Config));
                Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_UnknownIPINPad), noPINPad.Message);
            }
        }

        [Fact]
        public void CancelEndsAWaitingCardRead()
        {
            using (Pos pos = new Pos(true))
            {
                // EntryMethod=None with a 30-second wait keeps the card read pending. The delayed
                // task calls cancel from another thread after about 300 ms.
                pos.PresentCard("EntryMethod=None", "CardWaitSeconds=30");
                PTxEngineTxnObject txnObj = pos.Open(TxnType.Sales, 1000);
                Task.Delay(300).ContinueWith(t => pos.Engine.CancelPTxEngine());
                Stopwatch watch = Stopwatch.StartNew();

                pos.Run(txnObj, pos.Engine.StartTransaction(txnObj));

                // Finishing well under 20 seconds shows the cancel cut the wait short rather than
                // the wait running out. The transaction ends with Cancel status and an operator
                // cancel, and nothing is stored or printed.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
                Assert.Equal((int)PTxCore.TxnStatus.Cancel, txnObj.TagsObj.GetIntValue(Element.Tag_2));
                Assert.Equal((int)TagsObject.CancelType.OperatorCancel, txnObj.TagsObj.GetIntValue(Element.Cancelled));
                Assert.Empty(pos.Batch);
                Assert.Empty(pos.Printed);
            }
        }

        [Fact]
        public void BatchApiAndLogFiles()
        {
            using (Pos pos = new Pos(true))
            {
                // Both logging switches are turned on so the event log and the host and PIN pad
                // traces are written to files under Traces.
                pos.Engine.Events.EnableLogging = true;
                pos.Engine.DebugEvents.EnableLogging = true;
                pos.PresentCard("EntryMethod=MagStripeSwipe");
                Guid first = pos.Sale(1000).TxnRecordObj.ID;
                pos.Sale(1100);

                // Count, lookup and both deletes use the same driver type, merchant and terminal
                // that Pos.Batch reads with.
                Assert.Equal(2, pos.Engine.GetBatchCount(pos.Config.Host.HostDriverType, pos.Config.Host.MerchantID, "T1"));
                Assert.Equal(1000, pos.Engine.GetTxnRecord(pos.Config.Host.HostDriverType, first).AuthAmount);
                pos.Engine.DeleteTxnRecord(pos.Config.Host.HostDriverType, first);
                Assert.Equal(1100, Assert.Single(pos.Batch).AuthAmount);
                pos.Engine.DeleteTxnBatch(pos.Config.Host.HostDriverType, pos.Config.Host.MerchantID, "T1");
                Assert.Empty(pos.Batch);

                Assert.Contains("Approved", File.ReadAllText(pos.In("Traces/EventLog.txt")));
                // Receipts are also written to an HTML file named after the driver type, the
                // terminal and the merchant.
                Assert.Contains("MERCHANT COPY", File.ReadAllText(pos.In("Printer/ChaseISO_T1_" + pos.Config.Host.MerchantID + ".html")));
                Assert.Contains("TX 0200", File.ReadAllText(pos.In("Traces/Host Trace.txt")));
                Assert.Contains("CARD MagStripeSwipe", File.ReadAllText(pos.In("Traces/PINPad Trace.txt")));
            }
        }
    }
}
