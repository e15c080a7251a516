namespace BrareVel.Infrastructure.AdsPower;

public sealed record AdsPowerProfile(string UserId, string Name, string GroupName);
