/*
 * Disposable source that raises events for each received line and stream warning.
 */
namespace BrareVel.Watch.Services;

internal interface ILogTailSource : IDisposable
{
    event Action<string>? LineReceived;
    event Action<string>? StreamWarning;
    void Start();
}
