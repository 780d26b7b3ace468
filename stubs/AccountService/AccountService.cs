/*
 * STAND-IN, not the real account service: a plain replacement for the sign-in and billing service
 * so that the library's jobs can run here. It serves the endpoints of the HTTP contract
 * (shared/contract.md) over https on 127.0.0.1 and keeps its state in memory for the life of the
 * process. Billing always answers unpaid; only test code marks an account paid, by writing into
 * AccountStore. Bodies are the library's own records, read and written through
 * AuthClientJsonContext.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.WebUtilities;
using TaldaTo.Internal;

namespace TaldaTo.Stubs;

/// <param name="Email">E-mail of the user the authorize page signs in.</param>
/// <param name="CertPath">Where the generated certificate's PEM is written.</param>
/// <param name="Port">Port on 127.0.0.1; 0 takes a free one.</param>
/// <param name="Deprecation">A <c>Lanvabex-Deprecation</c> value every reply carries, when set.</param>
public sealed record AccountServiceSettings(string Email, string CertPath, int Port = 0, string? Deprecation = null);

/// <summary>One account per e-mail. Billing fields stay unpaid unless test code sets them.</summary>
public sealed class StoredAccount(string taldaToId, string email)
{
    public string TaldaToId { get; } = taldaToId;
    public string Email { get; } = email;
    public IReadOnlyList<string> ActiveEntitlements { get; set; } = [];
    public SubscriptionStatus? Subscription { get; set; }
}

public sealed class AccountStore
{
    public ConcurrentDictionary<string, StoredAccount> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, StoredAccount> Sessions { get; } = new(StringComparer.Ordinal);
    internal ConcurrentDictionary<string, PendingCode> Codes { get; } = new(StringComparer.Ordinal);

    public StoredAccount SignIn(string email) =>
        Accounts.GetOrAdd(email, e => new StoredAccount("tt_" + NewToken()[..16], e));

    internal static string NewToken() => PKCE.GenerateState(32);
}

internal sealed record PendingCode(StoredAccount Account, string Challenge, string RedirectUri, string ClientId);

public sealed class AccountService : IAsyncDisposable
{
    private readonly WebApplication app;

    private AccountService(WebApplication app, X509Certificate2 certificate, AccountStore store)
    {
        this.app = app;
        Certificate = certificate;
        Store = store;
        BaseAddress = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
    }

    public AccountStore Store { get; }
    public X509Certificate2 Certificate { get; }
    public Uri BaseAddress { get; }

    public static async Task<AccountService> StartAsync(AccountServiceSettings settings)
    {
        var certificate = CreateCertificate(settings.CertPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, settings.Port, l => l.UseHttps(certificate)));
        var app = builder.Build();
        var store = new AccountStore();
        Map(app, settings, store);
        await app.StartAsync().ConfigureAwait(false);
        return new AccountService(app, certificate, store);
    }

    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await app.DisposeAsync().ConfigureAwait(false);
        Certificate.Dispose();
    }

    private static void Map(WebApplication app, AccountServiceSettings settings, AccountStore store)
    {
        var json = AuthClientJsonContext.Default;
        if (settings.Deprecation is { } deprecation)
        {
            var minVersion = HttpExtensions.ParseDeprecationValue(deprecation, requiresUpgrade: false)?.MinVersion;
            app.Use(async (context, next) =>
            {
                context.Response.Headers[HttpExtensions.DeprecationHeader] = deprecation;
                if (Version.TryParse(minVersion, out var min)
                    && Version.TryParse(context.Request.Headers["X-Lanvabex-Client-Version"], out var client) && client < min)
                {
                    await Error(StatusCodes.Status426UpgradeRequired, "upgrade_required", $"Client version {client} is below {min}.")
                        .ExecuteAsync(context).ConfigureAwait(false);
                    return;
                }
                await next(context).ConfigureAwait(false);
            });
        }

        app.MapGet("/oauth/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string[] required = ["response_type", "client_id", "redirect_uri", "code_challenge", "code_challenge_method", "state", "scope"];
            var missing = required.FirstOrDefault(name => string.IsNullOrEmpty(query[name]));
            if (missing is not null || query["response_type"] != "code" || query["code_challenge_method"] != "S256")
            {
                var reason = WebUtility.HtmlEncode(missing is null ? "Only response_type=code with S256 is served." : $"Missing {missing}.");
                return Results.Content($"<!doctype html><title>Bad request</title><p>{reason}</p>", "text/html", statusCode: 400);
            }

            var code = AccountStore.NewToken();
            store.Codes[code] = new PendingCode(store.SignIn(settings.Email), query["code_challenge"]!, query["redirect_uri"]!, query["client_id"]!);
            return Results.Redirect(QueryHelpers.AddQueryString(query["redirect_uri"]!,
                new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
        });

        app.MapPost("/api/auth/token", async (HttpRequest request) =>
        {
            var exchange = await ReadAsync(request, json.ExchangeRequest).ConfigureAwait(false);
            if (exchange is null || !store.Codes.TryRemove(exchange.Code, out var pending))
            {
                return Error(400, "invalid_grant", "Unknown or used authorization code.");
            }
            if (PKCE.ComputeCodeChallenge(exchange.CodeVerifier) != pending.Challenge)
            {
                return Error(400, "invalid_grant", "code_verifier does not match the code_challenge.");
            }
            if (exchange.RedirectUri != pending.RedirectUri || exchange.AppSlug != pending.ClientId)
            {
                return Error(400, "invalid_grant", "redirect_uri or client differs from the authorization request.");
            }

            var bas = AccountStore.NewToken();
            var account = pending.Account;
            store.Sessions[bas] = account;
            return Results.Json(new BasResponse
            {
                Ok = true,
                Bas = bas,
                RefreshToken = AccountStore.NewToken(),
                ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
                SessionId = AccountStore.NewToken(),
                TaldaToId = account.TaldaToId,
                Email = account.Email,
                AppSlug = exchange.AppSlug,
                ActiveEntitlements = account.ActiveEntitlements
                    .Select(key => new Entitlement
                    {
                        AppSlug = exchange.AppSlug,
                        LookupKey = key,
                        ExpiresAt = account.Subscription?.ExpiresAt,
                        Store = account.Subscription?.Platform,
                    })
                    .ToList(),
            }, json.BasResponse);
        });

        var sdk = app.MapGroup("/api/v1/sdk");
        sdk.MapGet("/whoami", (HttpRequest request) => SignedIn(request, store, account =>
            Results.Json(new TaldaTo { TaldaToId = account.TaldaToId, Email = account.Email, FetchedAt = DateTimeOffset.UtcNow }, json.TaldaTo)));

        sdk.MapGet("/entitlements", (HttpRequest request) => SignedIn(request, store, account =>
            Results.Json(new AccountEntitlements
            {
                TaldaToId = account.TaldaToId,
                ActiveEntitlements = account.ActiveEntitlements,
                Subscription = account.Subscription,
                FetchedAt = DateTimeOffset.UtcNow,
            }, json.AccountEntitlements)));

        sdk.MapPost("/data-token", (HttpRequest request) => SignedIn(request, store, _ =>
            Results.Json(new AppDataTokenResponse(AccountStore.NewToken(), null, DateTimeOffset.UtcNow.AddHours(1)), json.AppDataTokenResponse)));

        sdk.MapPost("/checkout", async (HttpRequest request) =>
        {
            var checkout = await ReadAsync(request, json.CheckoutRequest).ConfigureAwait(false);
            return SignedIn(request, store, account => checkout is null || string.IsNullOrWhiteSpace(checkout.Plan)
                ? Error(400, "invalid_request", "A plan is required.")
                : Results.Json(new CheckoutSessionResponse
                {
                    Ok = true,
                    CheckoutUrl = Under(request, "checkout"),
                    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30),
                    TaldaToId = account.TaldaToId,
                    AppSlug = checkout.AppSlug,
                    Plan = checkout.Plan,
                    PriceId = checkout.PriceId,
                }, json.CheckoutSessionResponse));
        });

        sdk.MapPost("/subscription-portal", async (HttpRequest request) =>
        {
            var portal = await ReadAsync(request, json.SubscriptionPortalRequest).ConfigureAwait(false);
            return SignedIn(request, store, account => Results.Json(new SubscriptionPortalResponse
            {
                Ok = true,
                Url = Under(request, "portal"),
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30),
                TaldaToId = account.TaldaToId,
                AppSlug = portal?.AppSlug,
            }, json.SubscriptionPortalResponse));
        });
    }

    /// <summary>Runs <paramref name="handle"/> for the account whose BAS the request carries; 401 otherwise.</summary>
    private static IResult SignedIn(HttpRequest request, AccountStore store, Func<StoredAccount, IResult> handle)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("DPoP ", StringComparison.Ordinal)
            && store.Sessions.TryGetValue(authorization["DPoP ".Length..], out var account)
            ? handle(account)
            : Error(401, "invalid_token", "Missing or unknown BAS.");
    }

    private static string Under(HttpRequest request, string path) =>
        $"{request.Scheme}://{request.Host}/{path}/{AccountStore.NewToken()}";

    private static IResult Error(int status, string error, string message) =>
        Results.Json(new ErrorBody(error, message), AuthClientJsonContext.Default.ErrorBody, statusCode: status);

    private static async Task<T?> ReadAsync<T>(HttpRequest request, JsonTypeInfo<T> type)
    {
        try
        {
            return await request.ReadFromJsonAsync(type).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>A self-signed certificate for 127.0.0.1, its PEM written to <paramref name="pemPath"/>.</summary>
    private static X509Certificate2 CreateCertificate(string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(pemPath, created.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}
