using System;
using System.Diagnostics;

namespace ToolsF.Classes
{
    /// <summary>
    /// Základ COM tried ToolsF: vyhodenie alebo zápis výnimiek do logu (TraceSource).
    /// </summary>
    public abstract class BaseEmbedded
    {
        /// <summary>
        /// Ak je true, výnimka sa vyhodí volajúcemu, inak sa len zapíše do logu.
        /// </summary>
        public bool ThrowExIfNotWrite { get; set; }

        protected void ThrowEx(Exception ex, bool throwEx = true)
        {
            if (throwEx)
                throw ex;
            WriteEx(ex);
        }

        protected void WriteEx(Exception ex)
        {
            WriteEx(ex, null);
        }

        protected static void WriteEx(Exception ex, string sourceName)
        {
            LogEvent(sourceName, TraceEventType.Error, ex.ToString());
        }

        protected static void LogEvent(string sourceName, TraceEventType eventType, string message)
        {
            new TraceSource(sourceName ?? WindowsSmartCard.WindowsSmartCardReader.SCTraceSourceName).TraceEvent(eventType, 0, message);
        }
    }
}
