/*
 * Tests static rules of the core on their own, with no engine or working folder. It covers the
 * Luhn check, yyMM expiry dates, and lookup in the BIN table with the class and brand it sets. It
 * also covers the cryptogram-type bits, PAN masking, the AND of hex strings and which tags survive
 * ResetTransactionTags.
 */
using System;
using System.Globalization;
using TELNOVO.PaymentTransactionEngine;
using Xunit;

namespace PTxEngine.Tests
{
    public class RulesTests
    {
        [Fact]
        public void LuhnAndExpiryChecks()
        {
            Assert.True(PTxCore.Mod10Check("4111111111111111"));
            Assert.False(PTxCore.Mod10Check("4111111111111112"));
            // A non-digit makes the check return false rather than throw.
            Assert.False(PTxCore.Mod10Check("41111111111x1111"));

            DateTime now = DateTime.Now;
            // The current month still counts as unexpired and last month does not. 3013 is refused
            // because 13 is not a month.
            Assert.True(PTxCore.ExpiryDateCheck(now.ToString("yyMM", CultureInfo.InvariantCulture)));
            Assert.False(PTxCore.ExpiryDateCheck(now.AddMonths(-1).ToString("yyMM", CultureInfo.InvariantCulture)));
            Assert.False(PTxCore.ExpiryDateCheck("3013"));
        }

        [Fact]
        public void BinRangesSetBrandAndClass()
        {
            PTxCoreConfig config = new PTxCoreConfig();
            // A Cash range is appended to the default table. The lookups return the index of the
            // matching range, or -1 when none matches.
            config.BinTable.Add(new PTxCoreConfigBinRange { PanLow = "4500", PanHigh = "4599", CardBrand = PTxCore.CardBrand.VISADebit, CardType = PTxCore.TxnClass.Cash });

            Assert.Equal(1, config.GetBinRange("5412345678901234"));
            Assert.Equal(2, config.GetBinRange("2500000000000000"));
            Assert.Equal(-1, config.GetBinRange("6011000000000000"));
            // 4520… also matches an earlier range, which is why SetTxnClass below gives Credit and
            // Visa. Searching by the Cash class reaches the appended range at index 5.
            Assert.Equal(5, config.GetBinRangeByCardType("4520000000000000", PTxCore.TxnClass.Cash));
            Assert.Equal(-1, config.GetBinRangeByCardBrand("4111111111111111", PTxCore.CardBrand.MasterCard));

            TagsObject tags = new TagsObject();
            tags.SetStringValue(TagsObject.Element.Tag_90, "4520000000000000");
            Assert.True(PTxCore.SetTxnClass(config, tags));
            Assert.Equal((int)PTxCore.TxnClass.Credit, tags.GetIntValue(TagsObject.Element.Tag_3));
            Assert.Equal(PTxCore.CardBrand.VISA, PTxCore.SetCardBrand(config, tags));

            // Once Tag_3 is set, SetTxnClass checks that class against the PAN's ranges: Debit
            // matches none and returns false, while Cash matches the appended range.
            tags.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Debit);
            Assert.False(PTxCore.SetTxnClass(config, tags));
            tags.SetIntValue(TagsObject.Element.Tag_3, (int)PTxCore.TxnClass.Cash);
            Assert.True(PTxCore.SetTxnClass(config, tags));

            tags.SetStringValue(TagsObject.Element.Tag_90, "6011000000000000");
            // A PAN outside every range gets brand None, and that value is also written to Tag_11.
            Assert.Equal(PTxCore.CardBrand.None, PTxCore.SetCardBrand(config, tags));
            Assert.Equal((int)PTxCore.CardBrand.None, tags.GetIntValue(TagsObject.Element.Tag_11));
        }

        [Fact]
        public void CryptogramTypeIsTheTopTwoBits()
        {
            // Only the top two bits of the first byte are kept, so 0x41 masked with 0xC0 gives
            // 0x40. An empty string gives -1.
            Assert.Equal(0x00, PTxCore.GetCryptogramType("00"));
            Assert.Equal(0x40, PTxCore.GetCryptogramType("41"));
            Assert.Equal(0x80, PTxCore.GetCryptogramType("80"));
            Assert.Equal(-1, PTxCore.GetCryptogramType(""));
        }

        [Fact]
        public void PanIsMaskedToItsLastFourDigits()
        {
            // All but the last four digits become asterisks, and an empty PAN stays empty.
            Assert.Equal("************1111", PciDss.MaskPan("4111111111111111"));
            Assert.Equal("", PciDss.MaskPan(""));
        }

        [Fact]
        public void BinaryAndOfHexValues()
        {
            // The result keeps the length of the first operand. 8000 AND 7800 is 0000, and 8000
            // AND F800 is 8000. In the last case E8 acts as E800 against 8000, so short operands
            // line up from the left.
            Assert.Equal("0000000000", B2Utilities.BinaryAnd("0000008000", "FCFC007800", 40));
            Assert.Equal("0000008000", B2Utilities.BinaryAnd("0000008000", "FCFC00F800", 40));
            Assert.Equal("8000", B2Utilities.BinaryAnd("E8", "8000", 16));
        }

        [Fact]
        public void ResetTransactionTagsKeepsTheSetupAndFallback()
        {
            TagsObject tags = new TagsObject();
            tags.SetIntValue(TagsObject.Element.Tag_4, (int)PTxCore.TxnType.Sales);
            tags.SetIntValue(TagsObject.Element.Tag_5, 1000);
            tags.SetIntValue(TagsObject.Element.Tag_14, (int)PTxCore.Fallback.TechnicalFallbackSwipe);
            tags.SetStringValue(TagsObject.Element.Tag_90, "4111111111111111");
            tags.SetIntValue(TagsObject.Element.Tag_10, (int)PTxCore.CardEntryMethod.MagStripeSwipe);
            tags.SetBoolValue(TagsObject.Element.Tag_23, true);

            // The reset keeps the type, amount and fallback tags and clears the card tags: strings
            // become empty, ints become -1 and bools become false.
            tags.ResetTransactionTags();

            Assert.Equal(1000, tags.GetIntValue(TagsObject.Element.Tag_5));
            Assert.Equal((int)PTxCore.TxnType.Sales, tags.GetIntValue(TagsObject.Element.Tag_4));
            Assert.Equal((int)PTxCore.Fallback.TechnicalFallbackSwipe, tags.GetIntValue(TagsObject.Element.Tag_14));
            Assert.Equal("", tags.GetStringValue(TagsObject.Element.Tag_90));
            Assert.Equal(-1, tags.GetIntValue(TagsObject.Element.Tag_10));
            Assert.False(tags.GetBoolValue(TagsObject.Element.Tag_23));
        }
    }
}
