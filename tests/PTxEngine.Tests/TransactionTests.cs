using System;
using System.Linq;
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

                PTxEngineTxnObject sale = pos.Sale(1250);

                Assert.Equal(TxnOutcome.Approved, Pos.Outcome(sale));
                Assert.Equal("00", sale.TagsObj.GetStringValue(Element.Tag_138));
                Assert.Equal(6, sale.TagsObj.GetStringValue(Element.Tag_137).Length);
                Assert.Equal(2, pos.Printed.Count);
                Assert.Contains("MERCHANT COPY", pos.Printed[0]);
                Assert.Contains("CARDHOLDER COPY", pos.Printed[1]);
                Assert.Contains("************1111", pos.Printed[1]);
                Assert.Contains(sale.TagsObj.GetStringValue(Element.Tag_137), pos.Printed[1]);
                TxnRecord record = Assert.Single(pos.Batch);
                Assert.Equal(sale.TxnRecordObj.ID, record.ID);
                Assert.Equal(1250, record.AuthAmount);
                Assert.Equal(1, pos.Engine.GetStatistics(pos.Config, false)["MsrSwipeSuccess"]);

                PTxEngineTxnObject declined = pos.Sale(1205);

                Assert.Equal(TxnOutcome.Declined, Pos.Outcome(declined));
                Assert.Single(pos.Batch);
                Assert.Contains("Declined", pos.Printed.Last());
            }
        }
    }
}
