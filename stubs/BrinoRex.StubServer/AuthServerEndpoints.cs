// Stand-in for the auth (OIDC) server: sign-in, code exchange with PKCE, refresh, user info, account pages.
// The authorize page signs in whatever name it is given (no password, approved at once); "Cancel" returns
// error=access_denied. Accounts, codes and tokens live in memory for the life of the process.
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace BrinoRex.StubServer;

internal static class AuthServerEndpoints
{
    internal static void Map(WebApplication app)
    {
        var state = StubAuthState.For(app);

        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            // Only response_type and redirect_uri are checked here; client_id and redirect_uri are
            // never matched against a registered client, whereas an OAuth 2.0 server refuses to
            // redirect to an unregistered redirect URI.
            if (string.IsNullOrWhiteSpace(query["redirect_uri"]) || query["response_type"] != "code")
            {
                return Results.BadRequest(new { error = "invalid_request", error_description = "response_type=code and redirect_uri are required." });
            }

            var register = query["prompt"] == "create";
            var hidden = new StringBuilder();
            foreach (var name in new[] { "client_id", "redirect_uri", "state", "code_challenge", "code_challenge_method", "scope", "nonce" })
            {
                hidden.Append($"<input type=\"hidden\" name=\"{name}\" value=\"{WebUtility.HtmlEncode(query[name].ToString())}\" />");
            }

            var title = register ? "Create an account" : "Sign in";
            var html = $"""
                <!DOCTYPE html>
                <html><head><meta charset="utf-8" /><title>{title} (stub)</title></head>
                <body>
                <h1>{title}</h1>
                <p>Stand-in auth server: any name signs in, no password.</p>
                <form method="post" action="/connect/authorize">
                {hidden}
                <label>Name <input name="username" value="{WebUtility.HtmlEncode(query["login_hint"].ToString())}" autofocus required /></label>
                <label>E-mail <input name="email" type="email" /></label>
                <button type="submit" name="action" value="approve">{title}</button>
                <button type="submit" name="action" value="cancel" formnovalidate>Cancel</button>
                </form>
                </body></html>
                """;
            return Results.Content(html, "text/html; charset=utf-8");
        });

        app.MapPost("/connect/authorize", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var redirectUri = form["redirect_uri"].ToString();
            if (string.IsNullOrWhiteSpace(redirectUri))
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            var returnState = form["state"].ToString();
            if (form["action"] == "cancel")
            {
                return Results.Redirect(AppendQuery(redirectUri, ("error", "access_denied"), ("error_description", "The user cancelled the sign-in."), ("state", returnState)));
            }

            var name = form["username"].ToString().Trim();
            if (name.Length == 0)
            {
                return Results.Redirect(AppendQuery(redirectUri, ("error", "invalid_request"), ("error_description", "A name is required."), ("state", returnState)));
            }

            var account = state.GetOrCreateAccount(name, form["email"].ToString());
            var code = state.IssueCode(new StubAuthorizationCode(
                account.Subject,
                form["client_id"].ToString(),
                redirectUri,
                form["code_challenge"].ToString(),
                form["code_challenge_method"].ToString(),
                DateTimeOffset.UtcNow.AddMinutes(5)));
            return Results.Redirect(AppendQuery(redirectUri, ("code", code), ("state", returnState)));
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                {
                    var code = state.TakeCode(form["code"].ToString());
                    if (code is null || code.ExpiresAt < DateTimeOffset.UtcNow)
                    {
                        return TokenError("invalid_grant", "The code is unknown, used or expired.");
                    }

                    // client_id is stored with the code but never compared at this step, whereas
                    // OAuth 2.0 also requires the code to have been issued to the client that
                    // redeems it.
                    if (!string.Equals(code.RedirectUri, form["redirect_uri"].ToString(), StringComparison.Ordinal))
                    {
                        return TokenError("invalid_grant", "redirect_uri does not match the authorization request.");
                    }

                    if (!string.IsNullOrEmpty(code.CodeChallenge))
                    {
                        var verifier = form["code_verifier"].ToString();
                        // A method other than S256 is compared as plain, which matches RFC 7636
                        // for a missing method; for an unknown method a PKCE server instead
                        // answers the authorize request with invalid_request.
                        var computed = code.CodeChallengeMethod == "S256" ? S256(verifier) : verifier;
                        if (string.IsNullOrEmpty(verifier) || !string.Equals(computed, code.CodeChallenge, StringComparison.Ordinal))
                        {
                            return TokenError("invalid_grant", "The PKCE code_verifier does not match the code_challenge.");
                        }
                    }

                    return Results.Json(state.IssueTokens(code.Subject, refreshToken: null));
                }

                case "refresh_token":
                {
                    var subject = state.FindRefreshTokenSubject(form["refresh_token"].ToString());
                    return subject is null
                        ? TokenError("invalid_grant", "The refresh token is unknown or revoked.")
                        : Results.Json(state.IssueTokens(subject, form["refresh_token"].ToString()));
                }

                default:
                    return TokenError("unsupported_grant_type", "Only authorization_code and refresh_token are supported.");
            }
        });

        app.MapGet("/connect/userinfo", (HttpRequest request) =>
        {
            var account = state.Authenticate(request);
            // A bad or expired token gives 401 with the error in a JSON body and no
            // WWW-Authenticate header, whereas RFC 6750, which OpenID Connect uses for the
            // userinfo endpoint, reports it in that header.
            return account is null
                ? Results.Json(new { error = "invalid_token" }, statusCode: StatusCodes.Status401Unauthorized)
                : Results.Json(state.ToUserInfo(account, request));
        });

        app.MapMethods("/connect/logout", new[] { "GET", "POST" }, async (HttpRequest request) =>
        {
            string? refreshToken = request.Query["refresh_token"];
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                refreshToken ??= form["refresh_token"].FirstOrDefault() ?? form["token"].FirstOrDefault();
            }

            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                state.RevokeRefreshToken(refreshToken);
            }

            string? returnTo = request.Query["post_logout_redirect_uri"];
            // The post_logout_redirect_uri is followed as given, with no id_token_hint or client
            // check, whereas an OpenID Connect provider redirects only to a URI registered for the
            // client.
            return string.IsNullOrWhiteSpace(returnTo) ? Results.Ok(new { signedOut = true }) : Results.Redirect(returnTo);
        });

        // Account pages: what the account, verify-email and change-email links of the client open.
        app.MapGet("/account", (HttpRequest request) =>
        {
            var account = state.FindAccount(request.Query["user"].ToString());
            var body = account is null
                ? "<p>Open this page from the app (it names the account with ?user=).</p>"
                : $"<p>Name: {WebUtility.HtmlEncode(account.Name)}</p><p>E-mail: {WebUtility.HtmlEncode(account.Email ?? "-")} ({(account.EmailVerified ? "verified" : "not verified")})</p>";
            return Results.Content(Page("Account", body + ReturnLink(request)), "text/html; charset=utf-8");
        });

        app.MapGet("/account/verify-email", (HttpRequest request) =>
        {
            var user = request.Query["user"].ToString();
            var form = $"""
                <form method="post" action="/account/verify-email">
                <input type="hidden" name="user" value="{WebUtility.HtmlEncode(user)}" />
                <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(request.Query["redirect_uri"].ToString())}" />
                <button type="submit">Verify my e-mail</button>
                </form>
                """;
            return Results.Content(Page("Verify e-mail", form), "text/html; charset=utf-8");
        });

        app.MapPost("/account/verify-email", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var account = state.FindAccount(form["user"].ToString());
            if (account is null)
            {
                return Results.NotFound();
            }

            account.EmailVerified = true;
            return AfterAccountAction(form["redirect_uri"].ToString(), "E-mail verified.");
        });

        app.MapGet("/account/change-email", (HttpRequest request) =>
        {
            var user = request.Query["user"].ToString();
            var form = $"""
                <form method="post" action="/account/change-email">
                <input type="hidden" name="user" value="{WebUtility.HtmlEncode(user)}" />
                <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(request.Query["redirect_uri"].ToString())}" />
                <label>New e-mail <input name="email" type="email" required /></label>
                <button type="submit">Change e-mail</button>
                </form>
                """;
            return Results.Content(Page("Change e-mail", form), "text/html; charset=utf-8");
        });

        app.MapPost("/account/change-email", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var account = state.FindAccount(form["user"].ToString());
            if (account is null)
            {
                return Results.NotFound();
            }

            account.Email = form["email"].ToString().Trim();
            account.EmailVerified = false;
            return AfterAccountAction(form["redirect_uri"].ToString(), "E-mail changed; verify the new address.");
        });
    }

    internal static string S256(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IResult TokenError(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: StatusCodes.Status400BadRequest);

    private static IResult AfterAccountAction(string redirectUri, string message) =>
        string.IsNullOrWhiteSpace(redirectUri)
            ? Results.Content(Page("Done", $"<p>{WebUtility.HtmlEncode(message)}</p>"), "text/html; charset=utf-8")
            : Results.Redirect(redirectUri);

    private static string ReturnLink(HttpRequest request) =>
        string.IsNullOrWhiteSpace(request.Query["redirect_uri"]) ? "" : $"<p><a href=\"{WebUtility.HtmlEncode(request.Query["redirect_uri"].ToString())}\">Back to the app</a></p>";

    private static string Page(string title, string body) =>
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>{title} (stub)</title></head><body><h1>{title}</h1>{body}</body></html>";

    private static string AppendQuery(string uri, params (string Name, string? Value)[] values)
    {
        var builder = new StringBuilder(uri);
        var separator = uri.Contains('?') ? '&' : '?';
        foreach (var (name, value) in values)
        {
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            builder.Append(separator).Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
            separator = '&';
        }

        return builder.ToString();
    }
}

