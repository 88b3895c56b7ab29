/*
 * Severity levels for log messages, numbered Debug (0) through Fatal (5).
 */
namespace Item.Logger
{
    public enum LogType
    {
        Debug = 0,
        Info = 1,
        Success = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5
    }
}
