/*
 * Ranks log severity, with DEBUG lowest numerically and INFO highest.
 */
namespace TorviLio
{
    public enum LoggingLevel
    {
        INFO = 5,
        WARNING = 4,
        ERROR = 3,
        FATAL = 2,
        DEBUG = 1
    }
}
