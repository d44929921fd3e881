/*
 * Holds one terminal's settings as plain objects with defaults. They are grouped into host,
 * merchant, terminal, EMV, contactless, PIN pad and comms-agent sections, plus the BIN table. Card
 * logic finds a PAN's BIN range by index through GetBinRange or its brand and card-type variants,
 * then reads that entry's brand, card type and check switches; PTxCore.SetTxnClass and
 * SetCardBrand work this way. The AID lists are searched by prefix through RetrieveAid.
 */
namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Collections.Generic;
    using TELNOVO.PaymentTransactionEngine.HostDrivers;
    using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

    /// <summary>
    /// Configuration of one terminal, built by the POS in code. Every setting has a default.
    /// </summary>
    public class PTxCoreConfig
    {
        /// <summary>
        /// Every section is created up front, so reading configObj.Terminal and the like meets null
        /// only if the POS assigns null.
        /// </summary>
        public PTxCoreConfigHost Host { get; set; } = new PTxCoreConfigHost();
        public PTxCoreConfigMerchant Merchant { get; set; } = new PTxCoreConfigMerchant();
        public PTxCoreConfigTerminal Terminal { get; set; } = new PTxCoreConfigTerminal();
        public PTxCoreConfigEMV EMV { get; set; } = new PTxCoreConfigEMV();
        public PTxCoreConfigContactless Contactless { get; set; } = new PTxCoreConfigContactless();
        public PTxCoreConfigPINPad PINPad { get; set; } = new PTxCoreConfigPINPad();
        public PTxCoreConfigCommsAgent CommsAgent { get; set; } = new PTxCoreConfigCommsAgent();

        /// <summary>
        /// Searched in list order and the first match wins, so a narrower range must come before a
        /// wider one covering the same digits. Every default entry keeps CardType Credit, and the
        /// MasterCard entries keep the 16-digit length defaults.
        /// </summary>
        public List<PTxCoreConfigBinRange> BinTable { get; set; } = new List<PTxCoreConfigBinRange>
        {
            new PTxCoreConfigBinRange { PanLow = "4", PanHigh = "4", CardBrand = PTxCore.CardBrand.VISA, MinPANLength = 13, MaxPANLength = 19 },
            new PTxCoreConfigBinRange { PanLow = "51", PanHigh = "55", CardBrand = PTxCore.CardBrand.MasterCard },
            new PTxCoreConfigBinRange { PanLow = "2221", PanHigh = "2720", CardBrand = PTxCore.CardBrand.MasterCard },
            new PTxCoreConfigBinRange { PanLow = "34", PanHigh = "34", CardBrand = PTxCore.CardBrand.AmericanExpress, MinPANLength = 15, MaxPANLength = 15 },
            new PTxCoreConfigBinRange { PanLow = "37", PanHigh = "37", CardBrand = PTxCore.CardBrand.AmericanExpress, MinPANLength = 15, MaxPANLength = 15 },
        };

        /// <summary>
        /// Index of the first BIN range holding the PAN, or -1.
        /// </summary>
        public int GetBinRange(string pan)
        {
            // Example: for a PAN starting 5412, the default table misses "4", then the "51"–"55"
            // entry compares prefix "54", matches, and index 1 is returned.
            return BinTable.FindIndex(range => range.Contains(pan));
        }

        public int GetBinRangeByCardBrand(string pan, PTxCore.CardBrand cardBrand)
        {
            return BinTable.FindIndex(range => range.CardBrand == cardBrand && range.Contains(pan));
        }

        /// <summary>
        /// Used by PTxCore.SetTxnClass to look for another range of the same PAN carrying the
        /// requested class when the first match has a different one.
        /// </summary>
        public int GetBinRangeByCardType(string pan, PTxCore.TxnClass cardType)
        {
            return BinTable.FindIndex(range => range.CardType == cardType && range.Contains(pan));
        }
    }

    public class PTxCoreConfigHost
    {
        public PTxCoreHostDriverType HostDriverType { get; set; } = PTxCoreHostDriverType.None;
        public string MerchantID { get; set; } = "";
        public string TerminalID { get; set; } = "";
        /// <summary>
        /// The default of 10000 cents is 100.00 in the merchant's currency.
        /// </summary>
        public int StandinFloorLimit { get; set; } = 10000;     // in cents
    }

    public class PTxCoreConfigMerchant
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public PTxCore.Language Language { get; set; } = PTxCore.Language.English;
        public PTxCore.CurrencyCode CurrencyCode { get; set; } = PTxCore.CurrencyCode.USD;
        public PTxCore.CountryCode CountryCode { get; set; } = PTxCore.CountryCode.US;
    }

    public class PTxCoreConfigTerminal
    {
        public bool EnableBranchTerminal { get; set; }
        public PTxCore.E2EEMode E2EEMode { get; set; } = PTxCore.E2EEMode.None;
        public bool EnableAVSCheck { get; set; }
        public bool EnableCVVCheck { get; set; }
        public bool EnableTipPrompt { get; set; }
        /// <summary>
        /// Defaults to 0, so PTxCore.IsSignatureOverrideAllowed passes only an amount of 0 or an
        /// unset amount, which reads as -1.
        /// </summary>
        public int NoSignatureLimit { get; set; }               // in cents
    }

    public class PTxCoreConfigEMV
    {
        public bool EnableEMV { get; set; } = true;
        public bool EnableQuickChip { get; set; }
        public string StandinTvrMask { get; set; } = "FCFC00F800";     // TVR bits that refuse a stand-in
        public string StandinTsiMask { get; set; } = "8000";           // TSI bits that must be set for a stand-in

        // VISA, MasterCard, American Express
        public List<PTxCoreConfigAid> Aids { get; set; } = new List<PTxCoreConfigAid>
        {
            new PTxCoreConfigAid { Aid = "A0000000031010" },
            new PTxCoreConfigAid { Aid = "A0000000041010" },
            new PTxCoreConfigAid { Aid = "A00000002501" },
        };

        /// <summary>
        /// Matches when the card's AID begins with a configured AID, ignoring case, so a longer
        /// card AID still finds its entry. The first such entry in list order wins, and a null or
        /// empty aid returns null.
        /// </summary>
        public PTxCoreConfigAid RetrieveAid(string aid)
        {
            return Aids.Find(x => !string.IsNullOrEmpty(aid) && aid.StartsWith(x.Aid, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class PTxCoreConfigContactless
    {
        // VISA, MasterCard
        public List<PTxCoreConfigContactlessAid> Aids { get; set; } = new List<PTxCoreConfigContactlessAid>
        {
            new PTxCoreConfigContactlessAid { Aid = "A0000000031010" },
            new PTxCoreConfigContactlessAid { Aid = "A0000000041010" },
        };

        public PTxCoreConfigContactlessAid RetrieveAid(string aid)
        {
            // Same prefix rule as the contact list, applied to the contactless AIDs only.
            return Aids.Find(x => !string.IsNullOrEmpty(aid) && aid.StartsWith(x.Aid, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class PTxCoreConfigAid
    {
        public string Aid { get; set; } = "";
        public bool EnablePanExpiryValidation { get; set; } = true;
    }

    public class PTxCoreConfigContactlessAid
    {
        public string Aid { get; set; } = "";
    }

    public class PTxCoreConfigPINPad
    {
        public PTxCorePINPadDriverType PINPadDriverType { get; set; } = PTxCorePINPadDriverType.None;
    }

    public class PTxCoreConfigCommsAgent
    {
        public bool EnableCommsAgent { get; set; }
        public string IPAddress { get; set; } = "127.0.0.1";
        public int IPPort { get; set; } = 8201;
    }

    /// <summary>
    /// One BIN table entry: the PANs whose leading digits fall between PanLow and PanHigh.
    /// </summary>
    public class PTxCoreConfigBinRange
    {
        public string PanLow { get; set; } = "";
        public string PanHigh { get; set; } = "";
        public PTxCore.CardBrand CardBrand { get; set; } = PTxCore.CardBrand.None;
        public PTxCore.TxnClass CardType { get; set; } = PTxCore.TxnClass.Credit;
        public int MinPANLength { get; set; } = 16;
        public int MaxPANLength { get; set; } = 16;
        public bool EnableMod10Check { get; set; } = true;
        public bool EnableExpiryDateCheck { get; set; } = true;
        public bool EnableAVSCheck { get; set; } = true;
        public bool EnableCVVCheck { get; set; } = true;
        public bool EnableServiceCodeCheck { get; set; } = true;

        /// <summary>
        /// The PAN prefix taken has PanLow's length and PanHigh is compared with that same prefix,
        /// so PanHigh needs as many digits as PanLow. For equal-length digit strings, ordinal order
        /// equals numeric order. Example: a PAN starting 2300 against "2221"–"2720" gives "2300",
        /// which lies between both. MinPANLength and MaxPANLength are not checked here.
        /// </summary>
        public bool Contains(string pan)
        {
            // An empty PanLow would match every PAN, and a PAN shorter than PanLow has no prefix
            // to cut, so both cases are rejected first.
            if (string.IsNullOrEmpty(pan) || pan.Length < PanLow.Length || PanLow.Length == 0)
                return false;
            string prefix = pan.Substring(0, PanLow.Length);
            return string.CompareOrdinal(prefix, PanLow) >= 0 && string.CompareOrdinal(prefix, PanHigh) <= 0;
        }
    }
}
