using BrareVel.Application.Interfaces;

namespace BrareVel.Infrastructure.Sessions;

/// <summary>
/// Profiles whose browser session is open through this API. Held in memory: after a restart no
/// profile counts as in use until its browser is opened again.
/// </summary>
public sealed class ProfileSessionLeaseManager : IProfileSessionLeaseManager
{
    private readonly HashSet<string> _inUse = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public void Acquire(string profileId)
    {
        lock (_gate) _inUse.Add(profileId);
    }

    public void Release(string profileId)
    {
        lock (_gate) _inUse.Remove(profileId);
    }

    public IReadOnlyCollection<string> GetInUseProfileIds()
    {
        lock (_gate) return _inUse.ToList();
    }
}
