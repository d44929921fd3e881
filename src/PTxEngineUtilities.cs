namespace TELNOVO.PaymentTransactionEngine
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;

    /// <summary>
    /// Utilities for use in PTxEngine.
    /// </summary>
    public class PTxEngineUtilities
    {
        /// <summary>
        /// Logs an event to the "Application" events log in Windows.
        /// This event is generally logged automatically, a decision
        /// has been made to not hide errors and stability problems
        /// on the store's machine even if it were possible.
        /// </summary>
        /// <param name="eventText">Event Description</param>
        /// <param name="eventType">Event Type (Error, Warning, Information)</param>
        public static void LogEvent(string eventText, EventLogEntryType eventType)
        {
            try
            {
                StackFrame sf = new StackFrame(1, true);  // get the caller

                string source = sf.GetMethod().DeclaringType.Name;   // use the caller's name as source
                object[] attribArray = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);  // get the Company attribute name
                string logName = ((AssemblyCompanyAttribute)attribArray[0]).Company;    // use the company name
                string textString = string.Format(CultureInfo.InvariantCulture, "{0}.{1}:{2}", sf.GetMethod().DeclaringType.Name, sf.GetMethod().Name, sf.GetFileLineNumber());

                // Format event string for output
                string eventString = string.Format(
                    CultureInfo.InvariantCulture,
                    "SOURCE:\t\t{1}{0}DESCRIPTION:\t{2}",
                    Environment.NewLine,
                    textString,
                    eventText);

                // for debugging            
                Console.WriteLine(eventText + " (" + source + ")");

                if (!EventLog.Exists(logName) || EventLog.LogNameFromSourceName(source, ".") != logName)
                {
                    if (EventLog.SourceExists(source))
                    {
                        EventLog.DeleteEventSource(source);
                    }
                    EventLog.CreateEventSource(source, logName);
                }

                using (EventLog el = new EventLog(logName, ".", source))
                    el.WriteEntry(eventString, eventType);
            }
            catch (Exception ex)
            {
                // ignore and continue
                String errMsg = ex.Message; // for debugging
            }
        }
    }
}
