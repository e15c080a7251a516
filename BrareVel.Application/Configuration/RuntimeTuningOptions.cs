namespace BrareVel.Application.Configuration;

/// <summary>
/// Speed presets of the two posting modes, kept by name in the RuntimeTuning section of the agent's
/// settings (NovaSpeedPreset, KamikazSpeedPreset). Names are stored lower-case; each Normalize
/// turns any input, including a display name or an unknown value, into one of its mode's names,
/// and each Resolve gives the waits that name stands for.
/// </summary>
public static class RuntimeTuningOptions
{
    private const string DefaultNovaSpeedPreset = "balanced";
    private const string DefaultKamikazSpeedPreset = "fast";

    /// <summary>
    /// How long a job waits for a busy account before posting or commenting, and how soon an
    /// account must be ready again to be reused instead of another one.
    /// </summary>
    public sealed record Tuning(
        TimeSpan PostLeaseWait,
        TimeSpan CommentLeaseWait,
        TimeSpan NearReadyWindow,
        string Summary);

    private static readonly IReadOnlyDictionary<string, Tuning> NovaPresets = new Dictionary<string, Tuning>
    {
        ["careful"] = new(TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(10),
            "Careful: waits longer for busy accounts and spreads work out. Gentlest on accounts, slowest to finish."),
        ["balanced"] = new(TimeSpan.FromSeconds(45), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5),
            "Balanced: moderate waits. A good fit for most machines."),
        ["fast"] = new(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(2),
            "Fast: short waits and quick reuse of accounts. Finishes sooner but works accounts harder."),
    };

    private static readonly IReadOnlyDictionary<string, Tuning> KamikazPresets = new Dictionary<string, Tuning>
    {
        ["balanced"] = new(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(5),
            "Balanced: moderate waits between accounts."),
        ["fast"] = new(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(3),
            "Fast: short waits and quick reuse of accounts."),
        ["extreme"] = new(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1),
            "Extreme: barely waits for busy accounts. Use only when speed matters more than account safety."),
    };

    public static string NormalizeNovaSpeedPreset(string? value)
        => Normalize(value, NovaPresets, DefaultNovaSpeedPreset);

    public static string NormalizeKamikazSpeedPreset(string? value)
        => Normalize(value, KamikazPresets, DefaultKamikazSpeedPreset);

    public static Tuning ResolveNova(string? preset)
        => NovaPresets[NormalizeNovaSpeedPreset(preset)];

    public static Tuning ResolveKamikaz(string? preset)
        => KamikazPresets[NormalizeKamikazSpeedPreset(preset)];

    /// <summary>
    /// Trimmed and compared without case, so "Fast" from the settings window and "fast" from the
    /// file are one preset; a name the mode does not have (Kamikaz has no "careful") falls back to
    /// the mode's default.
    /// </summary>
    private static string Normalize(string? value, IReadOnlyDictionary<string, Tuning> presets, string fallback)
    {
        var key = value?.Trim().ToLowerInvariant();
        return key is not null && presets.ContainsKey(key) ? key : fallback;
    }
}
