namespace BrareVel.Infrastructure.AdsPower;

public sealed record AdsPowerGroup(string GroupId, string GroupName);
