namespace BrareVel.Infrastructure.Security;

/// <summary>
/// Keeps exception details out of answers to clients; the caller logs them instead.
/// </summary>
public static class RuntimeExposureGuard
{
    public static string GenericFailure(string operation) =>
        $"{operation} failed. See the server log for details.";
}
