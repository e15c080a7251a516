using BrareVel.Infrastructure.AdsPower;

namespace BrareVel.Application.Features.AdsPower.Queries;

public sealed record GetActiveBrowsersQuery;

public sealed record ActiveBrowser(string AdsPowerUserId);

public sealed record GetActiveBrowsersResult(IReadOnlyList<ActiveBrowser> Browsers);

/// <summary>
/// Lists the browsers AdsPower has open, whoever opened them.
/// </summary>
public sealed class GetActiveBrowsersQueryHandler(IAdsPowerClient adsPower)
{
    public async Task<GetActiveBrowsersResult> HandleAsync(GetActiveBrowsersQuery query, CancellationToken ct = default)
    {
        var browsers = await adsPower.GetActiveBrowsersAsync(ct);
        return new GetActiveBrowsersResult(
            browsers.Select(b => new ActiveBrowser(b.UserId)).ToList());
    }
}
