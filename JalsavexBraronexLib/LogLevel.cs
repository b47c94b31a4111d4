/*
 * Defines the three severity levels passed to Logger.Log along with messages.
 */
namespace Jalsavex.BraronexLib
{
    public enum LogLevel
    {
        Info = 0x01,
        Warning = 0x03,
        Error = 0x04
    }
}
