namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Error raised by the engine and its drivers; ErrorType names the original exception type.
    /// </summary>
    [Serializable]
    public class PTxCoreException : Exception
    {
        public string ErrorType { get; private set; }

        public PTxCoreException(string message) : base(message)
        {
            ErrorType = "";
        }

        public PTxCoreException(string message, string errorType) : base(message)
        {
            ErrorType = errorType;
        }
    }

    public static class PTxCoreProperties
    {
        public const string Name = "PTxEngine";
        public const string xmlCommentText = "TELNOVO Payment Transaction Engine";

        public static string LongName
        {
            get { return "TELNOVO Payment Transaction Engine " + Version; }
        }

        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public static DateTime ReleaseDate
        {
            get { return new DateTime(2026, 8, 1); }
        }

        /// <summary>
        /// Language of the operator texts; each transaction sets it from the merchant's language.
        /// </summary>
        public static PTxCore.Language SystemLanguage { get; set; } = PTxCore.Language.English;

        /// <summary>
        /// Whether the batch keeps PANs; store-and-forward records need them.
        /// </summary>
        public static bool AllowPanStorageInBatch { get; set; } = true;
    }

    public static class LanguageUtils
    {
        private static CultureInfo GetCulture(PTxCore.CurrencyCode currencyCode)
        {
            switch (currencyCode)
            {
                case PTxCore.CurrencyCode.CAD: return new CultureInfo("en-CA");
                case PTxCore.CurrencyCode.GBP: return new CultureInfo("en-GB");
                case PTxCore.CurrencyCode.EUR: return new CultureInfo("fr-FR");
                default: return new CultureInfo("en-US");
            }
        }

        /// <summary>
        /// Makes the calling thread format money in the currency.
        /// </summary>
        public static void SetThreadCurrency(PTxCore.CurrencyCode currencyCode)
        {
            CultureInfo culture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            culture.NumberFormat = GetCulture(currencyCode).NumberFormat;
            Thread.CurrentThread.CurrentCulture = culture;
        }

        /// <summary>
        /// An amount in cents as money text, "$12.34".
        /// </summary>
        public static string GetAmountString(int amount, PTxCore.CurrencyCode currencyCode)
        {
            return (amount / 100m).ToString("C", GetCulture(currencyCode));
        }
    }

    public static class TxnObjectExtensions
    {
        /// <summary>
        /// The enum value's Description attribute, or its name split into words.
        /// </summary>
        public static string ToDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            if (field == null)
                return value.ToString();
            DescriptionAttribute description = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description != null ? description.Description : Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }
    }

    public static class B2Utilities
    {
        /// <summary>
        /// Hex text to bytes; an odd last digit is dropped.
        /// </summary>
        public static byte[] StringToHexArray(string hex)
        {
            if (hex == null)
                return new byte[0];
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        public static string HexArrayToString(byte[] bytes, int offset, int length)
        {
            StringBuilder hex = new StringBuilder(length * 2);
            for (int i = offset; i < offset + length; i++)
                hex.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            return hex.ToString();
        }

        /// <summary>
        /// Bitwise AND of two hex values of the given bit length, as hex of that length;
        /// a short or missing value reads as zeros on the right.
        /// </summary>
        public static string BinaryAnd(string hex1, string hex2, int bitLength)
        {
            int digits = bitLength / 4;
            string a = (hex1 ?? "").PadRight(digits, '0').Substring(0, digits);
            string b = (hex2 ?? "").PadRight(digits, '0').Substring(0, digits);
            StringBuilder result = new StringBuilder(digits);
            for (int i = 0; i < digits; i++)
                result.Append((Convert.ToInt32(a.Substring(i, 1), 16) & Convert.ToInt32(b.Substring(i, 1), 16)).ToString("X", CultureInfo.InvariantCulture));
            return result.ToString();
        }
    }

    public static class PciDss
    {
        /// <summary>
        /// The PAN with all but its last four digits masked.
        /// </summary>
        public static string MaskPan(string pan)
        {
            if (string.IsNullOrEmpty(pan))
                return "";
            if (pan.Length <= 4)
                return pan;
            return new string('*', pan.Length - 4) + pan.Substring(pan.Length - 4);
        }
    }
}
