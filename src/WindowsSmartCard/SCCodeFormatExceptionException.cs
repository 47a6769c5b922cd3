using System;

namespace ToolsF.Classes.WindowsSmartCard
{
    /// <summary>
    /// Kód karty sa nepodarilo rozkódovať z ATR.
    /// </summary>
    public class SCCodeFormatExceptionException : Exception
    {
        public SCCodeFormatExceptionException(string message) : base(message) { }
    }
}
