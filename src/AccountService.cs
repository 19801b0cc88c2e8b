using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Virtue.Launcher;

/// <summary>
/// Passwordless email-code account sign-in. The launcher owns the one Virtue login: it asks for a
/// sign-in code, swaps it for a session, and thereafter mints a single-use token per game launch
/// which the game exchanges at once.
/// </summary>
public sealed class AccountService
{
    /// <summary>
    /// The session file is encrypted with this entropy, so changing it makes every saved session
    /// unreadable and signs every player out on the next start.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("virtue.launcher-session.v1");
    /// <summary>
    /// Used only to read a session left under the legacy data folder; sessions are never written
    /// with it.
    /// </summary>
    private static readonly byte[] LegacySekaiEntropy = Encoding.UTF8.GetBytes("virtue-sekai.launcher-session.v1");
    public const string LaunchTokenArgument = "--launch-token";
    public const string TitleArgument = "--virtue-title";
    public const string AccountNotFoundCode = "account_not_found";

    private readonly HttpClient _http;
    private readonly string _sessionFile;
    private string? _token;

    /// <summary>
    /// A current session wins. The legacy file is tried only when none loads, and it is left in
    /// place after migration.
    /// </summary>
    public AccountService(HttpClient? http = null, string? sessionFile = null, string? legacySessionFile = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _sessionFile = sessionFile ?? Path.Combine(LauncherConfig.DataRoot, "launcher-session.bin");
        _token = LoadToken(_sessionFile, Entropy);
        if (_token is null)
        {
            string legacySession = legacySessionFile ?? Path.Combine(
                LauncherConfig.LegacySekaiDataRoot,
                "launcher-session.bin");
            string? migrated = LoadToken(legacySession, LegacySekaiEntropy);
            // TrySaveToken keeps the token in memory even when the write fails, so a migrated
            // session still signs in this run.
            if (migrated is not null) TrySaveToken(migrated);
        }
    }

    public bool IsSignedIn => _token is not null;

    /// <summary>
    /// True when the session ended because its token stopped being accepted, rather than because the
    /// player signed out. Lets the shell tell the two apart.
    ///
    /// Per-instance, on purpose. A true that outlived its service would read as a second ending on
    /// the next start, and the player would be told they were signed out when they had arrived.
    /// </summary>
    public bool SessionEnded { get; private set; }

    /// <summary>Reads the signed-in account's display name. Null when signed out or when there is none.</summary>
    public async Task<string?> GetDisplayNameAsync(CancellationToken cancellation = default)
    {
        // Read the field once, so a sign-out during the request cannot change which token this
        // call sends.
        string? token = _token;
        if (token is null) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("/v1/me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
        // A refused token ends the session locally and sets SessionEnded, which an explicit
        // sign-out does not.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            EndSession();
            return null;
        }
        // ReadAsync never throws on a missing or malformed body; it returns a reply whose fields
        // are all null.
        ApiReply reply = await ReadAsync(response, cancellation).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(reply.DisplayName) ? null : reply.DisplayName.Trim();
    }

    /// <summary>Sends a sign-in code to <paramref name="email"/>. Returns the challenge id to verify.</summary>
    public async Task<string> RequestCodeAsync(string email, CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await _http
            .PostAsJsonAsync(Endpoint("/v1/auth/login/code"), new { email = email.Trim() }, cancellation)
            .ConfigureAwait(false);
        ApiReply reply = await ReadAsync(response, cancellation).ConfigureAwait(false);
        // A success status without a challenge id is still a failure. The service's message and
        // code are passed to the caller when it sent them.
        if (!response.IsSuccessStatusCode || reply.ChallengeId is null)
            throw new AccountException(reply.Message ?? "Could not send a code. Try again shortly.", reply.Code);
        return reply.ChallengeId;
    }

    /// <summary>
    /// Sends a code for an <i>unknown</i> address, and asks for the name to give that account if one
    /// is created.
    ///
    /// A separate exchange rather than a flag on the login one, because the two answer different
    /// questions: this mints the account, and <paramref name="displayName"/> is the name the person
    /// chose rather than one the system made up. Verification still happens on
    /// <c>/v1/auth/code/verify</c>, so both paths end in one session.
    /// </summary>
    public async Task<string> RequestSignUpCodeAsync(
        string email,
        string displayName,
        CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await _http
            .PostAsJsonAsync(
                Endpoint("/v1/auth/signup/code"),
                new { email = email.Trim(), displayName = displayName.Trim() },
                cancellation)
            .ConfigureAwait(false);
        ApiReply reply = await ReadAsync(response, cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || reply.ChallengeId is null)
            throw new AccountException(reply.Message ?? "Could not send a code. Try again shortly.", reply.Code);
        return reply.ChallengeId;
    }

