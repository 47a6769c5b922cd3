using System.Runtime.InteropServices;

namespace ToolsF.Classes.WindowsSmartCard
{
    /// <summary>
    /// COM udalosti čítačky čipových kariet (zdroj udalostí pre ComSourceInterfaces), ktoré odoberá FoxPro.
    /// </summary>
    [ComVisible(true)]
    [Guid("6f0c3b7e-2d5a-4e8b-9a41-3c7d1e5b8f20")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWindowsSmartCardReader
    {
        void SmartCardReaderChangeCOM(int eventType, string readerName, string detailsXml);
        void SmartCardReaderCodeSubscribeCOM(int eventType, string readerName, string code, string detailsXml);
    }
}