/// <summary>
/// One account of the stand-in auth server; <see cref="Subject"/> is the canonical (sync) user id.
/// </summary>
internal sealed class StubAccount
{
    public required string Subject { get; init; }

    public required string Name { get; init; }

    public string? Email { get; set; }

    public bool EmailVerified { get; set; }
}

internal sealed record StubAuthorizationCode(
    string Subject,
    string ClientId,
    string RedirectUri,
    string CodeChallenge,
    string CodeChallengeMethod,
    DateTimeOffset ExpiresAt);

/// <summary>
/// The auth stand-in's memory, one per stub application; the data server's endpoints (and the other
/// stub files) resolve bearer tokens through <see cref="Authenticate"/>.
/// </summary>
internal sealed class StubAuthState
{
    private static readonly ConditionalWeakTable<WebApplication, StubAuthState> States = new();

    private readonly ConcurrentDictionary<string, StubAccount> _accountsBySubject = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, StubAuthorizationCode> _codes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (string Subject, DateTimeOffset ExpiresAt)> _accessTokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _devTokenSubjects = new(StringComparer.Ordinal);

    /// <summary>Gets how long an access token lives (seconds).</summary>
    public int AccessTokenLifetimeSeconds { get; set; } = 3600;

    public static StubAuthState For(WebApplication app) => States.GetValue(app, _ => new StubAuthState());

