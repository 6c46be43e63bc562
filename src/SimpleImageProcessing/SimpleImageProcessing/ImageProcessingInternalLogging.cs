/*
 * Forwards diagnostic messages to subscribers of DiagnosticEvent, tagging each with a level
 * ("INF", "WRN" or "ERR") and the current originator string; with no subscriber every call returns
 * at once. The originator is process-wide static state: SetOriginator changes it for every later
 * message from any caller until RestoreOriginator puts back the default.
 */
using System;

namespace Common.SimpleImageProcessing
{
    public static class ImageProcessingInternalLogging
    {
        private static readonly string defaultOriginator = "Common.SimpleImageProcessing";
       private static string originator = defaultOriginator;
        public static event DiagnosticEventHandler DiagnosticEvent;
        public static void Info(string messageFormat, params object[] args)
        {
            // The event is copied to a local first, so a handler removed on another thread between
            // the null check and the call cannot leave a null delegate to invoke.
            DiagnosticEventHandler evt = DiagnosticEvent;
            if (evt == null)
                return;
            evt("INF", originator, messageFormat, args);
        }

        public static void Warning(string messageFormat, params object[] args)
        {
            DiagnosticEventHandler evt = DiagnosticEvent;
            if (evt == null)
                return;
            evt("WRN", originator, messageFormat, args);
        }

        public static void Error(string messageFormat, params object[] args)
        {
            DiagnosticEventHandler evt = DiagnosticEvent;
            if (evt == null)
                return;
            evt("ERR", originator, messageFormat, args);
        }

        public static void ErrorEx(Exception e,string messageFormat, params object[] args)
        {
            DiagnosticEventHandler evt = DiagnosticEvent;
            if (evt == null)
                return;
            // The text is formatted here so the stack trace can be appended, and only when someone
            // is listening; an exception that was never thrown has a null StackTrace, which
            // string.Format renders as empty.
            var msg = string.Format(messageFormat, args);
            var ex = string.Format("{0}{1}Exception occured: {2}", msg, System.Environment.NewLine, e.StackTrace);
            evt("ERR", originator,ex );
        }
       
        public static void RestoreOriginator()
        {
            originator = defaultOriginator;
        }

        public static void SetOriginator(string originator)
        {
            ImageProcessingInternalLogging.originator = originator;
        }
    }
}
