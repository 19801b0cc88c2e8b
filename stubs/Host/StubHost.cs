// Stand-in for the VIRTUE titles host and the VIRTUE account service, in one small ASP.NET program on 127.0.0.1.
// It serves a folder as static files (byte ranges on, unknown file types served) and answers the account
// exchanges AccountService makes, with accounts, codes and sessions held in memory. The sign-in "mail" is a line
// on the console and a list that tests read in-process. Not the real services: nothing is sent or kept.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Virtue.Launcher.Stubs;

public sealed class StubHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, long> _drops = new();
    private readonly ConcurrentDictionary<string, string> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Challenge> _challenges = new();
    private readonly ConcurrentDictionary<string, string> _sessions = new();

    private sealed record Challenge(string Email, string Code, string? NewDisplayName);

    /// <summary>Every sign-in code sent, in order: the stand-in's outbox.</summary>
    public ConcurrentQueue<(string Email, string Code)> Mail { get; } = new();

    /// <summary>Where the host listens, ending with <c>/</c>.</summary>
    public Uri Address { get; private set; } = null!;

    private StubHost(string folder, string urls)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        _app = builder.Build();
        _app.Use(DropAsync(Path.GetFullPath(folder)));
        _app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
        });
        _app.MapPost("/v1/auth/login/code", LoginCodeAsync);
        _app.MapPost("/v1/auth/signup/code", SignUpCodeAsync);
        _app.MapPost("/v1/auth/code/verify", VerifyAsync);
        _app.MapGet("/v1/me", (HttpContext context) => Session(context) is { } email
            ? Results.Json(new { displayName = _accounts[email] })
            : Results.Unauthorized());
        _app.MapPost("/v1/launch-token", (Delegate)LaunchTokenAsync);
    }

    /// <summary>Starts serving <paramref name="folder"/>; port 0 picks a free one.</summary>
    public static async Task<StubHost> StartAsync(string folder, string urls = "http://127.0.0.1:0")
    {
        var host = new StubHost(folder, urls);
        await host._app.StartAsync();
        string address = host._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        host.Address = new Uri(address.TrimEnd('/') + "/");
        return host;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    /// <summary>For a test: the next whole-file GET of <paramref name="path"/> sends <paramref name="afterBytes"/>
    /// bytes and then drops the connection.</summary>
    public void DropNext(string path, long afterBytes) => _drops[path] = afterBytes;

    private Func<HttpContext, RequestDelegate, Task> DropAsync(string folder) => async (context, next) =>
    {
        if (context.Request.Headers.Range.Count > 0 || !_drops.TryRemove(context.Request.Path.Value ?? "", out long after))
        {
            await next(context);
            return;
        }
        byte[] bytes = await File.ReadAllBytesAsync(Path.Combine(folder, context.Request.Path.Value!.TrimStart('/')));
        context.Response.ContentLength = bytes.Length;
        await context.Response.Body.WriteAsync(bytes.AsMemory(0, (int)after));
        await context.Response.Body.FlushAsync();
        context.Abort();
    };

    private async Task<IResult> LoginCodeAsync(HttpRequest request)
    {
        JsonElement body = await request.ReadFromJsonAsync<JsonElement>();
        string email = Text(body, "email");
        if (!_accounts.ContainsKey(email))
            return Results.Json(new { code = "account_not_found", message = "No VIRTUE account uses that address." }, statusCode: 404);
        return Results.Json(new { challengeId = SendCode(email, null) });
    }

    private async Task<IResult> SignUpCodeAsync(HttpRequest request)
    {
        JsonElement body = await request.ReadFromJsonAsync<JsonElement>();
        string email = Text(body, "email"), displayName = Text(body, "displayName");
        if (!email.Contains('@') || displayName.Length == 0)
            return Results.Json(new { code = "invalid_request", message = "An email address and a username are both needed." }, statusCode: 400);
        if (_accounts.ContainsKey(email))
            return Results.Json(new { code = "account_exists", message = "That address already has a VIRTUE account." }, statusCode: 409);
        return Results.Json(new { challengeId = SendCode(email, displayName) });
    }

    private async Task<IResult> VerifyAsync(HttpRequest request)
    {
        JsonElement body = await request.ReadFromJsonAsync<JsonElement>();
        if (!_challenges.TryGetValue(Text(body, "challengeId"), out Challenge? challenge) || challenge.Code != Text(body, "code")
            || !_challenges.TryRemove(Text(body, "challengeId"), out _))
            return Results.Json(new { message = "That code did not work." }, statusCode: 400);
        if (challenge.NewDisplayName is { } name) _accounts.TryAdd(challenge.Email, name);
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _sessions[token] = challenge.Email;
        return Results.Json(new { token });
    }

    private async Task<IResult> LaunchTokenAsync(HttpContext context)
    {
        if (Session(context) is null) return Results.Unauthorized();
        JsonElement body = await context.Request.ReadFromJsonAsync<JsonElement>();
        string title = Text(body, "title");
        if (GameTitles.Find(title) is null)
            return Results.Json(new { message = "There is no such game." }, statusCode: 400);
        return Results.Json(new { launchToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), title });
    }

    /// <summary>Ends a session, as the real service does when it stops accepting a token.</summary>
    public void Revoke(string email)
    {
        foreach (var session in _sessions.Where(session => session.Value == email)) _sessions.TryRemove(session.Key, out _);
    }

    private string SendCode(string email, string? newDisplayName)
    {
        string id = Guid.NewGuid().ToString("N");
        string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        _challenges[id] = new Challenge(email, code, newDisplayName);
        Mail.Enqueue((email, code));
        Console.WriteLine($"Mail to {email}: your VIRTUE code is {code}");
        return id;
    }

    private string? Session(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && _sessions.TryGetValue(header[7..], out string? email) ? email : null;
    }

    private static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim()
            : "";
}
