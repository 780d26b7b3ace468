/*
 * Sends every token exchange and signed-in call through one private send path. The calling methods
 * only pick the authority or identity base URL and, for posts, a source-generated JSON body.
 * SendAsync then adds the client headers and a DPoP proof tied to that URL, the method and the
 * optional BAS. Each reply is checked for a deprecation policy, then for 426, then for other
 * failures, then for an empty or incomplete body. Callers therefore get either a parsed reply or
 * an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace TaldaTo.Internal;

/// <summary>
/// The manager's server side. Trades an authorization code for a BAS at the authority and makes
/// the signed-in calls under the identity URL with <c>Authorization: DPoP &lt;bas&gt;</c>. Every
/// request carries the client headers and a fresh DPoP proof; every reply is read for a
/// deprecation policy before its status is checked.
/// </summary>
internal sealed class AuthClient
{
    private readonly HttpClient _http;
    private readonly LanvabexConfig _config;
    /// <summary>
    /// Called for each reply that carries a deprecation policy, failing replies included, before
    /// the status is looked at.
    /// </summary>
    private readonly Action<LibVersionPolicy> _onDeprecation;
    private readonly DPoPSigner _dpopSigner;

    internal AuthClient(HttpClient http, LanvabexConfig config, Action<LibVersionPolicy> onDeprecation, DPoPSigner dpopSigner)
    {
        _http = http;
        _config = config;
        _onDeprecation = onDeprecation;
        _dpopSigner = dpopSigner;
    }

    internal Task<BasResponse> ExchangeAuthCodeAsync(string code, string codeVerifier, CancellationToken ct, string? redirectUri = null)
    {
        var request = new ExchangeRequest(_config.AppSlug, code, codeVerifier, _config.ClientVersion, redirectUri);
        // No BAS is passed here, so the proof is made without one and no Authorization header is
        // sent. The leading slash resolves the path from the host root of AuthorityUrl.
        return SendAsync(HttpMethod.Post, new Uri(_config.AuthorityUrl, "/api/auth/token"), bas: null,
            JsonContent.Create(request, AuthClientJsonContext.Default.ExchangeRequest), AuthClientJsonContext.Default.BasResponse, ct);
    }

    internal Task<TaldaTo> WhoamiAsync(string bas, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, SdkUrl("whoami"), bas, null, AuthClientJsonContext.Default.TaldaTo, ct);

    internal Task<AccountEntitlements> GetEntitlementsAsync(string bas, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, SdkUrl("entitlements?app_slug=" + Uri.EscapeDataString(_config.AppSlug)), bas, null,
            AuthClientJsonContext.Default.AccountEntitlements, ct);

    /// <summary>
    /// Delegates to GetEntitlementsAsync with nothing added.
    /// </summary>
    internal Task<AccountEntitlements> GetAccountEntitlementsAsync(string bas, CancellationToken ct) =>
        GetEntitlementsAsync(bas, ct);

    internal async Task<string> GetAppDataTokenAsync(string bas, CancellationToken ct)
    {
        var reply = await SendAsync(HttpMethod.Post, SdkUrl("data-token"), bas,
            JsonContent.Create(new AppDataTokenRequest(_config.AppSlug), AuthClientJsonContext.Default.AppDataTokenRequest),
            AuthClientJsonContext.Default.AppDataTokenResponse, ct, isComplete: r => r.Token is not null).ConfigureAwait(false);
        return reply.Token!;
    }

    internal Task<CheckoutSessionResponse> CreateCheckoutSessionAsync(string bas, PaddlePlan plan, CancellationToken ct)
    {
        // Any OS that is neither Windows nor macOS is reported as linux.
        var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        var request = new CheckoutRequest(_config.AppSlug, plan.Plan, plan.PriceId, platform, plan.ReturnUrl?.ToString());
        return SendAsync(HttpMethod.Post, SdkUrl("checkout"), bas,
            JsonContent.Create(request, AuthClientJsonContext.Default.CheckoutRequest), AuthClientJsonContext.Default.CheckoutSessionResponse, ct);
    }

    internal Task<SubscriptionPortalResponse> CreateSubscriptionPortalSessionAsync(string bas, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, SdkUrl("subscription-portal"), bas,
            JsonContent.Create(new SubscriptionPortalRequest(_config.AppSlug), AuthClientJsonContext.Default.SubscriptionPortalRequest),
            AuthClientJsonContext.Default.SubscriptionPortalResponse, ct);

    /// <summary>
    /// Because the path starts with a slash, any path already on IdentityUrl is dropped and only
    /// its scheme, host and port are kept.
    /// </summary>
    private Uri SdkUrl(string path) => new(_config.IdentityUrl, "/api/v1/sdk/" + path);

    private async Task<T> SendAsync<T>(HttpMethod method, Uri url, string? bas, HttpContent? content,
        JsonTypeInfo<T> replyType, CancellationToken ct, Func<T, bool>? isComplete = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.ApplyLanvabexClientHeaders(_config);
        // A fresh proof is built for each request from the exact URL and method name, such as GET.
        request.Headers.Add("DPoP", await _dpopSigner.GenerateProofAsync(url, method.Method, bas).ConfigureAwait(false));
        if (bas is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("DPoP", bas);
        }

        // ResponseContentRead buffers the whole body before this returns.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);

        // Parsing the policy before the status check means a 426 or error reply still reaches the
        // callback.
        var policy = response.TryParseDeprecation();
        if (policy is not null)
        {
            _onDeprecation(policy);
        }
        // This must come before the success check, or a 426 would surface as a generic API
        // exception.
        if (response.StatusCode == HttpStatusCode.UpgradeRequired)
        {
            throw new LanvabexClientKilledException(policy?.Message ?? "This client version is no longer supported; upgrade required.", policy);
        }
        if (!response.IsSuccessStatusCode)
        {
            throw await LanvabexApiException.FromResponse(response).ConfigureAwait(false);
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // An empty body yields null here rather than a JSON exception.
        var body = bytes.Length == 0 ? default : JsonSerializer.Deserialize(bytes, replyType);
        // isComplete?.Invoke is null when no check is given, and null is not equal to false, so
        // any non-null body passes in that case.
        return body is not null && isComplete?.Invoke(body) != false
            ? body
            : throw new LanvabexApiException((int)response.StatusCode, "INVALID_RESPONSE", $"{url.AbsolutePath} returned an empty reply.");
    }
}
