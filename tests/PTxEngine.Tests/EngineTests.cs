/*
 * Checks engine calls that need no card: the statistics file a new engine writes, then reads back,
 * prints and resets, and an empty batch whose database file appears on first use. It also checks
 * that an unknown record and device calls without a PIN pad are refused, and that a tip prompt
 * adds the tip to the amount. Each test uses Pos without drivers, so it gets a fresh temporary
 * folder, merchant M1 and terminal T1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers;
using Xunit;

namespace PTxEngine.Tests
{
    public class EngineTests
    {
        [Fact]
        public void NewEngineWritesStatisticsFile()
        {
            using (Pos pos = new Pos())
                Assert.Contains("<PTxEngineStats", File.ReadAllText(pos.In("Traces/PTxEngineStats.xml")));
        }

        [Fact]
        public void GetStatisticsReturnsEveryFieldAndPrintsReport()
        {
            using (Pos pos = new Pos())
            {
                Dictionary<string, int> stats = pos.Engine.GetStatistics(pos.Config, true);

                // A fresh engine reports ten fields, all starting at zero as the one checked
                // shows. Passing true also prints exactly one report, which carries the merchant
                // name Pos sets.
                Assert.Equal(10, stats.Count);
                Assert.Equal(0, stats["EmvTechnicalFallback"]);
                string report = Assert.Single(pos.Printed);
                Assert.Contains("Statistics", report);
                Assert.Contains("MsrSwipeSuccess", report);
                Assert.Contains("Corner Store", report);
            }
        }

        [Fact]
        public void StatisticsAreReadBackAndResetForTheNextEngine()
        {
            using (Pos pos = new Pos())
            {
                string file = pos.In("Traces/PTxEngineStats.xml");
                // Setting one counter to 3 in the XML shows that a second engine built on the same
                // folder takes its counts from this file.
                File.WriteAllText(file, File.ReadAllText(file).Replace(@"<Stat Field=""MsrSwipeSuccess"">0</Stat>", @"<Stat Field=""MsrSwipeSuccess"">3</Stat>"));
                Assert.Equal(3, new TELNOVO.PaymentTransactionEngine.PTxEngine(pos.Folder).GetStatistics(pos.Config, false)["MsrSwipeSuccess"]);

                // The reset on the first engine writes zeros back to the file, and the next engine
                // reads those.
                pos.Engine.ResetStatistics();

                Assert.Equal(0, new TELNOVO.PaymentTransactionEngine.PTxEngine(pos.Folder).GetStatistics(pos.Config, false)["MsrSwipeSuccess"]);
            }
        }

        [Fact]
        public void FreshBatchIsEmptyAndItsDatabaseIsCreated()
        {
            using (Pos pos = new Pos())
            {
                Assert.Equal(0, pos.Engine.GetBatchCount(PTxCoreHostDriverType.ChaseISO, "M1", "T1"));
                // Asking for the count is enough to create the batch database, named after the
                // host driver type under Database in the working folder.
                Assert.True(File.Exists(pos.In("Database/ChaseISO_txnBatch.sdf")));
                Assert.Empty(pos.Engine.GetTxnBatch(PTxCoreHostDriverType.ChaseISO, "M1", "T1"));
            }
        }

        [Fact]
        public void UnknownTxnRecordIsRefused()
        {
            using (Pos pos = new Pos())
            {
                PTxCoreException ex = Assert.Throws<PTxCoreException>(() => pos.Engine.GetTxnRecord(PTxCoreHostDriverType.ChaseISO, Guid.NewGuid()));
                Assert.Contains(Message.GetOperatorText(Message.OperatorMessageID.SafTxnNotFound), ex.Message);
            }
        }

        [Fact]
        public void DeviceCallWithoutPINPadIsRefused()
        {
            using (Pos pos = new Pos())
            {
                PTxEngineTxnObject txnObj = pos.Engine.Open(pos.Config);

                PTxCoreException ex = Assert.Throws<PTxCoreException>(() => pos.Engine.DeviceGetSerialNumber(txnObj));
                // No PIN pad driver type is set in this config, so the device call is refused with
                // exactly the PinPadNotSet text.
                Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.PinPadNotSet), ex.Message);
            }
        }

        [Fact]
        public void TipIsPromptedAddedToTheAmountAndValidated()
        {
            using (Pos pos = new Pos())
            {
                pos.Config.Terminal.EnableTipPrompt = true;
                PTxEngineTxnObject txnObj = pos.Engine.Open(pos.Config);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.Sales);
                txnObj.TagsObj.SetIntValue(TagsObject.Element.Tag_5, 1000);
                // The queued answer fills the Tag_7 prompt: 150 is added to the 1000 in Tag_5,
                // giving 1150, while Tag_9 keeps the 1000 from before the tip.
                pos.Answers.Enqueue("150");

                Assert.Equal(PTxEngineStateCode.PromptForCardEntry, pos.Engine.StartTransaction(txnObj));
                Assert.Equal(TagsObject.Element.Tag_7, Assert.Single(pos.Asked));
                Assert.Equal(1150, txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_5));
                Assert.Equal(1000, txnObj.TagsObj.GetIntValue(TagsObject.Element.Tag_9));

                // Removing Tag_7 makes the next start ask again. An answer with a decimal point is
                // refused with the invalid-card-data text rather than being added.
                txnObj.TagsObj.RemoveTag(TagsObject.Element.Tag_7);
                pos.Answers.Enqueue("1.50");
                PTxCoreException ex = Assert.Throws<PTxCoreException>(() => pos.Engine.StartTransaction(txnObj));
                Assert.Contains(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_InvalidCardData), ex.Message);
            }
        }
    }
}
