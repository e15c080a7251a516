namespace BrareVel.Domain.Entities;

public enum AccountStatus
{
    Active,
    Cooling,
    Quarantined,
    Banned
}