    public StubAccount GetOrCreateAccount(string name, string? email)
    {
        var subject = SubjectOf(name);
        var account = _accountsBySubject.GetOrAdd(subject, _ => new StubAccount
        {
            Subject = subject,
            Name = name,
            Email = string.IsNullOrWhiteSpace(email) ? $"{subject}@example.invalid" : email.Trim(),
            EmailVerified = true
        });
        return account;
    }

    public StubAccount? FindAccount(string? subjectOrName)
    {
        if (string.IsNullOrWhiteSpace(subjectOrName))
        {
            return null;
        }

        return _accountsBySubject.TryGetValue(subjectOrName, out var bySubject)
            ? bySubject
            : _accountsBySubject.TryGetValue(SubjectOf(subjectOrName), out var byName) ? byName : null;
    }

    public string IssueCode(StubAuthorizationCode code)
    {
        var value = RandomToken();
        _codes[value] = code;
        return value;
    }

    public StubAuthorizationCode? TakeCode(string code) =>
        !string.IsNullOrEmpty(code) && _codes.TryRemove(code, out var taken) ? taken : null;

    public object IssueTokens(string subject, string? refreshToken)
    {
        var accessToken = "stub-at." + RandomToken();
        _accessTokens[accessToken] = (subject, DateTimeOffset.UtcNow.AddSeconds(AccessTokenLifetimeSeconds));
        if (refreshToken is not null)
        {
            _refreshTokens.TryRemove(refreshToken, out _);
        }

