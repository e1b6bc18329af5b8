/*
 * Turns the API into a signed-in server mode when Server:Enabled is set; otherwise only a
 * desktop-mode session query is mapped. Configure validates the public origin and the data
 * directory. It then registers the account store, a login throttle, data protection keys kept on
 * disk, and an eight-hour cookie scheme whose sessions are rechecked against the store on each
 * request. UseServerSecurity needs Configure's services and does several things. It takes an
 * exclusive lock file in the data directory and adds a middleware that rejects off-origin or
 * unmarked state-changing /api requests. It runs authentication and authorization, then a second
 * middleware that demands a session, and maps the session, login and logout endpoints.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Net;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;

namespace GarvoVan.Api.Server;

/// <summary>
/// Session boundary gating every /api/* route: origin, authentication,
/// CSRF and request-size defenses.
/// </summary>
public static class ServerSecurity
{
    /// <summary>
    /// Name of the cookie scheme, used at registration and in every SignIn and SignOut call.
    /// </summary>
    private const string Scheme = "GarvoVanServer";
    /// <summary>
    /// Claim holding the store's session id, which SessionIsActive, login and logout read back.
    /// </summary>
    private const string SessionClaim = "garvovan_session";
    internal const string AdminPolicy = "ServerAdministrator";
    /// <summary>
    /// Role value added at login for admin accounts and required by AdminPolicy.
    /// </summary>
    private const string AdminRole = "administrator";

    /// <summary>
    /// Resolves Server:DataPath against the content root, defaulting to ../server-data. It throws
    /// if the data directory and the web root overlap in either direction, so private data can't
    /// sit under the publicly served root.
    /// </summary>
    public static string DataPath(IHostEnvironment environment, IConfiguration config)
    {
        var path = Path.GetFullPath(config["Server:DataPath"] ?? "../server-data", environment.ContentRootPath);
        var web = (environment as IWebHostEnvironment)?.WebRootPath ?? Path.Combine(environment.ContentRootPath, "wwwroot");
        if (ContainsDirectory(web, path) || ContainsDirectory(path, web))
            throw new InvalidOperationException("Server:DataPath and the public web root must be separate directories.");
        return path;
    }

    /// <summary>
    /// True when child equals parent or lies below it. GetRelativePath returns "." for the same
    /// directory, a rooted path across drives, and a leading ".." segment outside. For example,
    /// parent /srv/app and child /srv/app/data give "data", which is true, while child /srv/data
    /// gives "../data", which is false.
    /// </summary>
    private static bool ContainsDirectory(string parent, string child)
    {
        var relative = Path.GetRelativePath(parent, child);
        return !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    public static bool Configure(WebApplicationBuilder builder)
    {
        // Returns false and registers nothing when Server:Enabled is false or absent.
        if (!builder.Configuration.GetValue<bool>("Server:Enabled"))
            return false;
        // The origin must be absolute and must be HTTPS, or HTTP on a loopback host. It must also
        // be bare: a path, query, fragment or user info makes it fail.
        if (!Uri.TryCreate(builder.Configuration["Server:PublicOrigin"], UriKind.Absolute, out var origin) ||
            (origin.Scheme != Uri.UriSchemeHttps &&
             (origin.Scheme != Uri.UriSchemeHttp || !origin.IsLoopback)) ||
            origin.PathAndQuery != "/" || origin.Fragment != "" || origin.UserInfo != "")
            throw new InvalidOperationException("Set Server:PublicOrigin to the public HTTPS origin, or a loopback HTTP origin for development.");
        var dataPath = DataPath(builder.Environment, builder.Configuration);
        builder.Services.AddSingleton(new ServerOrigin(origin));
        builder.Services.AddSingleton(new ServerAccounts(dataPath));
        builder.Services.AddSingleton<LoginGuard>();
        // Keys protecting the session cookie persist under the data path, so cookies survive
        // restarts that use the same data directory.
        builder.Services.AddDataProtection().SetApplicationName("GarvoVan.Server")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataPath, "keys")));
        builder.Services.AddAuthentication(Scheme).AddCookie(Scheme, options =>
        {
            // Browsers accept a __Host- cookie only over HTTPS with Path=/ and no Domain, so that
            // prefix is used only for an HTTPS origin.
            options.Cookie.Name = origin.Scheme == Uri.UriSchemeHttps
                ? "__Host-GarvoVan.Session"
                : "GarvoVan.DevSession";
            options.Cookie.Path = "/";
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
            options.Cookie.SecurePolicy = origin.Scheme == Uri.UriSchemeHttps
                ? CookieSecurePolicy.Always
                : CookieSecurePolicy.SameAsRequest;
            // The lifetime is fixed and activity doesn't extend it; login also sets ExpiresUtc
            // from the store's session expiry.
            options.SlidingExpiration = false;
            options.ExpireTimeSpan = TimeSpan.FromHours(8);
            options.Events.OnValidatePrincipal = context =>
            {
                // Runs for each request carrying the cookie; a session the account store no longer
                // reports active gets its principal rejected.
                if (!SessionIsActive(context.Principal, context.HttpContext)) context.RejectPrincipal();
                return Task.CompletedTask;
            };
            // API clients get bare 401 and 403 status codes instead of the cookie handler's
            // default redirects.
            options.Events.OnRedirectToLogin = context =>
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            };
            options.Events.OnRedirectToAccessDenied = context =>
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            };
        });
        builder.Services.AddAuthorization(options => options.AddPolicy(AdminPolicy, policy => policy
            .RequireAuthenticatedUser()
            .RequireRole(AdminRole)));
        return true;
    }

    internal static bool SessionIsActive(ClaimsPrincipal? user, HttpContext context)
    {
        // Both the session id and the user id claims must be present, and the store is asked about
        // that pair together with the admin role the cookie claims.
        var sid = user?.FindFirstValue(SessionClaim);
        var uid = user?.FindFirstValue(ClaimTypes.NameIdentifier);
        return sid != null && uid != null &&
            context.RequestServices.GetRequiredService<ServerAccounts>().IsActive(sid, uid, user!.IsInRole(AdminRole));
    }

    private sealed record ServerOrigin(Uri Address);

    private sealed record LoginInput(string Username, string Password);

    /// <summary>
    /// At most four logins run at once. The bucket allows bursts of 120 attempts, refilled at 10
    /// every 5 seconds, with no queueing.
    /// </summary>
    private sealed class LoginGuard : IDisposable
    {
        public SemaphoreSlim Concurrency { get; } = new(4);
        public TokenBucketRateLimiter Rate { get; } = new(new TokenBucketRateLimiterOptions
        {
            TokenLimit = 120,
            TokensPerPeriod = 10,
            ReplenishmentPeriod = TimeSpan.FromSeconds(5),
            QueueLimit = 0,
            AutoReplenishment = true
        });

        public void Dispose()
        {
            Concurrency.Dispose();
            Rate.Dispose();
        }
    }

    /// <summary>
    /// In server mode every /api route is limited to the configured origin,
    /// state-changing requests must carry the X-GarvoVan-Request header,
    /// and all routes except the session query and login require an
    /// authenticated session matching any asserted user header.
    /// </summary>
    public static void UseServerSecurity(this WebApplication app, bool enabled)
    {
        // Desktop mode has no authentication middleware, and the session query always reports no
        // user.
        if (!enabled)
        {
            app.MapGet("/api/session", () => Results.Ok(new { mode = "desktop", user = (object?)null }));
            app.UseAuthorization();
            return;
        }
        var origin = app.Services.GetRequiredService<ServerOrigin>().Address;
        // Opened with FileShare.None and held until shutdown, so a second server on the same data
        // directory fails here instead of sharing the store.
        var instance = new FileStream(Path.Combine(ServerSecurity.DataPath(app.Environment, app.Configuration), ".server.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        app.Lifetime.ApplicationStopped.Register(instance.Dispose);
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api"))
            {
                await next();
                return;
            }
            // API responses carry session state and must not be stored by caches.
            context.Response.Headers.CacheControl = "no-store";
            var request = context.Request;
            // Caps bodies at 4096 bytes for login and admin routes, but only where the server
            // still allows changing the limit.
            if (request.Path.StartsWithSegments("/api/admin") || request.Path == "/api/session/login")
            {
                var bodyLimit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                if (bodyLimit is { IsReadOnly: false })
                {
                    bodyLimit.MaxRequestBodySize = 4096;
                }
            }
            // The request's scheme and host must equal the configured origin. With plain HTTP the
            // client must also be loopback, with IPv4-mapped addresses unwrapped first; a missing
            // remote address passes.
            var sameOrigin = request.Scheme == origin.Scheme &&
                Uri.TryCreate($"{request.Scheme}://{request.Host}", UriKind.Absolute, out var requested) &&
                requested == origin &&
                (origin.Scheme != Uri.UriSchemeHttp ||
                    context.Connection.RemoteIpAddress is not { } remoteIp || IPAddress.IsLoopback(remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp));
            if (!sameOrigin)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method) &&
                (request.Headers["X-GarvoVan-Request"].ToString() != "1" ||
                    (request.Headers.TryGetValue("Origin", out var sourceOrigin) &&
                        !string.Equals(sourceOrigin, origin.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            await next();
        });
        // Authentication sits after the origin checks and before the session middleware, which
        // reads context.User.
        app.UseAuthentication();
        app.UseAuthorization();
        app.Use(async (context, next) =>
        {
            var request = context.Request;
            if (request.Path.StartsWithSegments("/api"))
            {
                // Only the session query and login pass without a session. A sent
                // X-GarvoVan-User must equal the signed-in user's id.
                var isSession = HttpMethods.IsGet(request.Method) && request.Path == "/api/session";
                var isLogin = HttpMethods.IsPost(request.Method) && request.Path == "/api/session/login";
                if (!isSession && !isLogin &&
                    (context.User.Identity?.IsAuthenticated != true ||
                     (request.Headers.TryGetValue("X-GarvoVan-User", out var asserted) &&
                      asserted.ToString() != context.User.FindFirstValue(ClaimTypes.NameIdentifier))))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            await next();
        });

        // An anonymous caller gets mode "server" with a null user.
        app.MapGet("/api/session", (HttpContext ctx) => Session(ctx.User));
        app.MapPost("/api/session/login", async (LoginInput input, HttpContext context,
            ServerAccounts accounts, LoginGuard guard) =>
        {
            // Malformed input gets 401 before it takes a throttle slot or reaches the store.
            if (!ServerAccounts.ValidUsername(input.Username) ||
                input.Password is not { Length: > 0 and <= 128 })
                return Results.Unauthorized();
            // Wait(0) never blocks, so a fifth concurrent login gets 429 at once; the finally
            // releases only a slot taken here.
            if (!guard.Concurrency.Wait(0)) return Busy(context);
            try
            {
                // The token is spent even when the password is wrong, so failed guesses drain the
                // bucket.
                using var slot = guard.Rate.AttemptAcquire();
                if (!slot.IsAcquired) return Busy(context);
                var session = accounts.Login(input.Username, input.Password);
                if (session == null) return Results.Unauthorized();
                // An existing session from this browser is ended in the store before the new
                // cookie replaces it.
                var previous = context.User.FindFirstValue(SessionClaim);
                if (previous != null) accounts.Logout(previous);
                var claims = new ClaimsIdentity(
                [
                    new Claim(ClaimTypes.NameIdentifier, session.Id),
                    new Claim(ClaimTypes.Name, session.Username),
                    new Claim(SessionClaim, session.SessionId)
                ], Scheme);
                if (session.IsAdmin) claims.AddClaim(new Claim(ClaimTypes.Role, AdminRole));
                var principal = new ClaimsPrincipal(claims);
                // The cookie expires with the store's session, not just the 8-hour default.
                await context.SignInAsync(Scheme, principal,
                    new AuthenticationProperties { ExpiresUtc = session.Expires });
                return Session(principal);
            }
            finally
            {
                guard.Concurrency.Release();
            }
        });
        // Reached only with a valid session, since the session middleware exempts just the session
        // query and login.
        app.MapPost("/api/session/logout", async (HttpContext ctx, ServerAccounts accounts) =>
        {
            accounts.Logout(ctx.User.FindFirstValue(SessionClaim));
            await ctx.SignOutAsync(Scheme);
            return Session(new ClaimsPrincipal());
        });
    }

    /// <summary>
    /// Builds the session reply shared by the query, login and logout endpoints.
    /// </summary>
    private static IResult Session(ClaimsPrincipal principal) =>
        Results.Ok(new
        {
            mode = "server",
            user = principal.Identity?.IsAuthenticated == true
                ? new
                {
                    id = principal.FindFirstValue(ClaimTypes.NameIdentifier),
                    username = principal.Identity!.Name,
                    isAdmin = principal.IsInRole(AdminRole)
                }
                : null
        });

    /// <summary>
    /// Sends 429 with a Retry-After of 5 seconds, matching the bucket's replenishment period.
    /// </summary>
    private static IResult Busy(HttpContext context)
    {
        context.Response.Headers.RetryAfter = "5";
        return Results.StatusCode(StatusCodes.Status429TooManyRequests);
    }
}
