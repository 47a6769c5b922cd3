using System.Collections.Generic;
using System.Diagnostics;

namespace ToolsF.Tests
{
    /// <summary>
    /// Keeps what the library writes to its "ToolsF" trace source (App.config adds it there).
    /// </summary>
    public class LogListener : TraceListener
    {
        public static readonly List<string> Lines = new List<string>();

        public override void Write(string message)
        {
            // Trace may write from several threads; tests read Lines under this same lock.
            lock (Lines)
                Lines.Add(message);
        }

        public override void WriteLine(string message)
        {
            Write(message);
        }
    }
}
