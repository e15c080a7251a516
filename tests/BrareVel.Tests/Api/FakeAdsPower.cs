using System.Net;
using System.Net.Http.Json;
using System.Web;

namespace BrareVel.Tests.Api;

/// <summary>
/// AdsPower's Local API in-process: the API's own HTTP client talks to this handler instead of
/// the network. Holds three profiles in two groups and the set of open browsers; Down makes every
/// call fail as a refused connection does.
/// </summary>
public sealed class FakeAdsPower : HttpMessageHandler
{
    public static readonly (string UserId, string Name, string Group)[] Profiles =
    [
        ("p1", "alpha-one", "Warmup"),
        ("p2", "beta-two", "Warmup"),
        ("p3", "gamma-three", "Posting")
    ];

    private readonly HashSet<string> _open = [];

    public bool Down { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (Down)
            throw new HttpRequestException("Connection refused");

        var userId = HttpUtility.ParseQueryString(request.RequestUri!.Query)["user_id"] ?? string.Empty;
        var known = Profiles.Any(p => p.UserId == userId);
        var answer = request.RequestUri.AbsolutePath switch
        {
            "/status" => Answer(0),
            "/api/v1/user/list" => Answer(0, new { list = Profiles.Select(p => new { user_id = p.UserId, name = p.Name, group_name = p.Group }) }),
            "/api/v1/group/list" => Answer(0, new { list = Profiles.Select(p => p.Group).Distinct().Select(g => new { group_id = g.ToLowerInvariant(), group_name = g }) }),
            "/api/v1/browser/start" when known && _open.Add(userId) => Answer(0),
            "/api/v1/browser/stop" when _open.Remove(userId) => Answer(0),
            "/api/v1/browser/local-active" => Answer(0, new { list = _open.Select(id => new { user_id = id }) }),
            _ => Answer(-1)
        };
        return Task.FromResult(answer);
    }

    private static HttpResponseMessage Answer(int code, object? data = null) =>
        new(HttpStatusCode.OK) { Content = JsonContent.Create(new { code, msg = code == 0 ? "success" : "failed", data }) };
}
