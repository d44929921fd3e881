/*
 * Carries the engine's outward notices to subscribers as public events: event log lines, POS
 * display text, callbacks asking for missing data, host driver callbacks and printer output. Event
 * log and printer text are also written to files. Each of those files needs its Start call before
 * anything reaches disk, since an empty file name makes writes return early. EnableLogging gates
 * all file work, and one lock is shared by both files so concurrent writers do not interleave.
 * TriggerCallbackEvent alone feeds data back: it asks a subscriber for a tag value, validates it
 * and stores it in the transaction's tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using TELNOVO.PaymentTransactionEngine.HostDrivers;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// TELNOVO POS Transaction engine events API
    /// </summary>
    public class PTxEngineEvents
    {
        /// <summary>
        /// Checked by every file write and by the Validate methods, but not when events are raised,
        /// so subscribers are notified whether or not logging is on.
        /// </summary>
        public bool EnableLogging
        {
            get
            {
                return _enableLogging;
            }
            set
            {
                _enableLogging = value;
            }
        }

        #region Events API
        /// <summary>
        /// EventLogEvent, PosDisplayEvent, HostDriverCallbackEvent and PrinterEvent may have no
        /// subscribers. EngineCallbackEvent must have one whenever TriggerCallbackEvent runs.
        /// </summary>
        public event EventHandler<EventLogArgs> EventLogEvent;
        public event EventHandler<PosDisplayEventArgs> PosDisplayEvent;
        public event EventHandler<EngineCallbackEventArgs> EngineCallbackEvent;
        public event EventHandler<HostDriverCallbackEventArgs> HostDriverCallbackEvent;
        public event EventHandler<PrinterEventArgs> PrinterEvent;
        #endregion

        #region Private data
        private bool _enableLogging = false;
        private string _eventLogFolder;
        private string _eventLogFileName = "";
        private string _printerTraceFolder;
        private string _printerTraceFileName = "";
        /// <summary>
        /// Shared by event log and printer writes, so only one of the two files is written at a
        /// time.
        /// </summary>
        readonly object eventLock = new object();
        /// <summary>
        /// 1,048,576 bytes. Files are rotated only at Start time, and only when strictly larger
        /// than this.
        /// </summary>
        private const int MaxTraceFileSize = 1024 * 1024;   // Trace file size, attempt to keep <= this

        #endregion

        #region Constructor

        /// <summary>
        /// Folders are prefixed to file names by concatenation, so they need a trailing separator.
        /// </summary>
        internal PTxEngineEvents(string eventLogFolder, string printerTraceFolder)
        {
            _eventLogFolder = eventLogFolder;
            _printerTraceFolder = printerTraceFolder;
        }

        #endregion

        #region Event Logging API

        internal void StartEventLog(string fileName, string eventLogTitle)
        {
            _eventLogFileName = _eventLogFolder + fileName;

            // Does nothing when logging is off, so the name is set but no folder or file is
            // prepared.
            ValidateEventLogFile(_eventLogFileName);

            // Write to the log file, and the Event log
            WriteToEventLog(EventLogArgs.Level.LogFileOnly, Environment.NewLine +
                                                 _eventLogFileName + "\t\t" + "Version " +
                                                 PTxCoreProperties.Version + "\t\t" +
                                                 String.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now));

            // Doubled braces are literal braces in String.Format, giving lines such as
            // "14:03:07.125 {StartLog}". InvariantCulture keeps the time separator a colon
            // whatever the local culture.
            WriteToEventLog(EventLogArgs.Level.LogFileOnly, String.Format(CultureInfo.InvariantCulture,
                                "{0:HH:mm:ss.fff} {{StartLog}}", DateTime.Now));

            // Unlike the two lines above, this goes through TriggerEventLog, so subscribers
            // receive the title as well as the file.
            TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.LogFileOnly, eventLogTitle, false));
        }

        /// <summary>
        /// Writes only to the file and raises no event, so subscribers never see the end marker.
        /// </summary>
        internal void EndEventLog()
        {
            // Insert {EndLog} into log file to indicate normal shutdown
            WriteToEventLog(EventLogArgs.Level.LogFileOnly, String.Format(CultureInfo.InvariantCulture,
                                "{0:HH:mm:ss.fff} {{EndLog}}",
                                DateTime.Now));
        }

        internal void TriggerEventLog(object sender, EventLogArgs e)
        {
            // File first, then subscribers. A file failure throws before the event is raised.
            WriteToEventLog(e.EventLevel, e.EventText);

            try
            {
                if (EventLogEvent != null) EventLogEvent(this, e);
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_EventLogHandlerRaiseEvent) + ": " + ex.Message,
                                           ex.GetType().Name);
            }
        }
        #endregion 

        #region POS Display API

        internal void TriggerPosDisplayEvent(string text)
        {
            try
            {
                // Nothing is written to disk. With no subscriber, the text is dropped.
                if (PosDisplayEvent != null) PosDisplayEvent(this, new PosDisplayEventArgs(text));
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_PosDisplayEventHandlerRaiseEvent) + ": " + ex.Message,
                                           ex.GetType().Name);
            }
        }

        #endregion 

        #region Inter-engine callback API

        /// <summary>
        /// Returns true after storing the subscriber's value and false when the subscriber cancels;
        /// every other outcome is an exception. minDigits and maxDigits are only handed to the
        /// subscriber in the event args, while this method itself checks emptiness and the regex.
        /// </summary>
        internal bool TriggerCallbackEvent(PTxEngineTxnObject txnObj, TagsObject.Element tagRequired, int minDigits, int maxDigits, string regexValidate, bool allowEmptyEntry)
        {
            try
            {
                // Logged at Minimum level, so the file line starts with one tab and "+ ".
                TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Minimum, "PTxEngine Callback: " + tagRequired));

                // This exception is rewrapped by the catch below, so its text arrives prefixed
                // with the callback error message.
                if (EngineCallbackEvent == null)
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_CallbackEventIsNull));

                // The tag's current value goes into the args, so the subscriber starts from
                // whatever the transaction already holds.
                EngineCallbackEventArgs e = new EngineCallbackEventArgs(tagRequired, minDigits, maxDigits, regexValidate, allowEmptyEntry,
                                                                        txnObj.TagsObj.GetStringValue(tagRequired));
                EngineCallbackEvent(this, e);

                // Document cancel user request upto L2 and L1
                if (e.Cancel)
                {
                    // The cancel path records status 2 in the transaction tags and returns false
                    // without storing the TagData.
                    txnObj.TagsObj.SetIntValue(TagsObject.Element.TERMINAL_STATUS, 2);
                    return false;
                }

                // Enforce Empty entry not allowed
                if (!e.AllowEmptyEntry && (e.TagData == null || e.TagData.Length == 0))
                {
                    // Uses e.AllowEmptyEntry as the subscriber left it, while the regex check
                    // below uses the original regexValidate argument.
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_InvalidCardData));
                }

                // Enforce RegEx validation where specified
                if ((e.TagData != null && e.TagData.Length > 0) && (regexValidate != null && regexValidate.Length > 0) &&
                    !Regex.IsMatch(e.TagData, regexValidate))
                {
                    // Regex.IsMatch succeeds on a match anywhere in the text unless the pattern is
                    // anchored. For example, [0-9]+ accepts "12a", but ^[0-9]+$ rejects it and
                    // this throws. An empty value skips the regex, so it passes only when empty
                    // entry is allowed.
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_InvalidCardData));
                }

                // Stored under e.TagRequired, so the tag written is whatever the args carry after
                // the handler ran.
                txnObj.TagsObj.SetStringValue(e.TagRequired, e.TagData);
                return true;
            }
            catch (Exception ex)
            {
                // Also catches the PTxCoreExceptions thrown above, so their text gains the
                // callback prefix and the type name passed on is PTxCoreException.
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_EngineCallbackEventHandlerRaiseEvent) + ": " + ex.Message,
                                           ex.GetType().Name);
            }
        }

        #endregion

        #region Host Driver Calback API

        internal void TriggerHostDriverCallbackEvent(object sender, HostDriverCallbackEventArgs e)
        {
            try
            {
                // The log line is written only when there is a subscriber, so unsubscribed host
                // callbacks leave no trace in the log.
                if (HostDriverCallbackEvent != null)
                {
                    TriggerEventLog(this, new EventLogArgs(EventLogArgs.Level.Minimum, "PTxEngine Host Callback: " + e.Callback));
                    HostDriverCallbackEvent(this, e);
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_HostDriverCallbackHandlerRaiseEvent) + ": " + ex.Message,
                                            ex.GetType().Name);
            }
        }

        #endregion

        #region Printer Trace API

        internal void StartPrinterTrace(string fileName)
        {
            _printerTraceFileName = _printerTraceFolder + fileName;
            ValidatePrinterFile(_printerTraceFileName);

            // The header is an HTML fragment ending in </html>. DateTime.Now is formatted with the
            // current culture's default pattern.
            WriteToPrinterFile("<p><br />" + _printerTraceFileName + "<br />" +
                                                 "Version " + PTxCoreProperties.Version + "<br />" +
                                                 DateTime.Now + "</p></html>");
        }

        internal void TriggerPrinterEvent(object sender, PrinterEventArgs e)
        {
            // Printer text goes to the file before subscribers see it, so a write error keeps the
            // event from being raised.
            WriteToPrinterFile(e.Text);

            try
            {
                if (PrinterEvent != null)
                    PrinterEvent(this, e);
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_PrinterHandlerRaiseEvent) + ": " + ex.Message,
                                           ex.GetType().Name);
            }
        }
        #endregion

        #region File management

        private void WriteToEventLog(EventLogArgs.Level level, string eventText)
        {
            // All events are serialized to ensure threads don't interleave our logs
            lock (eventLock)
            {
                // Returns quietly when logging is off or the log has not been started, so earlier
                // events never reach the file.
                if ((!EnableLogging) ||
                    (_eventLogFileName == null) ||
                    (_eventLogFileName.Length == 0) ||
                    (eventText == null))
                    return;

                try
                {
                    // Open for Append, then Dispose/close
                    using (TextWriter stream = new StreamWriter(_eventLogFileName, true))
                    {
                        // WriteLine adds the line break after the indented text.
                        stream.WriteLine(FormatEventLogText(level, eventText));
                    }
                }
                catch (Exception ex)
                {
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_EventLogHandlerWriteToFile) + ": " +
                                                ex.Message,
                                                ex.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Writes all lines in one open and under one lock, so another thread cannot insert lines
        /// between them.
        /// </summary>
        private void WriteToEventLog(EventLogArgs.Level level, List<string> eventTextLines)
        {
            // All events are serialized to ensure threads don't interleave our logs
            lock (eventLock)
            {
                if ((!EnableLogging) ||
                    (_eventLogFileName == null) ||
                    (_eventLogFileName.Length == 0) ||
                    (eventTextLines == null))
                    return;

                try
                {
                    // Open for Append, then Dispose/close
                    using (TextWriter stream = new StreamWriter(_eventLogFileName, true))
                    {
                        // A null entry is still written: it yields an empty line at LogFileOnly
                        // level, or just the indent and "+ " at other levels.
                        foreach (string eventText in eventTextLines)
                            stream.WriteLine(FormatEventLogText(level, eventText));
                    }
                }
                catch (Exception ex)
                {
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_EventLogHandlerWriteToFile) + ": " +
                                                ex.Message,
                                                ex.GetType().Name);
                }
            }
        }

        private string FormatEventLogText(EventLogArgs.Level level, string eventText)
        {
            // Indentation grows with detail: Minimum gets one tab, Maximum two and Debug three,
            // each followed by "+ ". For example, Maximum with "Sent" gives "\t\t+ Sent".
            switch (level)
            {
                // Any unlisted level falls through to LogFileOnly and is written unindented.
                default:
                case EventLogArgs.Level.LogFileOnly:
                    return eventText;

                case EventLogArgs.Level.Minimum:
                    return "\t+ " + eventText;

                case EventLogArgs.Level.Maximum:
                    return "\t\t+ " + eventText;

                case EventLogArgs.Level.Debug:
                    return "\t\t\t+ " + eventText;
            }
        }

        private void WriteToPrinterFile(string printerText)
        {
            // All events are serialized to ensure threads don't interleave our logs
            lock (eventLock)
            {
                if ((!EnableLogging) ||
                    (_printerTraceFileName == null) ||
                    (_printerTraceFileName.Length == 0) ||
                    (printerText == null))
                    return;

                try
                {
                    // Open for Append, then Dispose/close
                    using (StreamWriter stream = new StreamWriter(_printerTraceFileName, true))
                    {
                        // Write rather than WriteLine, because printer text carries its own markup
                        // and breaks.
                        stream.Write(printerText);
                    }
                }
                catch (Exception ex)
                {
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_PrinterHandlerWriteToFile) +
                                                ": " + _printerTraceFileName + ": " + ex.Message,
                                                ex.GetType().Name);
                }
            }
        }

        private void ValidateEventLogFile(string fileName)
        {
            // With logging off, there is no folder or file work at all.
            if (!EnableLogging) return;
            
            //Create log folder if it doesn't exist
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_PTxEventHandlerCreateFolder) + ": " + ex.Message,
                                           ex.GetType().Name);
            }


            //Validate file writable, delete if too big
            try
            {
                // A FileStream opened with only FileMode.Open asks for read-write access, so a
                // read-only file or one held open elsewhere fails here.
                if (File.Exists(fileName))
                {
                    //File writable?
                    FileStream filestream = new FileStream(fileName, FileMode.Open);
                    filestream.Close();
                    //Too big?
                    if (new FileInfo(fileName).Length > MaxTraceFileSize)
                    {
                        // Delete old backup, move oldfile to backup, start a new file
                        File.Delete(fileName + ".old");
                        // Only one backup is kept: the previous .old is deleted (no error if
                        // absent) before the current file takes its name and a new empty file is
                        // created.
                        File.Move(fileName, fileName + ".old");
                        filestream = File.Create(fileName);
                        filestream.Close();
                    }
                }
                else
                {
                    // Creating the empty file now surfaces path or permission errors at
                    // StartEventLog rather than at the first logged event.
                    FileStream filestream = File.Create(fileName);
                    filestream.Close();
                }
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_PTxEventHandlerCreateFile) + ": " +
                                                 fileName + ": " + ex.Message,
                                                 ex.GetType().Name);
            }
        }

        private void ValidatePrinterFile(string fileName)
        {
            // Same steps as ValidateEventLogFile, but the errors carry the printer handler's
            // messages.
            if (!EnableLogging) return;

            //Create printer trace folder if it doesn't exist
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_PrinterHandlerCreateFolder) + ": " + ex.Message,
                                           ex.GetType().Name);
            }

            //Validate file writable, delete if too big
            try
            {
                if (File.Exists(fileName))
                {
                    //File writable?
                    FileStream filestream = new FileStream(fileName, FileMode.Open);
                    filestream.Close();
                    //Too big?
                    if (new FileInfo(fileName).Length > MaxTraceFileSize)
                    {
                        // Delete old backup, move oldfile to backup, start a new file
                        File.Delete(fileName + ".old");
                        // An oversized printer trace becomes the single .old backup, replacing any
                        // earlier one.
                        File.Move(fileName, fileName + ".old");
                        filestream = File.Create(fileName);
                        filestream.Close();
                    }
                }
                else
                {
                    FileStream filestream = File.Create(fileName);
                    filestream.Close();
                }

            }
            catch (Exception ex)
            {
                // The file name is included so the failing path is visible in the message.
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_PrinterHandlerCreateFile) + ": " +
                                                fileName + ": " + ex.Message, ex.GetType().Name);
            }
        }

        #endregion 
    }
}
