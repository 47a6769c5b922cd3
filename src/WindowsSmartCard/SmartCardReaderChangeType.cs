/*
 * Reader attach or detach kind, passed as int to SmartCardReaderChangeCOM.
 */
namespace ToolsF.Classes.WindowsSmartCard
{
    public enum SmartCardReaderChangeType
    {
        Attach,
        Detach
    }
}