        var newRefreshToken = "stub-rt." + RandomToken();
        _refreshTokens[newRefreshToken] = subject;
        // The response has no id_token, although OpenID Connect returns one from the token
        // endpoint for the authorization-code grant with the openid scope; scope is also fixed
        // rather than taken from the request.
        return new
        {
            access_token = accessToken,
            token_type = "Bearer",
            expires_in = AccessTokenLifetimeSeconds,
            refresh_token = newRefreshToken,
            scope = "openid profile email offline_access"
        };
    }

    public string? FindRefreshTokenSubject(string refreshToken) =>
        !string.IsNullOrEmpty(refreshToken) && _refreshTokens.TryGetValue(refreshToken, out var subject) ? subject : null;

    public void RevokeRefreshToken(string refreshToken) => _refreshTokens.TryRemove(refreshToken, out _);

    /// <summary>
    /// Resolves the request's bearer token: an access token this stub issued, or the client's loopback
    /// development token <c>brinorex.dev.{base64(userId:displayName:unix)}.signature</c>, which names an
    /// account: the first token of a local user id picks one (by id, else by display name, else a new one of that name) and that local user keeps it.
    /// </summary>
    public StubAccount? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var token = header["Bearer ".Length..].Trim();
        if (_accessTokens.TryGetValue(token, out var issued))
        {
            return issued.ExpiresAt > DateTimeOffset.UtcNow && _accountsBySubject.TryGetValue(issued.Subject, out var account) ? account : null;
        }

        const string devPrefix = "brinorex.dev.";
        if (token.StartsWith(devPrefix, StringComparison.Ordinal) && token.EndsWith(".signature", StringComparison.Ordinal))
        {
            try
            {
                var encoded = token[devPrefix.Length..^".signature".Length];
                var parts = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).Split(':');
                if (parts.Length >= 2)
                {
                    // The first token of a local user picks the account (by id, else by display name);
                    // later tokens of that user keep it, even after the display name changed.
                    var subject = _devTokenSubjects.GetOrAdd(parts[0], localUserId =>
                        (FindAccount(localUserId) ?? GetOrCreateAccount(string.IsNullOrWhiteSpace(parts[1]) ? localUserId : parts[1], null)).Subject);
                    return _accountsBySubject.TryGetValue(subject, out var account) ? account : null;
                }
            }
            catch (FormatException)
            {
                return null;
            }
        }

        return null;
    }

    public object ToUserInfo(StubAccount account, HttpRequest request)
    {
        var issuer = $"{request.Scheme}://{request.Host}";
        var user = Uri.EscapeDataString(account.Subject);
        return new
        {
            sub = account.Subject,
            preferred_username = account.Name,
            name = account.Name,
            email = account.Email,
            email_verified = account.EmailVerified,
            account_url = $"{issuer}/account?user={user}",
            email_verification_url = $"{issuer}/account/verify-email?user={user}",
            email_change_url = $"{issuer}/account/change-email?user={user}"
        };
    }

    private static string SubjectOf(string name)
    {
        var normalized = new string(name.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray());
        return "user-" + normalized;
    }

    private static string RandomToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
