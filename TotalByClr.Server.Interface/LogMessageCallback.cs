/*
 * Callback handed to IFsService.Initialize for reporting log text tagged with a LogMessageType.
 */
namespace TotalByClr.Server.Interface
{
    public delegate void LogMessageCallback(LogMessageType messageType, string text);
}
