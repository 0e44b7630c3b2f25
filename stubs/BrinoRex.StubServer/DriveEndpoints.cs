// Stand-in for the Google Drive v3 and Microsoft Graph drive APIs and their sign-ins: the
// authorize pages approve at once (no account, no consent screen) and redirect back with a code;
// the token endpoints check PKCE and hand out tokens; the file calls serve the files of one local
// folder (StubServerOptions.DriveFolder). Each real host is a path prefix: /{host}/{path}.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace BrinoRex.StubServer;

internal static class DriveEndpoints
{
    private const string FolderMimeType = "application/vnd.google-apps.folder";
    private const int GraphPageSize = 100;

    private static readonly ConcurrentDictionary<string, (string Challenge, string RedirectUri, string Account)> Codes = new();
    private static readonly ConcurrentDictionary<string, string> AccessTokens = new();
    private static readonly ConcurrentDictionary<string, string> RefreshTokens = new();

    internal static void Map(WebApplication app)
    {
        app.MapGet("/accounts.google.com/o/oauth2/v2/auth", Authorize);
        app.MapPost("/oauth2.googleapis.com/token", Token);
        app.MapGet("/login.microsoftonline.com/{tenant}/oauth2/v2.0/authorize", Authorize);
        app.MapPost("/login.microsoftonline.com/{tenant}/oauth2/v2.0/token", Token);

        app.MapGet("/openidconnect.googleapis.com/v1/userinfo", (HttpContext context) =>
            Account(context) is { } account
                ? Results.Json(new { sub = account, email = account, name = account.Split('@')[0] })
                : Results.Unauthorized());
        app.MapGet("/www.googleapis.com/drive/v3/files", GoogleList);
        app.MapGet("/www.googleapis.com/drive/v3/files/{id}", GoogleFile);

        app.MapGet("/graph.microsoft.com/v1.0/me", (HttpContext context) =>
            Account(context) is { } account
                ? Results.Json(new { id = Id(account), displayName = account.Split('@')[0], userPrincipalName = account, mail = account })
                : Results.Unauthorized());
        app.MapGet("/graph.microsoft.com/v1.0/me/drive/{**rest}", GraphDrive);
    }

    /// <summary>
    /// The sign-in approves at once, with no login or consent, and takes login_hint as the account.
    /// client_id and scope are ignored. It insists on S256 PKCE, where Google and Microsoft do not
    /// require PKCE at all.
    /// </summary>
    private static IResult Authorize(HttpContext context)
    {
        var query = context.Request.Query;
        string redirectUri = query["redirect_uri"].ToString();
        if (string.IsNullOrEmpty(redirectUri) || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"]))
        {
            return Results.BadRequest(new { error = "invalid_request" });
        }

        string account = string.IsNullOrWhiteSpace(query["login_hint"]) ? "drive.user@localhost" : query["login_hint"].ToString();
        string code = NewToken();
        Codes[code] = (query["code_challenge"].ToString(), redirectUri, account);
        string separator = redirectUri.Contains('?') ? "&" : "?";
        return Results.Redirect($"{redirectUri}{separator}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(query["state"].ToString())}");
    }

    private static async Task<IResult> Token(HttpContext context, StubServerOptions options)
    {
        var form = await context.Request.ReadFormAsync();
        string account;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                if (!Codes.TryRemove(form["code"].ToString(), out var issued)
                    || issued.RedirectUri != form["redirect_uri"].ToString()
                    || issued.Challenge != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
                {
                    return Results.BadRequest(new { error = "invalid_grant" });
                }

                account = issued.Account;
                break;
            case "refresh_token":
                if (!RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out var refreshed))
                {
                    return Results.BadRequest(new { error = "invalid_grant" });
                }

                account = refreshed;
                break;
            default:
                return Results.BadRequest(new { error = "unsupported_grant_type" });
        }

        string accessToken = NewToken();
        string refreshToken = NewToken();
        AccessTokens[accessToken] = account;
        RefreshTokens[refreshToken] = account;
        // Access tokens are only looked up, never timed, so they stay valid past the stated
        // expires_in of 3600. The client id and secret are never checked, unlike the real token
        // endpoints.
        return Results.Json(new { access_token = accessToken, refresh_token = refreshToken, expires_in = 3600, token_type = "Bearer" });
    }

