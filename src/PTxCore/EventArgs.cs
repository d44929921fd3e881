/*
 * Event argument types through which the engine and its drivers report to the POS and ask it for
 * data. Log and trace arguments are data contracts, so their members can be serialized; the other
 * types carry the settable fields the handler uses to answer. For a callback, the engine raises
 * the event and then reads the fields the handler set.
 */
namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// One event log line; it crosses the comms agent's WCF channel.
    /// </summary>
    [DataContract]
    public class EventLogArgs : EventArgs
    {
        /// <summary>
        /// The levels are listed as values of the enum, not in order of detail.
        /// </summary>
        public enum Level { LogFileOnly, Summary, Normal, Detailed, Minimum, Maximum, Debug }

        [DataMember] public Level EventLevel { get; set; }
        [DataMember] public string EventText { get; set; }
        [DataMember] public bool Error { get; set; }

        /// <summary>
        /// An entry made without an error flag counts as not an error.
        /// </summary>
        public EventLogArgs(Level eventLevel, string eventText) : this(eventLevel, eventText, false)
        {
        }

        public EventLogArgs(Level eventLevel, string eventText, bool error)
        {
            EventLevel = eventLevel;
            EventText = eventText;
            Error = error;
        }
    }

    /// <summary>
    /// Trace text of a device or host conversation; it crosses the comms agent's WCF channel.
    /// </summary>
    [DataContract]
    public class TraceEventArgs : EventArgs
    {
        public enum TraceModes { Disabled, Enabled }

        [DataMember] public string TraceText { get; set; }
        [DataMember] public TraceModes TraceMode { get; set; }

        public TraceEventArgs(string traceText, TraceModes traceMode)
        {
            TraceText = traceText;
            TraceMode = traceMode;
        }
    }

    /// <summary>
    /// Carries one tag and its value, held as text.
    /// </summary>
    public class UpdatedTagsEventArgs : EventArgs
    {
        public TagsObject.Element Tag { get; private set; }
        public string Value { get; private set; }

        public UpdatedTagsEventArgs(TagsObject.Element tag, string value)
        {
            Tag = tag;
            Value = value;
        }
    }

    public class PrinterEventArgs : EventArgs
    {
        public string Text { get; private set; }
        public PrinterBase.PrinterEventType EventType { get; private set; }

        public PrinterEventArgs(string text, PrinterBase.PrinterEventType eventType)
        {
            Text = text;
            EventType = eventType;
        }
    }

    /// <summary>
    /// The engine asks the POS for a tag's value; the handler sets TagData, or Cancel.
    /// </summary>
    public class EngineCallbackEventArgs : EventArgs
    {
        public TagsObject.Element TagRequired { get; private set; }
        public int MinDigits { get; private set; }
        public int MaxDigits { get; private set; }
        public string RegexValidate { get; private set; }
        public bool AllowEmptyEntry { get; private set; }
        /// <summary>
        /// Starts as the value passed to the constructor, so a handler that leaves it unchanged
        /// hands that value back.
        /// </summary>
        public string TagData { get; set; }
        /// <summary>
        /// False unless the handler sets it; the console sets it when its input ends.
        /// </summary>
        public bool Cancel { get; set; }

        public EngineCallbackEventArgs(TagsObject.Element tagRequired, int minDigits, int maxDigits, string regexValidate, bool allowEmptyEntry, string tagData)
        {
            TagRequired = tagRequired;
            MinDigits = minDigits;
            MaxDigits = maxDigits;
            RegexValidate = regexValidate;
            AllowEmptyEntry = allowEmptyEntry;
            TagData = tagData;
        }
    }
}

namespace TELNOVO.PaymentTransactionEngine.HostDrivers
{
    using System;

    /// <summary>
    /// A host driver asks the POS a question; the handler sets Response.
    /// </summary>
    public class HostDriverCallbackEventArgs : EventArgs
    {
        public string Callback { get; private set; }
        public string Response { get; set; }

        public HostDriverCallbackEventArgs(string callback)
        {
            Callback = callback;
            // Starts empty, so a question the handler does not answer reads as "" rather than
            // null.
            Response = "";
        }
    }
}
