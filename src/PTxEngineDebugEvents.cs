/*
 * Writes host and pinpad trace text to two append-only files under one trace folder, and relays
 * the same text, plus tag-update notices, to subscribers through public events. Each trace needs
 * its Start call first: it builds the file name, prepares the file and writes a header. Until
 * then, that trace's writes are skipped because its name is empty. Trace text reaches disk before
 * its event is raised, and only while EnableLogging is true. Failures in a file step or in a trace
 * handler are rethrown as PTxCoreException.
 */
using System;
using System.IO;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// TELNOVO POS Transaction engine debugging events API
    /// </summary>
    public class PTxEngineDebugEvents
    {
        /// <summary>
        /// Read at each write and in ValidateTraceFile. Turning it on after a Start call leaves the
        /// folder uncreated and the file unrotated, though later writes still append.
        /// </summary>
        public bool EnableLogging
        {
            get { return _enableLogging; }
            set { _enableLogging = value; }
        }

        #region Events API

        /// <summary>
        /// UpdatedTagsEvent passes its args through unchanged. The two trace events are raised only
        /// when the trace mode is not Disabled.
        /// </summary>
        public event EventHandler<UpdatedTagsEventArgs> UpdatedTagsEvent;
        public event EventHandler<TraceEventArgs> HostTraceEvent;
        public event EventHandler<TraceEventArgs> PINPadTraceEvent;
        #endregion 

        #region Private data

        /// <summary>
        /// Serialises file writes only; events are raised outside it.
        /// </summary>
        readonly object debugEventLock = new object();
        private bool _enableLogging = false;
        private string _traceFolder;
        private string _pinpadTraceFileName = "";
        private string _hostTraceFileName = "";
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes. A file is rotated only when strictly larger, and only
        /// when its trace is started, so it can grow past this while tracing runs.
        /// </summary>
        private const int MaxTraceFileSize = 1024 * 1024;   // Trace file size, attempt to keep <= this

        #endregion

        #region Constructor

        /// <summary>
        /// The folder is joined to file names by plain concatenation, so it needs a trailing
        /// separator unless the names start with one.
        /// </summary>
        internal PTxEngineDebugEvents(string traceFolder)
        {
            _traceFolder = traceFolder;
        }

        #endregion

        #region Event Data

        internal void TriggerTagsEvent(object sender, UpdatedTagsEventArgs e)
        {
            // The sender argument is ignored, and subscribers always see this object as sender.
            // Handler exceptions propagate unwrapped, unlike those from the trace events.
            if (UpdatedTagsEvent != null) UpdatedTagsEvent(this, e);
        }
        #endregion

        #region Host Trace API
        internal void StartHostTrace(string fileName)
        {
            _hostTraceFileName = _traceFolder + fileName;
            ValidateTraceFile(_hostTraceFileName);

            // The header is a blank line, the full path, the engine version and the local time.
            // The "/" in the format is replaced by the current culture's date separator.
            WriteToTraceFile(_hostTraceFileName, Environment.NewLine +
                                                 _hostTraceFileName + "\t\t" + "Version " +
                                                 PTxCoreProperties.Version + "\t\t" +
                                                 String.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now) + Environment.NewLine);
        }

        internal void TriggerHostTraceEvent(object sender, TraceEventArgs e)
        {
            // The file write does not depend on TraceMode, so Disabled text is still recorded when
            // logging is on; only the event is suppressed.
            WriteToTraceFile(_hostTraceFileName, e.TraceText);

            try
            {
                if (HostTraceEvent != null && e.TraceMode != TraceEventArgs.TraceModes.Disabled)
                    HostTraceEvent(this, e);
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_TraceHandlerRaiseEvent) + ": " + ex.Message,
                                           ex.GetType().Name);
            }
        }
        #endregion 

        #region PINPad Trace API
        internal void StartPINPadTrace(string fileName)
        {
            _pinpadTraceFileName = _traceFolder + fileName;
            ValidateTraceFile(_pinpadTraceFileName);

            WriteToTraceFile(_pinpadTraceFileName, Environment.NewLine +
                                                 _pinpadTraceFileName + "\t\t" + "Version " +
                                                 PTxCoreProperties.Version + "\t\t" +
                                                 String.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now) + Environment.NewLine);
        }

        internal void TriggerPINPadTraceEvent(object sender, TraceEventArgs e)
        {
            // Same order as the host trace: file first, then subscribers, so a file error stops
            // the event from being raised.
            WriteToTraceFile(_pinpadTraceFileName, e.TraceText);

            try
            {
                if (PINPadTraceEvent != null && e.TraceMode != TraceEventArgs.TraceModes.Disabled)
                    PINPadTraceEvent(this, e);
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_TraceHandlerRaiseEvent) + ": " + ex.Message,
                                           ex.GetType().Name);
            }
        }
        #endregion 

        #region Trace file management

        internal void WriteToTraceFile(string fileName, string traceText)
        {
            // All events are serialized to ensure threads don't interleave our traces
            lock (debugEventLock)
            {
                // Checked under the lock. An empty name means that trace's Start call has not run
                // yet.
                if ((!_enableLogging) ||
                    (fileName == null) ||
                    (fileName.Length == 0) ||
                    (traceText == null))
                    return;

                try
                {
                    // Open for Append, then Dispose/close
                    using (StreamWriter streamWriter = new StreamWriter(fileName, true))
                    {
                        // Write, not WriteLine, so callers supply their own line breaks.
                        streamWriter.Write(traceText);
                    }
                }
                catch (Exception ex)
                {
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_TraceHandlerWriteToFile) +
                                                ": " + fileName + ": " + ex.Message,
                                                ex.GetType().Name);
                }
            }
        }

        private void ValidateTraceFile(string fileName)
        {
            // With logging off, nothing on disk is touched, not even the folder.
            if (!_enableLogging) return;

            //Create trace folder if it doesn't exist
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(fileName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_TraceHandlerCreateFolder) + ": " + ex.Message,
                                           ex.GetType().Name);
            }

            //Validate file writable, delete if too big
            try
            {
                // A FileStream opened with only FileMode.Open asks for read-write access, so a
                // read-only or locked file throws here before any rotation is tried.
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
                        // Keeps a single backup: the earlier .old copy is deleted (no error if
                        // absent), the full file takes its name, and an empty file replaces it.
                        // For example, a 2,000,000-byte trace.log becomes trace.log.old.
                        File.Move(fileName, fileName + ".old");
                        filestream = File.Create(fileName);
                        filestream.Close();
                    }
                }
                else
                {
                    // Creates an empty file up front so a folder or permission problem shows at
                    // Start rather than at the first write.
                    FileStream filestream = File.Create(fileName);
                    filestream.Close();
                }

            }
            catch (Exception ex)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_TraceHandlerCreateFile) + ": " +
                                                fileName + ": " + ex.Message, ex.GetType().Name);
            }
        }

        #endregion
    }
}