    private static IResult GoogleList(HttpContext context, StubServerOptions options)
    {
        if (Account(context) is null)
        {
            return Results.Unauthorized();
        }

        // q has the form: '<parent>' in parents [and name = '<name>'] and trashed = false
        string q = context.Request.Query["q"].ToString();
        var literals = ReadQueryLiterals(q);
        // Only the parents query shape is understood, and the trashed clause is ignored; real
        // Drive accepts its whole search syntax. pageToken is a plain offset here and pageSize has
        // no upper limit, unlike Drive's cap of 1000.
        if (literals.Count == 0 || !q.Contains(" in parents", StringComparison.Ordinal))
        {
            return Results.BadRequest(new { error = "unsupported query" });
        }

        string? folder = FromId(literals[0], options);
        if (folder is null || !Directory.Exists(folder))
        {
            return Results.NotFound();
        }

        var entries = Directory.EnumerateFileSystemEntries(folder)
            .OrderBy(path => path, StringComparer.Ordinal)
            .Where(path => literals.Count < 2 || Path.GetFileName(path) == literals[1])
            .ToList();
        int pageSize = int.TryParse(context.Request.Query["pageSize"], out var size) && size > 0 ? size : 100;
        int offset = int.TryParse(context.Request.Query["pageToken"], out var token) ? token : 0;
        var page = entries.Skip(offset).Take(pageSize).Select(path => GoogleItem(path, options)).ToList();
        string? next = offset + pageSize < entries.Count ? (offset + pageSize).ToString() : null;
        return Results.Json(new { nextPageToken = next, files = page });
    }

    private static IResult GoogleFile(HttpContext context, string id, StubServerOptions options)
    {
        if (Account(context) is null)
        {
            return Results.Unauthorized();
        }

        string? path = FromId(id, options);
        if (path is null || (!File.Exists(path) && !Directory.Exists(path)))
        {
            return Results.NotFound();
        }

        return context.Request.Query["alt"] == "media"
            ? File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.BadRequest()
            : Results.Json(GoogleItem(path, options));
    }

