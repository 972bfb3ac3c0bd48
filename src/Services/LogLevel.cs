/*
 * Severity levels for log entries, numbered from Trace up to Error.
 */
namespace Daltedor.Revit.Services;

public enum LogLevel
{
    Trace = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
}
