namespace BrareVel.Infrastructure.AdsPower;

/// <summary>
/// AdsPower's Local API. Listing calls throw when AdsPower cannot be reached or answers with an
/// error; CheckAvailabilityAsync reports that as false instead.
/// </summary>
public interface IAdsPowerClient
{
    Task<bool> CheckAvailabilityAsync(CancellationToken ct = default);

    Task<List<AdsPowerProfile>> GetBrowserProfilesAsync(CancellationToken ct = default);

    /// <summary>
    /// Profiles whose browser is not open.
    /// </summary>
    Task<IReadOnlyList<AdsPowerProfile>> GetFreeProfilesAsync(CancellationToken ct = default);

    /// <summary>
    /// Upserts AdsPower's profiles into the database and returns how many it listed.
    /// </summary>
    Task<int> SyncProfilesToDbAsync(CancellationToken ct = default);

    Task<List<AdsPowerGroup>> GetGroupsAsync(CancellationToken ct = default);

    Task<List<AdsPowerActiveBrowser>> GetActiveBrowsersAsync(CancellationToken ct = default);

    Task<OpenBrowserResult> OpenBrowserAsync(string userId, CancellationToken ct = default);

    Task<bool> CloseBrowserAsync(string userId, CancellationToken ct = default);
}