    private static IResult GraphDrive(HttpContext context, string rest, StubServerOptions options)
    {
        if (Account(context) is null)
        {
            return Results.Unauthorized();
        }

        // rest: root/children | root:/{path} | root:/{path}:/children | items/{id} | items/{id}/children | items/{id}/content
        string? path;
        string action = "item";
        if (rest == "root/children")
        {
            path = Root(options);
            action = "children";
        }
        else if (rest.StartsWith("root:/", StringComparison.Ordinal))
        {
            string relative = rest["root:/".Length..];
            if (relative.EndsWith(":/children", StringComparison.Ordinal))
            {
                relative = relative[..^":/children".Length];
                action = "children";
            }

            path = Resolve(options, Uri.UnescapeDataString(relative));
        }
        else if (rest.StartsWith("items/", StringComparison.Ordinal))
        {
            string[] parts = rest["items/".Length..].Split('/', 2);
            path = FromId(Uri.UnescapeDataString(parts[0]), options);
            action = parts.Length > 1 ? parts[1] : "item";
        }
        else
        {
            return Results.NotFound();
        }

        if (path is null || (!File.Exists(path) && !Directory.Exists(path)))
        {
            return Results.NotFound(new { error = new { code = "itemNotFound" } });
        }

        switch (action)
        {
            case "content":
                // The bytes are sent directly, whereas Graph answers /content with a 302 redirect
                // to a pre-authenticated download URL.
                return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.BadRequest();
            case "children":
                if (!Directory.Exists(path))
                {
                    return Results.BadRequest();
                }

                var entries = Directory.EnumerateFileSystemEntries(path).OrderBy(p => p, StringComparer.Ordinal).ToList();
                // Pages are a fixed 100 entries and $top is ignored, unlike Graph, which honors
                // $top; $skiptoken is a plain offset here rather than an opaque token.
                int skip = int.TryParse(context.Request.Query["$skiptoken"], out var token) ? token : 0;
                string? nextLink = null;
                if (skip + GraphPageSize < entries.Count)
                {
                    var request = context.Request;
                    var nextQuery = request.Query.Where(pair => pair.Key != "$skiptoken")
                        .Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value.ToString()))
                        .Append("$skiptoken=" + (skip + GraphPageSize));
                    nextLink = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}?{string.Join('&', nextQuery)}";
                }

                return Results.Json(new Dictionary<string, object?>
                {
                    ["value"] = entries.Skip(skip).Take(GraphPageSize).Select(entry => GraphItem(entry, options)).ToList(),
                    ["@odata.nextLink"] = nextLink,
                });
            case "item":
                return Results.Json(GraphItem(path, options));
            default:
                return Results.NotFound();
        }
    }

    /// <summary>
    /// Files always get application/octet-stream, where Drive reports a type for the file. size and
    /// modifiedTime are sent whatever the fields parameter asks, while Drive v3 leaves them out
    /// unless fields names them.
    /// </summary>
    private static object GoogleItem(string path, StubServerOptions options)
    {
        bool isFolder = Directory.Exists(path);
        return new
        {
            id = Id(Relative(path, options)),
            name = Path.GetFileName(path),
            mimeType = isFolder ? FolderMimeType : "application/octet-stream",
            size = isFolder ? null : new FileInfo(path).Length.ToString(),
            modifiedTime = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero),
        };
    }

    private static Dictionary<string, object?> GraphItem(string path, StubServerOptions options)
    {
        bool isFolder = Directory.Exists(path);
        // A folder reports size 0 here, while Graph gives a folder the total size of its contents.
        var item = new Dictionary<string, object?>
        {
            ["id"] = Id(Relative(path, options)),
            ["name"] = Path.GetFileName(path),
            ["size"] = isFolder ? 0 : new FileInfo(path).Length,
            ["lastModifiedDateTime"] = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero),
        };
        if (isFolder)
        {
            item["folder"] = new { childCount = Directory.EnumerateFileSystemEntries(path).Count() };
        }
        else
        {
            item["file"] = new { mimeType = "application/octet-stream" };
        }

        return item;
    }

    private static List<string> ReadQueryLiterals(string query)
    {
        var literals = new List<string>();
        var current = new StringBuilder();
        bool inside = false;
        for (int i = 0; i < query.Length; i++)
        {
            char c = query[i];
            if (inside && c == '\\' && i + 1 < query.Length)
            {
                current.Append(query[++i]);
            }
            else if (c == '\'')
            {
                if (inside)
                {
                    literals.Add(current.ToString());
                    current.Clear();
                }

                inside = !inside;
            }
            else if (inside)
            {
                current.Append(c);
            }
        }

        return literals;
    }

    private static string? Account(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && AccessTokens.TryGetValue(header["Bearer ".Length..], out var account)
            ? account
            : null;
    }

    private static string Root(StubServerOptions options)
        => Path.GetFullPath(options.DriveFolder ?? Path.Combine(AppContext.BaseDirectory, "drive"));

    private static string Relative(string path, StubServerOptions options)
        => Path.GetRelativePath(Root(options), path).Replace('\\', '/');

    /// <summary>Resolves a path below the drive folder; null when it would leave the folder.</summary>
    private static string? Resolve(StubServerOptions options, string relative)
    {
        string root = Root(options);
        string full = Path.GetFullPath(Path.Combine(root, relative.TrimStart('/')));
        return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    /// <summary>Ids are the base64url of the path below the drive folder; "root" is the folder.</summary>
    private static string Id(string relative) => relative is "." or "" ? "root" : Base64Url(Encoding.UTF8.GetBytes(relative));

    private static string? FromId(string id, StubServerOptions options)
    {
        if (id == "root")
        {
            return Root(options);
        }

        try
        {
            string padded = id.Replace('-', '+').Replace('_', '/');
            padded += new string('=', (4 - padded.Length % 4) % 4);
            return Resolve(options, Encoding.UTF8.GetString(Convert.FromBase64String(padded)));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
