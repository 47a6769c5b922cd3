/*
 * Card connect or disconnect kind, passed as int to SmartCardReaderCodeSubscribeCOM.
 */
namespace ToolsF.Classes.WindowsSmartCard
{
    public enum SmartCardReaderCodeSubscribeEventType
    {
        SmartCardConnect,
        SmartCardDisconnect
    }
}
