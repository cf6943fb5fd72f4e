/*
 * Categories a service tags log messages with when calling LogMessageCallback; numbering starts at
 * one.
 */
namespace TotalByClr.Server.Interface
{
    public enum LogMessageType
    {
        Connect = 1,
        Disconnect = 2,
        Details = 3,
        TransferComplete = 4,
        ConnectComplete = 5,
        ImportantError = 6,
        OperationComplete = 7,
    }
}
