using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace TaldaTo.Internal;

/// <summary>
/// Lanvabex auth requests with no authentication header of their own. Two auth
/// styles on the wire, matching Lanvabex's server contract:
/// - PKCE: <c>ExchangeAsync</c> / <c>RefreshAsync</c> authenticate by a single-use
///   authorization code or refresh token rather than a Bearer.
/// - App API key: <c>CreateCodeAsync</c> authenticates with an app API key sent
///   in the Authorization Bearer header.
/// Shared by the SDK to mint tokens and by <c>GithubLinkHelper</c> and gameplay
/// clients to start the hosted device-link handoff.
/// </summary>
internal sealed class PublicAuthClient
{
    private readonly string _baseUrl;
    private readonly HttpClient _http;

    internal PublicAuthClient(string baseUrl, HttpClient http)
    {
        _baseUrl = baseUrl[^1] == '/' ? baseUrl[..^1] : baseUrl;
        _http = http;
    }

    internal async Task<ExchangeResponse> ExchangeAsync(
        string appSlug,
        string code,
        string codeVerifier,
        string clientVersion,
        CancellationToken ct)
    {
        var request = new ExchangeRequest(appSlug, code, codeVerifier, clientVersion);
        var url = BuildAuthUrl("token");

        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(request, AuthClientJsonContext.Default.ExchangeRequest),
        };

        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw await LanvabexApiException.FromResponse(response).ConfigureAwait(false);
        }

        var bas = await response.Content.ReadFromJsonAsync(
                AuthClientJsonContext.Default.BasResponse,
                ct)
            .ConfigureAwait(false)
            ?? throw new LanvabexApiException((int)response.StatusCode, "INVALID_RESPONSE", "Token endpoint returned null");

        return new ExchangeResponse(
            bas.Token,
            bas.ExpiresAt,
            new TaldaTo { TaldaToId = bas.TaldaToId, Email = bas.Email },
            bas.ActiveEntitlements);
    }

    internal async Task<RefreshResponse> RefreshAsync(
        string appSlug,
        string refreshToken,
        string clientVersion,
        CancellationToken ct)
    {
        var request = new RefreshRequest(appSlug, refreshToken, clientVersion);
        var url = BuildAuthUrl("refresh");

        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(request, AuthClientJsonContext.Default.RefreshRequest),
        };

        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw await LanvabexApiException.FromResponse(response).ConfigureAwait(false);
        }

        // Refresh rotates the refresh_token (the response carries a fresh one;
        // the previous refresh_token is revoked server-side and will be rejected
        // on next use).
        var token = await response.Content.ReadFromJsonAsync(
                AuthClientJsonContext.Default.BasResponse,
                ct)
            .ConfigureAwait(false)
            ?? throw new LanvabexApiException((int)response.StatusCode, "INVALID_RESPONSE", "Token endpoint returned null");

        return new RefreshResponse(
            token.Token,
            token.RefreshToken,
            token.ExpiresAt);
    }

    /// <summary>
    /// Ask Lanvabex to mint a one-shot, single-use device-linking code,
    /// authenticated with the app API key.
    /// </summary>
    internal async Task<CreateCodeResponse> CreateCodeAsync(
        string appSlug,
        string apiKey,
        string clientVersion,
        CancellationToken ct)
    {
        var request = new CreateCodeRequest
        {
            AppSlug = appSlug,
            ClientVersion = clientVersion,
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, BuildAuthUrl("create-code"))
        {
            Content = JsonContent.Create(request, AuthClientJsonContext.Default.CreateCodeRequest),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw await LanvabexApiException.FromResponse(response).ConfigureAwait(false);
        }

        return await response.Content.ReadFromJsonAsync(
                AuthClientJsonContext.Default.CreateCodeResponse,
                ct)
            .ConfigureAwait(false)
            ?? throw new LanvabexApiException((int)response.StatusCode, "INVALID_RESPONSE", "create-code returned null");
    }

    private string BuildAuthUrl(string path)
    {
        return _baseUrl + "/api/auth/" + path;
    }
}
