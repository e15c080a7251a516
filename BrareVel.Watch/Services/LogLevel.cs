namespace BrareVel.Watch.Services;

/// <summary>
/// Severity of an agent log line. Info comes first so a default value reads as an ordinary line.
/// </summary>
public enum LogLevel
{
    Info,
    Warn,
    Error,
    Critical,
    Debug,
    Trace
}
