namespace BrareVel.Domain.Entities;

/// <summary>
/// Pause keeps the profile cooling until Resume; DisableAll stops posting and commenting until
/// EnableAll.
/// </summary>
public enum ProfileOperatorAction
{
    Pause,
    Resume,
    DisableAll,
    EnableAll
}