    /// <summary>Completes sign-in and stores the session for next launch.</summary>
    public async Task VerifyAsync(string challengeId, string code, CancellationToken cancellation = default)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync(
                Endpoint("/v1/auth/code/verify"),
                new { challengeId, code = code.Trim(), device = "launcher" },
                cancellation)
            .ConfigureAwait(false);
        ApiReply reply = await ReadAsync(response, cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || reply.Token is null)
            throw new AccountException(reply.Message ?? "That code did not work.");
        // The token is already held in memory, so after this exception the service still reports
        // IsSignedIn for this run.
        if (!TrySaveToken(reply.Token))
            throw new AccountException("Signed in, but this computer would not let the launcher remember it.");
    }

    /// <summary>Mints a single-use token scoped to one title for the game to exchange at launch.</summary>
    public async Task<LaunchTokenResult> RequestLaunchTokenAsync(
        GameTitle title,
        CancellationToken cancellation = default)
    {
        string? token = _token;
        if (token is null) return new LaunchTokenResult(LaunchTokenStatus.SignedOut);

        // The scope goes in the request body.
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint("/v1/launch-token"))
        {
            Content = JsonContent.Create(new { title = title.Id })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            EndSession();
            return new LaunchTokenResult(LaunchTokenStatus.SignedOut);
        }
        ApiReply reply = await ReadAsync(response, cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || reply.LaunchToken is null)
            throw new AccountException(reply.Message ?? "Could not start a game session. Try again.");
        return ClassifyLaunchToken(title, reply.LaunchToken, reply.Title);
    }

    /// <summary>
    /// Turns what the account service said about a launch token into the word the caller acts on.
    ///
    /// A token scoped to a <i>different</i> game is a hard error, not <see cref="LaunchTokenStatus.NotScoped"/>:
    /// starting this game with it could show somebody another game's private data.
    /// </summary>
    internal static LaunchTokenResult ClassifyLaunchToken(GameTitle title, string token, string? scopedTo)
    {
        // Only "virtue-sekai" may take a token the service did not scope. Any other title with no
        // scope gets NotScoped and no token.
        if (scopedTo is null)
            return title.Id == GameTitles.VirtueSekaiId
                ? new LaunchTokenResult(LaunchTokenStatus.Issued, token)
                : new LaunchTokenResult(LaunchTokenStatus.NotScoped);
        // The comparison is ordinal, so "Virtue-Sekai" against "virtue-sekai" is a mismatch and
        // throws.
        if (!string.Equals(scopedTo, title.Id, StringComparison.Ordinal))
            throw new AccountException("The account service answered for a different game. Nothing was started.");
        return new LaunchTokenResult(LaunchTokenStatus.Issued, token);
    }

    /// <summary>
    /// Retires an account-service session whose token is no longer accepted, by clearing it
    /// locally. No request is sent: the credentials are already dead.
    /// </summary>
    private void EndSession()
    {
        // SignOut clears SessionEnded, so the flag must be set after it.
        SignOut();
        SessionEnded = true;
    }

    public void SignOut()
    {
        _token = null;
        // A deliberate sign-out is not an ended session.
        SessionEnded = false;
        // The in-memory token is already cleared, so this run is signed out even when an
        // IOException leaves the file in place.
        try { if (File.Exists(_sessionFile)) File.Delete(_sessionFile); }
        catch (IOException) { }
    }

    /// <summary>
    /// Trimming keeps an ApiUrl that ends in '/' from producing "//v1/me".
    /// </summary>
    private static string Endpoint(string path) => LauncherConfig.ApiUrl.TrimEnd('/') + path;

    private static async Task<ApiReply> ReadAsync(HttpResponseMessage response, CancellationToken cancellation)
    {
        try { return await response.Content.ReadFromJsonAsync<ApiReply>(cancellation).ConfigureAwait(false) ?? new(); }
        catch (JsonException) { return new(); }
    }

    private static string? LoadToken(string file, byte[] entropy)
    {
        try
        {
            if (!File.Exists(file)) return null;
            byte[] cipher = File.ReadAllBytes(file);
            // CurrentUser scope means only the same Windows user can decrypt. A wrong entropy
            // throws CryptographicException, and this returns null.
            byte[] plain = ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);
            string value = Encoding.UTF8.GetString(plain);
            // Any value whose length is not 43 is treated as no session.
            return value.Length == 43 ? value : null;
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException)
        { return null; }
    }

    private bool TrySaveToken(string token)
    {
        // The token is set before the write, so it is used for this run whether or not it
        // persists.
        _token = token;
        // A new session clears any earlier ending.
        SessionEnded = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionFile)!);
            byte[] plain = Encoding.UTF8.GetBytes(token);
            byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // Overwrites any earlier session file whole.
            File.WriteAllBytes(_sessionFile, cipher);
            return true;
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>
    /// One shape for every endpoint. Fields an answer lacks stay null, and each caller checks the
    /// ones it needs.
    /// </summary>
    private sealed class ApiReply
    {
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("code")] public string? Code { get; init; }
        [JsonPropertyName("challengeId")] public string? ChallengeId { get; init; }
        [JsonPropertyName("token")] public string? Token { get; init; }
        [JsonPropertyName("launchToken")] public string? LaunchToken { get; init; }
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("displayName")] public string? DisplayName { get; init; }
    }
}

public sealed class AccountException(string message, string? code = null) : Exception(message)
{
    /// <summary>
    /// Null when the service sent no code.
    /// </summary>
    public string? Code { get; } = code;
}
