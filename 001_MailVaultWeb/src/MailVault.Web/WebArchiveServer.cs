/*
 * Runs a small Kestrel web app inside the calling process that serves embedded GUI files and a
 * read-only JSON API over a MailArchive. StartAsync builds the host, calls Configure to register
 * three middlewares in a fixed order (UI culture, security headers with error capture, then API
 * CSRF and session checks) and the routes, and only then starts listening. The session middleware
 * stores the resolved WebUser in HttpContext.Items, and every protected handler reads it back
 * through CurrentUser. For limited users, GetAllowedFolderIds returns a folder id set, where null
 * means unrestricted, and handlers check both folder lookups and returned message rows against it.
 * StopAsync clears sessions and runs once, and DisposeAsync stops and then disposes the host.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using MailVault.Core;
using MailVault.Core.Localization;
using MimeKit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MailVault.Web;

/// <summary>
/// Local web GUI for the archive.
///
/// A Kestrel host inside the desktop app, read-only against the archive. Access only via local web accounts.
/// By default the service listens on loopback only; with LAN access it listens on all interfaces and the login
/// is the sole protection. The service always shows the current state of the archive database.
/// </summary>
public sealed class WebArchiveServer : IAsyncDisposable
{
    /// <summary>
    /// Name of the cookie holding the session token; Login writes it, Logout deletes it, and
    /// ResolveUser reads it on every API request except login.
    /// </summary>
    internal const string SessionCookie = "mv_session";
    /// <summary>
    /// Every API request other than GET or HEAD must carry this header with the exact value "1"; a
    /// plain cross-site HTML form cannot add custom headers, so it is rejected with 403.
    /// </summary>
    internal const string CsrfHeader = "X-MailVault";

    /// <summary>
    /// Upper bound for the limit query parameter of folder message pages; larger requested values
    /// are cut down by Paging.
    /// </summary>
    private const int MaxPageSize = 200;
    /// <summary>
    /// Upper bound for the limit of one search page.
    /// </summary>
    private const int MaxSearchResults = 500;
    /// <summary>
    /// Each search text parameter is trimmed and then cut to this many characters by the Get helper
    /// in Search.
    /// </summary>
    private const int MaxQueryLength = 500;

    // Content-Security-Policy: the web GUI carries no scripts, styles or images from external sources, and forbids
    // any third-party active content.
    private const string AppCsp = "default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' data:; "
        + "connect-src 'self'; frame-src 'self'; form-action 'self'; base-uri 'none'; frame-ancestors 'none'";
    // API responses are always JSON or file downloads, never renderable HTML.
    private const string ApiCsp = "default-src 'none'; frame-ancestors 'none'; sandbox";

    private readonly WebApplication _app;
    private readonly MailArchive _archive;
    private readonly WebUserStore _users;
    private readonly WebServerOptions _options;
    /// <summary>
    /// Session table for this server instance; emptied in StopAsync and pruned per user by
    /// SignOutUser.
    /// </summary>
    private readonly SessionStore _sessions = new();
    /// <summary>
    /// Failed-login tracking, keyed by remote IP and user name together.
    /// </summary>
    private readonly LoginThrottle _throttle = new();
    /// <summary>
    /// Embedded GUI files keyed by their name below wwwroot, compared case-insensitively; filled
    /// once in the constructor and only read afterwards.
    /// </summary>
    private readonly Dictionary<string, (byte[] Content, string ContentType)> _static;
    /// <summary>
    /// Captured once here because the culture middleware changes CurrentUICulture on each request;
    /// log lines then stay in the culture that was current at start, whatever the browser asked
    /// for.
    /// </summary>
    private readonly CultureInfo _logCulture = CultureInfo.CurrentUICulture;
    /// <summary>
    /// Set from 0 to 1 by the first StopAsync call; Interlocked keeps concurrent stops from running
    /// twice.
    /// </summary>
    private int _stopped;

    /// <summary>
    /// Actual bound port, read back after start; with options.Port 0 it reports the port Kestrel
    /// chose.
    /// </summary>
    public int Port { get; private set; }
    public IReadOnlyList<string> Urls { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Reachable only through StartAsync, which builds the WebApplication first and passes it in.
    /// </summary>
    private WebArchiveServer(WebApplication app, MailArchive archive, WebUserStore users, WebServerOptions options)
    {
        _app = app;
        _archive = archive;
        _users = users;
        _options = options;
        _static = LoadStaticFiles();
    }

    /// <summary>
    /// Starts the GUI server. Throws on bind failures (port in use) so the caller can report a clean error.
    /// </summary>
    public static async Task<WebArchiveServer> StartAsync(
        MailArchive archive, WebUserStore users, WebServerOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(options);
        // Port 0 passes this check and asks Kestrel for a free port; anything outside 0..65535 is
        // rejected before the host is built.
        if (options.Port is < 0 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(options), CoreText.T("Web_InvalidPort"));

        // The slim builder registers fewer default features, and the empty Args keep the process
        // command line from changing host configuration.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(WebArchiveServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            Args = Array.Empty<string>(),
        });
        // Framework log output is discarded; the server reports its own events only through the
        // options.Log callback via Log.
        builder.Logging.ClearProviders();
        // No OS console integration: the host lives inside the desktop application.
        builder.Services.AddSingleton<IHostLifetime, NoopHostLifetime>();
        // Limits how long stopping waits for requests still running before the host shuts down
        // anyway.
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));

        builder.WebHost.ConfigureKestrel(k =>
        {
            // Omits the Server response header.
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = 64 * 1024; // the GUI only sends small JSON login bodies; GET only otherwise
            k.Limits.MaxRequestHeadersTotalSize = 32 * 1024;
            // Loopback accepts only local connections; IPAddress.Any binds every IPv4 interface,
            // which is what makes LanAccess reachable from other machines.
            k.Listen(options.LanAccess ? IPAddress.Any : IPAddress.Loopback, options.Port);
        });

        var app = builder.Build();
        var server = new WebArchiveServer(app, archive, users, options);
        // Configure has to run between Build and StartAsync, because middleware and endpoints
        // cannot be added once the app is running.
        server.Configure();

        try
        {
            // A bind failure such as a port already in use surfaces here as an exception.
            await app.StartAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // The half-built host is disposed before rethrowing, so its services and any sockets
            // it opened are released.
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        var first = app.Urls.Select(u => new Uri(u.Replace("0.0.0.0", "localhost").Replace("[::]", "localhost"))).First();
        server.Port = first.Port;
        // The display URLs are built from the real port, so a dynamic port 0 still shows the right
        // number.
        server.Urls = BuildDisplayUrls(server.Port, options.LanAccess);
        server.Log(CoreText.F(server._logCulture, "Web_Started", string.Join(", ", server.Urls)));
        return server;
    }

    public async Task StopAsync()
    {
        // Only the first call continues; later or concurrent calls return at once, so DisposeAsync
        // after an explicit StopAsync does not stop the host twice.
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
            return;
        // Sessions are dropped first, so a later start with a new instance cannot reuse old tokens
        // from this one.
        _sessions.Clear();
        try
        {
            await _app.StopAsync().ConfigureAwait(false);
        }
        finally
        {
            // Written in finally, so the stop is logged even when stopping the host throws.
            Log(CoreText.T(_logCulture, "Web_Stopped"));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stop runs before dispose, so in-flight requests get the shutdown timeout set in
        // StartAsync before the host is torn down.
        await StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ Startup wiring

    /// <summary>
    /// Drops all sessions of a user (call after deleting that user from the accounts list).
    /// </summary>
    public void SignOutUser(string userName) => _sessions.RemoveUser(userName);

    /// <summary>
    /// Any exception from the caller's log callback is swallowed, so a failing log sink cannot
    /// break startup, a request or shutdown.
    /// </summary>
    private void Log(string message)
    {
        try { _options.Log?.Invoke(message); } catch { }
    }

    private static IReadOnlyList<string> BuildDisplayUrls(int port, bool lan)
    {
        var urls = new List<string> { $"http://localhost:{port}/" };
        if (!lan)
            return urls;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var ip = unicast.Address;
                    // IPv6 addresses are skipped, matching the IPv4-only IPAddress.Any listener
                    // set up in StartAsync.
                    if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip))
                        continue;
                    var b = ip.GetAddressBytes();
                    if (b is { Length: >= 2 } && b[0] == 169 && b[1] == 254) // skip APIPA link-local addresses
                        continue;
                    var url = $"http://{ip}:{port}/";
                    if (!urls.Contains(url))
                        urls.Add(url);
                }
            }
        }
        catch (NetworkInformationException) { /* best effort */ }
        return urls;
    }

    private void Configure()
    {
        var app = _app;

        // Browser UI language: use the best match from Accept-Language (this is a per-request thread property).
        app.Use(async (ctx, next) =>
        {
            // Entries with quality 0 are dropped and the rest are ordered by quality, with a
            // missing quality counting as 1.0; "de;q=0.8, en" yields en, then de. Without the
            // header the request keeps the thread's current UI culture.
            var accept = ctx.Request.GetTypedHeaders().AcceptLanguage;
            if (accept is { Count: > 0 })
            {
                var names = accept.Where(l => (l.Quality ?? 1.0) > 0).OrderByDescending(l => l.Quality ?? 1.0)
                                  .Select(l => l.Value.Value ?? "");
                // Falls back to English when none of the offered languages match.
                CultureInfo.CurrentUICulture = CoreText.Match(names) ?? CultureInfo.GetCultureInfo("en");
            }
            await next();
        });

        // Security headers on every response.
        app.Use(async (ctx, next) =>
        {
            // Headers are set before next() so they are already present when a handler starts
            // writing; handlers may still overwrite them, as MessageBody does.
            var h = ctx.Response.Headers;
            h["X-Content-Type-Options"] = "nosniff";
            h["Referrer-Policy"] = "no-referrer";
            h["X-Frame-Options"] = "DENY";
            h["Cross-Origin-Opener-Policy"] = "same-origin";
            h["Cross-Origin-Resource-Policy"] = "same-origin";
            h["Permissions-Policy"] = "camera=(), microphone=(), geolocation=()";
            // API paths get the sandboxing policy and no-store; GUI files get no-cache, so
            // browsers revalidate them instead of using a stale copy.
            var isApi = ctx.Request.Path.StartsWithSegments("/api");
            h["Content-Security-Policy"] = isApi ? ApiCsp : AppCsp;
            h["Cache-Control"] = isApi ? "no-store" : "no-cache";
            try
            {
                await next();
            }
            catch (Exception ex) when (!ctx.RequestAborted.IsCancellationRequested)
            {
                // Exceptions from aborted requests are not caught here and propagate to the host;
                // all others are logged with method and path.
                Log(CoreText.F(_logCulture, "Web_RequestError", ctx.Request.Method, ctx.Request.Path, ex.Message));
                // Once the response has started, the error can only be logged; otherwise any
                // partial response is cleared and a JSON 500 is written.
                if (!ctx.Response.HasStarted)
                {
                    ctx.Response.Clear();
                    await Error(ctx, 500, CoreText.T("Web_InternalError"));
                }
            }
        });

        // API authorization and CSRF protection (external clients are additionally blocked by the User
        // resolution: all API endpoints require a session started via /api/login).
        app.Use(async (ctx, next) =>
        {
            // Non-API paths, meaning the static GUI files, are served without any session check.
            if (!ctx.Request.Path.StartsWithSegments("/api"))
            {
                await next();
                return;
            }
            // State-changing methods need both the custom header and a same-origin Origin header;
            // GET and HEAD skip these checks but still need a session.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
            {
                if (ctx.Request.Headers[CsrfHeader] != "1" || !OriginMatches(ctx.Request))
                {
                    await Error(ctx, 403, CoreText.T("Web_Forbidden"));
                    return;
                }
            }
            // Only login is exempt from the session requirement; logout goes through it, so it
            // needs a valid session too.
            if (!ctx.Request.Path.Equals("/api/login", StringComparison.OrdinalIgnoreCase))
            {
                var user = ResolveUser(ctx);
                if (user is null)
                {
                    await Error(ctx, 401, CoreText.T("Web_NotSignedIn"));
                    return;
                }
                // Keyed by the type, so CurrentUser can cast without a null check in every handler
                // that runs after this point.
                ctx.Items[typeof(WebUser)] = user;
            }
            await next();
        });

        // Static GUI files.
        foreach (var name in _static.Keys)
        {
            // index.html is served at "/" and, below, also at "/index.html"; any other file is
            // served at its own name, such as "app.js" at "/app.js".
            var path = name == "index.html" ? "/" : "/" + name;
            // The foreach variable is a fresh variable on each pass, so every lambda captures its
            // own file name.
            app.MapGet(path, (HttpContext ctx) => ServeStatic(ctx, name));
        }
        app.MapGet("/index.html", (HttpContext ctx) => ServeStatic(ctx, "index.html"));

        // API.
        app.MapPost("/api/login", (Delegate)Login); // not the RequestDelegate overload, which drops the result
        // Because of the middleware, logout needs a valid session, the CSRF header and a matching
        // Origin.
        app.MapPost("/api/logout", Logout);
        app.MapGet("/api/me", (HttpContext ctx) =>
        {
            var u = CurrentUser(ctx);
            return Results.Json(new { user = u.UserName, isAdmin = u.IsAdmin });
        });
        app.MapGet("/api/folders", Folders);
        // The long and int route constraints reject non-numeric ids, so such paths fall through to
        // the JSON 404 catch-all.
        app.MapGet("/api/folders/{id:long}/messages", FolderMessages);
        app.MapGet("/api/search", Search);
        app.MapGet("/api/search/help", SearchHelp);
        app.MapGet("/api/messages/{id:long}", Message);
        app.MapGet("/api/messages/{id:long}/body", MessageBody);
        app.MapGet("/api/messages/{id:long}/attachments/{index:int}", Attachment);
        app.MapGet("/api/messages/{id:long}/eml", Eml);

        // Unknown API routes return 404 with a JSON body (never the GUI HTML).
        app.Map("/api/{**rest}", (HttpContext ctx) => NotFound());
    }

    private static bool OriginMatches(HttpRequest req)
    {
        var origin = req.Headers.Origin.ToString();
        if (string.IsNullOrEmpty(origin))
            return true; // no Origin header: the custom header check above still applies
        if (Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
            string.Equals(uri.Authority, req.Host.Value, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.Scheme, req.Scheme, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Writes the JSON error directly to the response, for use in middleware where no IResult is
    /// returned.
    /// </summary>
    private static Task Error(HttpContext ctx, int status, string message)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(new { error = message });
    }

    /// <summary>
    /// Used both for missing items and for items the user may not see, so the response does not
    /// show whether a hidden item exists.
    /// </summary>
    private static IResult NotFound() => Results.Json(new { error = CoreText.T("Web_NotFound") }, statusCode: 404);
    private static IResult BadRequest(string msg) => Results.Json(new { error = msg }, statusCode: 400);

    /// <summary>
    /// Only valid after the session middleware has stored the user; calling it on /api/login would
    /// throw on the null item.
    /// </summary>
    private static WebUser CurrentUser(HttpContext ctx) => (WebUser)ctx.Items[typeof(WebUser)]!;

    /// <summary>
    /// The token may be null when no cookie was sent; it is passed to the session store as is.
    /// </summary>
    private WebUser? ResolveUser(HttpContext ctx)
    {
        var token = ctx.Request.Cookies[SessionCookie];
        var session = _sessions.Get(token);
        if (session is null)
            return null;
        var user = _users.Find(session.UserName);
        // Comparing the stored password hash with the current one ends every session of a user as
        // soon as the password changes.
        if (user is null || !user.Enabled || user.PasswordHash != session.PasswordHash)
        {
            _sessions.Remove(token); // account deleted, disabled or password changed
            return null;
        }
        return user;
    }

    /// <summary>
    /// The name always comes from the routes built over _static's keys, so the lookup cannot miss.
    /// </summary>
    private IResult ServeStatic(HttpContext ctx, string name)
    {
        var (content, contentType) = _static[name];
        return Results.Bytes(content, contentType);
    }

    /// <summary>
    /// Only manifest resources whose logical name begins with "wwwroot/" are loaded, and that
    /// prefix is removed: "wwwroot/app.js" becomes "app.js" with a JavaScript content type.
    /// Extensions not in the switch are served as application/octet-stream.
    /// </summary>
    private static Dictionary<string, (byte[] Content, string ContentType)> LoadStaticFiles()
    {
        var asm = Assembly.GetExecutingAssembly();
        var files = new Dictionary<string, (byte[], string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith("wwwroot/", StringComparison.Ordinal)))
        {
            using var stream = asm.GetManifestResourceStream(name)!;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var fileName = name["wwwroot/".Length..];
            var contentType = Path.GetExtension(fileName).ToLowerInvariant() switch
            {
                ".html" => "text/html; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".svg" => "image/svg+xml",
                ".png" => "image/png",
                ".ico" => "image/x-icon",
                _ => "application/octet-stream",
            };
            files[fileName] = (ms.ToArray(), contentType);
        }
        return files;
    }

    // ------------------------------------------------------------------ Login / Logout

    private sealed record LoginRequest(string User, string Password);

    /// <summary>
    /// A body that is not valid JSON, has the wrong content type or cannot be read returns 400.
    /// Empty or overlong names or passwords get the same 401 as a wrong password, without being
    /// counted by the throttle.
    /// </summary>
    private async Task<IResult> Login(HttpContext ctx)
    {
        LoginRequest? req;
        try
        {
            req = await ctx.Request.ReadFromJsonAsync<LoginRequest>(ctx.RequestAborted);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or BadHttpRequestException)
        {
            return BadRequest(CoreText.T("Web_BadRequest"));
        }
        var userName = (req?.User ?? "").Trim();
        var password = req?.Password ?? "";
        if (userName.Length == 0 || userName.Length > 64 || password.Length == 0 || password.Length > 1024)
            return Results.Json(new { error = CoreText.T("Web_LoginFailed") }, statusCode: 401);

        // Requests without a known remote address all share the single key "?".
        var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
        // The lockout check runs before password verification, so locked-out attempts cost no hash
        // work; Retry-After is rounded up, for example 12.3 seconds becomes 13.
        var lockout = _throttle.GetLockout(ip, userName);
        if (lockout is { } until)
        {
            ctx.Response.Headers.RetryAfter = Math.Ceiling(until.TotalSeconds).ToString(CultureInfo.InvariantCulture);
            return Results.Json(new { error = CoreText.F("Web_TooManyAttempts", Math.Ceiling(until.TotalSeconds).ToString("0", CultureInfo.InvariantCulture)) }, statusCode: 429);
        }

        // Password verification runs on a background thread; Kestrel threads stay free for other requests.
        WebUser? user = await Task.Run(() => _users.Verify(userName, password)).ConfigureAwait(false);
        // Unknown users and wrong passwords get the same 401 text, and each failure is counted for
        // this IP and user name pair.
        if (user is null)
        {
            _throttle.RegisterFailure(ip, userName);
            Log(CoreText.F(_logCulture, "Web_LoginFailedLog", userName, ip));
            return Results.Json(new { error = CoreText.T("Web_LoginFailed") }, statusCode: 401);
        }

        _throttle.RegisterSuccess(ip, userName);
        // Any session this browser already had is removed, so it is not left valid alongside the
        // new token.
        _sessions.Remove(ctx.Request.Cookies[SessionCookie]); // old session of this browser
        // The password hash is stored with the session so ResolveUser can detect later password
        // changes.
        var token = _sessions.Create(user.UserName, user.PasswordHash);
        // Secure follows the request scheme; the listener set up in StartAsync is plain HTTP,
        // where a Secure cookie would not be sent back.
        ctx.Response.Cookies.Append(SessionCookie, token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Path = "/",
            Secure = ctx.Request.IsHttps,
            IsEssential = true,
        });
        Log(CoreText.F(_logCulture, "Web_LoginLog", user.UserName, ip));
        return Results.Json(new { user = user.UserName, isAdmin = user.IsAdmin });
    }

    private IResult Logout(HttpContext ctx)
    {
        _sessions.Remove(ctx.Request.Cookies[SessionCookie]);
        // Path must match the one used when the cookie was set, or the browser would keep the
        // cookie.
        ctx.Response.Cookies.Delete(SessionCookie, new CookieOptions { Path = "/", HttpOnly = true, SameSite = SameSiteMode.Strict });
        return Results.NoContent();
    }

    // ------------------------------------------------------------------ Folders

    private sealed record FolderNode(long Id, string Name, string? Path, long Count, long Total, List<FolderNode> Children);

    /// <summary>
    /// Only the node passed in gets a path; its descendants get null, since the client can build
    /// their paths from the tree. Count is the folder's own message count and Total its TotalCount.
    /// </summary>
    private static FolderNode ToNode(ArchiveFolder f, string? path) => new(
        f.Id, f.Name, path, f.MessageCount, f.TotalCount, f.Children.Select(c => ToNode(c, null)).ToList());

    /// <summary>Top-level nodes the user may see: allowed folders, or their maximal allowed folders for limited users.</summary>
    private static List<ArchiveFolder> VisibleRoots(List<ArchiveFolder> tree, HashSet<long>? allowed)
    {
        // A null allowed set means no restriction, and the whole tree is returned unchanged.
        if (allowed is null)
            return tree;
        var result = new List<ArchiveFolder>();
        // The walk stops at the first allowed folder on each branch, so an allowed folder nested
        // inside another allowed one is not listed again. With allowed {5, 7} and 7 a child of 5,
        // only 5 is returned, and 7 appears among its children.
        void Walk(ArchiveFolder f)
        {
            if (allowed.Contains(f.Id)) { result.Add(f); return; }
            foreach (var child in f.Children) Walk(child);
        }
        foreach (var root in tree) Walk(root);
        return result;
    }

    /// <summary>
    /// Depth-first search over the folder tree; returns the first folder with the id, or null.
    /// </summary>
    private static ArchiveFolder? FindFolder(IEnumerable<ArchiveFolder> nodes, long id)
    {
        foreach (var n in nodes)
        {
            if (n.Id == id) return n;
            var found = FindFolder(n.Children, id);
            if (found is not null) return found;
        }
        return null;
    }

    private IResult Folders(HttpContext ctx)
    {
        var user = CurrentUser(ctx);
        var tree = _archive.GetFolderTree();
        var allowed = WebUserStore.GetAllowedFolderIds(user, tree);
        var roots = VisibleRoots(tree, allowed);
        // Limited users get the full path of each visible root, since its parent folders are not shown.
        return Results.Json(roots.Select(r => ToNode(r, allowed is null ? null : _archive.GetFolderPath(r.Id))).ToList());
    }

    /// <summary>
    /// The kind is set to Utc so the JSON date is written with a UTC marker rather than as an
    /// unzoned time.
    /// </summary>
    private static object ToJson(MessageSummary m)
    {
        var (displayName, address) = SplitSender(m.From);
        return new
        {
            id = m.Id,
            folderId = m.FolderId,
            folderPath = m.FolderPath,
            date = DateTime.SpecifyKind(m.DateUtc, DateTimeKind.Utc),
            from = m.From,
            fromName = displayName,
            fromAddress = address,
            to = m.To,
            subject = m.Subject,
            size = m.Size,
            hasAttachments = m.HasAttachments,
        };
    }

    /// <summary>Splits a raw From header into display name and address; without a display name the address is used as name.</summary>
    internal static (string Name, string Address) SplitSender(string? from)
    {
        // A header with a display name and a mailbox gives both parts; a bare mailbox gives the
        // address as both name and address; text that does not parse comes back whole as the name
        // with an empty address.
        if (string.IsNullOrWhiteSpace(from))
            return ("", "");
        if (InternetAddressList.TryParse(from, out var list) && list.Mailboxes.FirstOrDefault() is { } m)
            return (string.IsNullOrWhiteSpace(m.Name) ? m.Address : m.Name, m.Address);
        return (from, "");
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators. A bad offset becomes 0; a bad,
    /// missing or non-positive limit becomes the default. The offset is then clamped to
    /// 0..1,000,000 and the limit to maxLimit, so limit=1000 on a folder page gives 200.
    /// </summary>
    private static (int offset, int limit) Paging(HttpRequest req, int defLimit, int maxLimit)
    {
        int.TryParse(req.Query["offset"], NumberStyles.None, CultureInfo.InvariantCulture, out var offset);
        if (!int.TryParse(req.Query["limit"], NumberStyles.None, CultureInfo.InvariantCulture, out var limit) || limit <= 0)
            limit = defLimit;
        return (Math.Clamp(offset, 0, 1_000_000), Math.Min(limit, maxLimit));
    }

    private IResult FolderMessages(HttpContext ctx, long id)
    {
        var user = CurrentUser(ctx);
        var tree = _archive.GetFolderTree();
        var allowed = WebUserStore.GetAllowedFolderIds(user, tree);
        var folder = FindFolder(tree, id);
        // An unknown folder and a forbidden folder both give the same 404.
        if (folder is null || (allowed is not null && !allowed.Contains(id)))
            return NotFound();
        // Only values that IsTrue reads as true enable recursion; any other value, or none, means
        // this folder alone.
        var recursive = IsTrue(ctx.Request.Query["recursive"]) == true;

        var (offset, limit) = Paging(ctx.Request, 50, MaxPageSize);
        // The archive is asked for offset + limit rows, which are filtered by allowed folders
        // before skipping, so a page can come back shorter than limit when rows from hidden
        // subfolders are removed.
        var rows = _archive.GetMessages(id, recursive, offset + limit)
            .Where(m => allowed is null || allowed.Contains(m.FolderId))
            .Skip(offset).Select(ToJson).ToList();
        return Results.Json(new
        {
            total = recursive ? folder.TotalCount : folder.MessageCount,
            offset, limit, messages = rows,
        });
    }

    /// <summary>
    /// Accepts German and English yes/no words and 1/0 in any case; anything else, including a
    /// missing value, gives null.
    /// </summary>
    private static bool? IsTrue(string? v) => v?.Trim().ToLowerInvariant() switch
    {
        "true" or "ja" or "yes" or "1" => true,
        "nein" or "no" or "false" or "0" => false,
        _ => null,
    };

    /// <summary>
    /// Returns true with a null value for empty input, and false only for text that is not in
    /// year-month-day form with zero-padded parts.
    /// </summary>
    private static bool TryDate(string? s, out DateTime? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(s))
            return true;
        if (DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            value = d;
            return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ Search

    private IResult SearchHelp() => Results.Json(new
    {
        examples = SearchSyntax.Examples.Select(e => new { example = e.Example, meaning = e.Meaning }),
    });

    /// <summary>
    /// Returns false for unknown values, which Search turns into a 400. A recognised range
    /// overwrites the DateRange that Search set from dateFrom and dateTo.
    /// </summary>
    private static bool TryRange(string? s, SearchCriteria c)
    {
        switch (s?.Trim().ToLowerInvariant())
        {
            case null or "" or "all":
                return true;
            case "30d":
                c.DateRange = DateRangeType.NotOlderThanDays;
                c.Days = 30;
                return true;
            case "thisyear":
                c.DateRange = DateRangeType.ThisYear;
                return true;
            case "lastyear":
                c.DateRange = DateRangeType.LastYear;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Positive search words of the GUI query (for client-side result highlighting).</summary>
    internal static List<string> HighlightTerms(SearchCriteria c)
    {
        var terms = new List<string>();
        void Add(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            var tokens = new List<string>();
            var sb = new StringBuilder();
            var quoted = false;
            foreach (var ch in text)
            {
                if (ch == '"')
                    quoted = !quoted;
                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (sb.Length > 0) { tokens.Add(sb.ToString()); sb.Clear(); }
                }
                else sb.Append(ch);
            }
            if (sb.Length > 0) tokens.Add(sb.ToString());
            foreach (var token in tokens)
            {
                if (token.StartsWith('-') || token is "OR" or "AND" or "NOT")
                    continue;
                foreach (var w in token.Split(new[] { ' ', '"' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var word = w.Trim('*', '(', ')');
                    if (word.Length >= 2 && !terms.Contains(word, StringComparer.OrdinalIgnoreCase))
                        terms.Add(word);
                }
            }
        }
        Add(c.Query);
        Add(c.Subject);
        return terms.Take(20).ToList();
    }

    /// <summary>
    /// Validates dates, folder and sort first, then builds the criteria and lets SearchSyntax.Apply
    /// rewrite them; its ArgumentException messages go back to the client as 400 text.
    /// </summary>
    private IResult Search(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        var user = CurrentUser(ctx);
        string? Get(string key)
        {
            var v = q[key].ToString().Trim();
            return v.Length == 0 ? null : v.Length > MaxQueryLength ? v[..MaxQueryLength] : v;
        }

        if (!TryDate(q["dateFrom"], out var dateFrom) || !TryDate(q["dateTo"], out var dateTo))
            return BadRequest(CoreText.T("Web_BadDate"));

        long? folderId = null;
        if (!string.IsNullOrEmpty(q["folder"]))
        {
            if (!long.TryParse(q["folder"], NumberStyles.None, CultureInfo.InvariantCulture, out var parsedFolder))
                return BadRequest(CoreText.T("Web_BadFolder"));
            folderId = parsedFolder;
        }

        var sortMode = q["sort"].ToString().Trim().ToLowerInvariant();
        if (sortMode is not ("" or "date" or "relevance"))
            return BadRequest(CoreText.T("Web_BadSort"));

        var criteria = new SearchCriteria
        {
            Query = Get("q"),
            From = Get("from"),
            To = Get("to"),
            HasAttachments = IsTrue(q["attachments"]),
            DateRange = dateFrom is not null || dateTo is not null ? DateRangeType.Custom : DateRangeType.None,
            DateFrom = dateFrom,
            DateTo = dateTo,
            SortByRelevance = sortMode == "relevance",
        };
        if (!TryRange(q["range"], criteria))
            return BadRequest(CoreText.T("Web_BadRange"));
        try
        {
            SearchSyntax.Apply(criteria);
        }
        catch (ArgumentException ex)
        {
            // invalid query syntax
            return BadRequest(ex.Message);
        }

        var (offset, limit) = Paging(ctx.Request, 100, MaxSearchResults);
        var highlight = HighlightTerms(criteria);

        // Relevance order only takes effect when there is free-text query text; otherwise results
        // are sorted by date.
        var useRelevance = criteria.SortByRelevance && !string.IsNullOrWhiteSpace(criteria.Query);
        var orderName = useRelevance ? "relevance" : "date";
        // Empty criteria without a folder return an empty page without querying the archive.
        if (criteria.IsEmpty && folderId is null)
            return Results.Json(new { offset, limit, hasMore = false, orderBy = orderName, highlight, messages = Array.Empty<object>() });

        var tree = _archive.GetFolderTree();
        var allowed = WebUserStore.GetAllowedFolderIds(user, tree);
        if (folderId is not null)
        {
            if (FindFolder(tree, folderId.Value) is null || (allowed is not null && !allowed.Contains(folderId.Value)))
                return NotFound();
            criteria.FolderId = folderId;
        }
        // Searches always include subfolders; for limited users the allowed roots are also passed
        // into the criteria, and the rows are checked against the allowed set again below.
        criteria.FolderRecurse = true;
        if (allowed is not null)
            criteria.AllowedFolderIds = VisibleRoots(tree, allowed).Select(r => r.Id).ToList();

        List<MessageSummary> raw;
        try
        {
            // One row beyond the page is requested to detect a further page: offset 100 and limit
            // 100 fetch 201 rows, and after filtering, skipping 100 and taking 101, a 101st row
            // sets hasMore.
            raw = _archive.Search(criteria, offset + limit + 1);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
        IEnumerable<MessageSummary> filtered = raw
            .Where(m => allowed is null || allowed.Contains(m.FolderId))
            .DistinctBy(m => m.Id);
        // Date order: newest first, with the Id as a stable tie-breaker between pages.
        if (!useRelevance)
            filtered = filtered.OrderByDescending(m => m.DateUtc).ThenByDescending(m => m.Id);
        // Skip and take run after filtering and de-duplication, so hidden or repeated rows shorten
        // the page rather than shifting later pages.
        var paged = filtered.Skip(offset).Take(limit + 1).ToList();

        return Results.Json(new
        {
            offset,
            limit,
            hasMore = paged.Count > limit,
            orderBy = orderName,
            highlight,
            messages = paged.Take(limit).Select(ToJson).ToList(),
        });
    }

    // ------------------------------------------------------------------ Message endpoints

    /// <summary>
    /// Checks whether the remote user may see a message: it exists and lies within an allowed folder (all for admins).
    /// </summary>
    private MessageSummary? Authorize(HttpContext ctx, long id)
    {
        // Unknown ids and messages in folders the user may not access both return null, and
        // callers turn both into the same 404.
        var summary = _archive.GetSummary(id);
        if (summary is null)
            return null;
        var user = CurrentUser(ctx);
        if (!user.IsAdmin && !WebUserStore.CanAccessFolder(user, summary.FolderId, _archive))
            return null;
        return summary;
    }

    private IResult Message(HttpContext ctx, long id)
    {
        var summary = Authorize(ctx, id);
        if (summary is null)
            return NotFound();
        var msg = _archive.LoadMessage(id);
        var plain = MailRenderer.PlainText(msg);
        // Plain text longer than one million characters is cut at that length and followed by a
        // translated marker line.
        if (plain.Length > 1_000_000)
            plain = plain[..1_000_000] + "\n" + CoreText.T("Web_Truncated");

        return Results.Json(new
        {
            id,
            folderId = summary.FolderId,
            folderPath = summary.FolderPath,
            subject = msg.Subject ?? "",
            from = MessageIndexer.FormatAddresses(msg.From),
            to = MessageIndexer.FormatAddresses(msg.To),
            cc = MessageIndexer.FormatAddresses(msg.Cc),
            date = msg.Date == DateTimeOffset.MinValue
                ? new DateTimeOffset(DateTime.SpecifyKind(summary.DateUtc, DateTimeKind.Utc))
                : msg.Date,
            size = summary.Size,
            hasHtml = msg.HtmlBody is not null,
            attachments = MailRenderer.DescribeAttachments(msg).Select(a => new { a.Index, a.Name, a.Size, a.ContentType }),
            body = plain,
        });
    }

    /// <summary>
    /// Replaces the API headers set by the middleware: the body gets its own content policy, and
    /// SAMEORIGIN lets the GUI show it in a frame, which the GUI policy allows through frame-src
    /// 'self'.
    /// </summary>
    private IResult MessageBody(HttpContext ctx, long id)
    {
        if (Authorize(ctx, id) is null)
            return NotFound();
        var msg = _archive.LoadMessage(id);
        // The body policy allows remote content only when external content is not blocked.
        var h = ctx.Response.Headers;
        // Remote content is allowed by the body policy only when the BlockExternalContent option
        // is off.
        h["Content-Security-Policy"] = MailRenderer.BodyCsp(!_options.BlockExternalContent);
        h["X-Frame-Options"] = "SAMEORIGIN";
        h["Cache-Control"] = "no-store";
        return Results.Text(MailRenderer.BuildHtml(msg), "text/html; charset=utf-8");
    }

    /// <summary>
    /// The index is a position in GetAttachments' list, matching the Index values listed by
    /// Message; out-of-range values give 404.
    /// </summary>
    private IResult Attachment(HttpContext ctx, long id, int index)
    {
        if (Authorize(ctx, id) is null)
            return NotFound();
        var msg = _archive.LoadMessage(id);
        var atts = MailRenderer.GetAttachments(msg);
        if (index < 0 || index >= atts.Count)
            return NotFound();
        var part = atts[index];
        // The generic binary content type makes browsers download the attachment instead of
        // rendering it.
        return Results.File(MailRenderer.GetAttachmentContent(part), "application/octet-stream",
            Exporter.SafeName(MailRenderer.AttachmentName(part)));
    }

    /// <summary>
    /// Serves the stored raw message bytes; the file name is the subject, or a translated default
    /// when the subject is blank, passed through SafeName with 100 and given an .eml extension.
    /// </summary>
    private IResult Eml(HttpContext ctx, long id)
    {
        var summary = Authorize(ctx, id);
        if (summary is null)
            return NotFound();
        var raw = _archive.GetRawMessage(id);
        var fileName = Exporter.SafeName(
            string.IsNullOrWhiteSpace(summary.Subject) ? CoreText.T("Web_MessageFileName") : summary.Subject, 100) + ".eml";
        return Results.File(raw, "application/octet-stream", fileName);
    }

    /// <summary>
    /// Both methods finish at once, so the host neither waits for console signals nor stops on
    /// them; only StartAsync, StopAsync and DisposeAsync control its lifetime.
    /// </summary>
    private sealed class NoopHostLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
