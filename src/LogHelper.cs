/*
 * Static helpers that prefix a message with the type's full name and a space and hand it to the
 * shared utility log, writing nothing unless Core.Globals.Debug is on.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace Calbevex.BELVIZA.CaptureManagerService
{
    public class LogHelper
    {
        public static void LogInfo(Type type, string message)
        {
            // Debug off suppresses all three levels, so errors and exceptions go unlogged as well.
            if (Core.Globals.Debug)
            {
                StringBuilder sb = new StringBuilder();

                // Appending a Type writes its namespace-qualified name, e.g.
                // Calbevex.BELVIZA.CaptureManagerService.LogHelper.
                sb.Append(type);
                sb.Append(' ');
                sb.Append(message);

                Utilities.Log.WriteInformation(sb.ToString());
            }
        }

        public static void LogError(Type type, string message)
        {
            if (Core.Globals.Debug)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(type);
                sb.Append(' ');
                sb.Append(message);

                Utilities.Log.WriteError(sb.ToString());
            }
        }

        public static void LogException(Type type, Exception ex)
        {
            if (Core.Globals.Debug)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(type);
                sb.Append(' ');
                // Message, stack trace and inner exception go on separate labelled lines; a null
                // InnerException formats as empty text.
                sb.Append(String.Format("{0}\nStackTrace\t{1}\nInnerException\t{2}", ex.Message, ex.StackTrace, ex.InnerException));

                Utilities.Log.WriteError(sb.ToString());
            }
        }
    }
}
