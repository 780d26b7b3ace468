/*
 * Runs a browser-based authorization-code sign-in with PKCE.
 * OAuthClient makes a verifier, challenge and state, starts a LoopbackListener on a random path,
 * builds the authorize URL around that listener's address, opens the browser, then waits for one
 * callback and checks its error, state and code. The listener must start before the URL is built,
 * because its actual port and path become the redirect_uri that the caller later sends with the
 * verifier to exchange the code.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.Identity.Client;

namespace TaldaTo;

/// <summary>
/// OAuth 2.0 Authorization Code + PKCE client for the TaldaTo service.
/// Returns an <see cref="AuthorizationCodeResult"/>; the caller is responsible
/// for exchanging the code for tokens.
/// </summary>
public sealed class OAuthClient
{
    /// <summary>
    /// Optional method-channel hint passed to the authorize endpoint as
    /// <c>?provider=apple|google|email</c>. Null means "let the user pick".
    /// </summary>
    public enum ProviderHint
    {
        Apple,
        Google,
        Email,
    }

    /// <summary>
    /// Read on every authorize call: PreferredScheme picks the path, AuthorityUrl and ClientId
    /// shape the URL, and only the port of RedirectUri is reused by the listener.
    /// </summary>
    private readonly LanvabexConfig config;
    /// <summary>
    /// Awaited before the listener wait begins; the default launcher only starts a process and
    /// completes at once, without waiting for the page to load.
    /// </summary>
    private readonly Func<Uri, CancellationToken, Task> openBrowser;
    /// <summary>
    /// Total time WaitForCallbackAsync waits for the single callback before it throws a 408
    /// loopback_timeout.
    /// </summary>
    private readonly TimeSpan loopbackTimeout;

    /// <summary>
    /// Initializes a new OAuth client.
    /// </summary>
    /// <param name="config">Configuration to use for authentication.</param>
    /// <param name="openBrowser">
    /// Optional browser launcher. Defaults to the platform process launcher when
    /// omitted. Callers may pass a custom launcher when they need to hand the
    /// browser off to a non-default process or intercept the launch in tests.
    /// </param>
    /// <param name="loopbackTimeout">
    /// Optional timeout to wait for the loopback callback. Defaults to 5 minutes.
    /// </param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="config"/> is <see langword="null"/>.</exception>
    public OAuthClient(LanvabexConfig config, Func<Uri, CancellationToken, Task>? openBrowser = null, TimeSpan? loopbackTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        this.config = config;
        this.openBrowser = openBrowser ?? DefaultOpenBrowser;
        this.loopbackTimeout = loopbackTimeout ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Begins the OAuth 2.0 Authorization Code + PKCE flow by opening the system
    /// browser (MSAL no-broker or loopback, per configuration) and returning once
    /// the redirect lands at the loopback callback with a fresh authorization code.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="provider">
    /// Optional method-channel hint sent as <c>?provider=apple|google|email</c>.
    /// Pass null to let the user pick.
    /// </param>
    public Task<AuthorizationCodeResult> AuthorizeAsync(CancellationToken ct = default, ProviderHint? provider = null)
    {
        // The method is not async, so the WebView2 and unknown-scheme cases throw at call time
        // instead of returning a faulted task.
        return config.PreferredScheme switch
        {
            AuthScheme.MsalNoBroker => AuthorizeWithMsalAsync(ct, provider),
            AuthScheme.Loopback => AuthorizeWithLoopbackAsync(ct, provider),
            AuthScheme.WebView2 => throw new NotSupportedException("WebView2 transport is wired in consumer apps that take a WebView2 dependency; this lib only orchestrates MSAL + loopback."),
            _ => throw new InvalidOperationException($"Unknown AuthScheme {config.PreferredScheme}"),
        };
    }

    private async Task<AuthorizationCodeResult> AuthorizeWithMsalAsync(CancellationToken ct, ProviderHint? provider = null)
    {
        // A fresh verifier, challenge and state are made on each call; only the challenge leaves
        // the process, and the verifier is returned for the token exchange.
        var verifier = Internal.PKCE.GenerateCodeVerifier(64);
        var challenge = Internal.PKCE.ComputeCodeChallenge(verifier);
        var stateValue = Internal.PKCE.GenerateState(32);

        // The leading slash resolves against the host root, so any path on AuthorityUrl is dropped
        // and only its scheme, host and port remain.
        var authority = new Uri(config.AuthorityUrl, "/oauth/");
        var builder = PublicClientApplicationBuilder.Create(config.ClientId)
            .WithExperimentalFeatures(true)
            .WithAuthority(authority, validateAuthority: false)
            .WithRedirectUri(config.RedirectUri.ToString())
            .WithClientName("TaldaTo")
            .WithClientVersion(config.LibVersion);

        // Disable the WAM broker explicitly so auth goes through the system browser.
        builder = TryDisableBroker(builder);

        var pca = builder.Build();

        // Only the port of this configured URI is used; the listener picks its own random path, so
        // listener.RedirectUri, not this value, goes into the URL and the result.
        var listener = LoopbackListener.Start(config.RedirectUri);

        // The finally block closes the listener on every exit, including a launcher failure, a
        // timeout, cancellation and each validation throw below.
        try
        {
            var url = BuildAuthorizeUrl(challenge, stateValue, listener.RedirectUri, config, provider);
            await openBrowser(url, ct).ConfigureAwait(false);

            var captured = await listener.WaitForCallbackAsync(loopbackTimeout, ct).ConfigureAwait(false);
            // A provider error is reported first, so its code and description win even when the
            // state or code is also missing.
            if (captured.Error is not null)
            {
                throw new LanvabexApiException(400, captured.Error, captured.ErrorDescription ?? captured.Error);
            }
            // An ordinal, exact comparison; an absent state parameter arrives as null and also
            // fails here.
            if (!string.Equals(captured.State, stateValue, StringComparison.Ordinal))
            {
                throw new LanvabexApiException(400, "state_mismatch", "OAuth state parameter did not round-trip.");
            }
            // Checked after state, so a callback with a wrong state and no code reports
            // state_mismatch.
            if (string.IsNullOrEmpty(captured.Code))
            {
                throw new LanvabexApiException(400, "missing_code", "No authorization code returned.");
            }

            // Code is known to be non-empty at this point; the listener's own URI is returned
            // because the exchange must send the same redirect_uri.
            return new AuthorizationCodeResult(captured.Code!, verifier, stateValue, listener.RedirectUri);
        }
        finally
        {
            listener.Dispose();
        }
    }

    /// <summary>
    /// Same listener, URL and validation sequence as the other path, without building a client
    /// application first.
    /// </summary>
    private async Task<AuthorizationCodeResult> AuthorizeWithLoopbackAsync(CancellationToken ct, ProviderHint? provider = null)
    {
        var verifier = Internal.PKCE.GenerateCodeVerifier(64);
        var challenge = Internal.PKCE.ComputeCodeChallenge(verifier);
        var stateValue = Internal.PKCE.GenerateState(32);

        var listener = LoopbackListener.Start(config.RedirectUri);
        try
        {
            var url = BuildAuthorizeUrl(challenge, stateValue, listener.RedirectUri, config, provider);
            await openBrowser(url, ct).ConfigureAwait(false);

            var captured = await listener.WaitForCallbackAsync(loopbackTimeout, ct).ConfigureAwait(false);
            if (captured.Error is not null)
            {
                throw new LanvabexApiException(400, captured.Error, captured.ErrorDescription ?? captured.Error);
            }
            if (!string.Equals(captured.State, stateValue, StringComparison.Ordinal))
            {
                throw new LanvabexApiException(400, "state_mismatch", "OAuth state parameter did not round-trip.");
            }
            if (string.IsNullOrEmpty(captured.Code))
            {
                throw new LanvabexApiException(400, "missing_code", "No authorization code returned.");
            }

            return new AuthorizationCodeResult(captured.Code!, verifier, stateValue, listener.RedirectUri);
        }
        finally
        {
            listener.Dispose();
        }
    }

    private static PublicClientApplicationBuilder TryDisableBroker(PublicClientApplicationBuilder builder)
    {
        try
        {
            // Looks up WithBroker(bool) by reflection at run time; any exception during the lookup
            // or the call is swallowed and the original builder is kept.
            var withBroker = builder.GetType().GetMethod("WithBroker", new[] { typeof(bool) });
            if (withBroker is not null)
            {
                return (PublicClientApplicationBuilder)withBroker.Invoke(builder, new object[] { false })!;
            }
        }
        catch
        {
            // WAM not present → no-op.
        }
        return builder;
    }

    /// <summary>
    /// Every call produces the same fixed set of parameters; only the challenge, state, redirect
    /// URI, client id and optional provider vary, and the collection URL-encodes each value when
    /// converted to a string.
    /// </summary>
    internal static Uri BuildAuthorizeUrl(string codeChallenge, string state, Uri redirectUri, LanvabexConfig config, ProviderHint? provider = null)
    {
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["response_type"] = "code";
        query["client_id"] = config.ClientId;
        query["redirect_uri"] = redirectUri.ToString();
        query["code_challenge"] = codeChallenge;
        query["code_challenge_method"] = "S256";
        query["state"] = state;
        query["scope"] = "lanvabex.account lanvabex.entitlements";
        query["account_chooser"] = "0";

        // Only the three defined hints add a lowercase provider name; when no hint is passed, no
        // provider parameter is set.
        if (provider is { } hint)
        {
            query["provider"] = hint switch
            {
                ProviderHint.Apple => "apple",
                ProviderHint.Google => "google",
                ProviderHint.Email => "email",
                _ => null,
            };
        }

        // As with the MSAL authority, the absolute path replaces any path on AuthorityUrl; the
        // encoded query is attached to the authority's scheme, host and port.
        var builder = new UriBuilder(new Uri(config.AuthorityUrl, "/oauth/authorize")) { Query = query.ToString()! };
        return builder.Uri;
    }

    private static Task DefaultOpenBrowser(Uri url, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            // The empty quoted argument fills start's window-title slot, so the quoted URL is
            // taken as the target to open.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd",
                Arguments = $"/c start \"\" \"{url}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
            });
        }
        else if (OperatingSystem.IsMacOS())
        {
            Process.Start("open", url.ToString());
        }
        else
        {
            Process.Start("xdg-open", url.ToString());
        }

        // The token is not observed; the task completes as soon as the process is started.
        return Task.CompletedTask;
    }
}

/// <summary>
/// Owns one HttpListener for a single sign-in; the caller must Dispose it to release the port and
/// prefix.
/// </summary>
internal sealed class LoopbackListener : IDisposable
{
    private readonly HttpListener listener;
    public Uri RedirectUri { get; }

    private LoopbackListener(HttpListener listener, Uri redirectUri)
    {
        this.listener = listener;
        RedirectUri = redirectUri;
    }

    public static LoopbackListener Start(Uri configuredRedirect)
    {
        ArgumentNullException.ThrowIfNull(configuredRedirect);

        // An explicit non-80 port is kept; otherwise an OS-chosen port is used. For example, a
        // configured URI with no explicit port reports 80 for http and so gets an ephemeral port.
        var port = configuredRedirect.Port > 0 && configuredRedirect.Port != 80 ? configuredRedirect.Port : 0;
        if (port == 0)
        {
            port = GetEphemeralPort();
        }

        // 24 random bytes give a 32-character base64url segment, so each sign-in listens on a
        // fresh, unpredictable path; the trailing slash is required by HttpListener prefixes.
        var nonce = new byte[24];
        RandomNumberGenerator.Fill(nonce);
        var randomPath = "/" + Internal.PKCE.Base64UrlEncode(nonce) + "/";
        // The host is always the IPv4 loopback address, whatever host the configured URI names.
        var loopback = $"http://127.0.0.1:{port}{randomPath}";

        var listener = new HttpListener { Prefixes = { loopback } };
        listener.Start();

        return new LoopbackListener(listener, new Uri(loopback));
    }

    public async Task<CallbackCapture> WaitForCallbackAsync(TimeSpan timeout, CancellationToken ct)
    {
        // The linked source fires on either caller cancellation or the timeout, whichever comes
        // first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        // Stopping the listener ends the pending GetContextAsync, so no accept is left running
        // after cancellation.
        cts.Token.Register(() =>
        {
            try { listener.Stop(); } catch { /* idempotent */ }
        });

        HttpListenerContext ctx;
        try
        {
            // Only the first request under the prefix is taken; WaitAsync throws
            // OperationCanceledException when the linked token fires.
            ctx = await listener.GetContextAsync().WaitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Both caller cancellation and timeout surface as this 408, never as
            // OperationCanceledException.
            throw new LanvabexApiException(408, "loopback_timeout", $"Loopback callback did not complete within {timeout}.");
        }

        // A missing URL or missing parameters yield nulls in the capture rather than throwing
        // here.
        var query = HttpUtility.ParseQueryString(ctx.Request.Url?.Query ?? string.Empty);
        var capture = new CallbackCapture(
            Code: query["code"],
            State: query["state"],
            Error: query["error"],
            ErrorDescription: query["error_description"]);

        // The error and description are HTML-encoded before they are placed in the page; braces
        // are doubled only in the interpolated failure template.
        var html = capture.Error is null
            ? "<!doctype html><meta charset=utf-8><title>Sign-in complete</title><style>body{font-family:system-ui;background:#08080a;color:#fafafa;display:grid;place-items:center;height:100vh;margin:0}main{text-align:center}</style><main><h1>Sign-in complete</h1><p>You can close this tab and return to the app.</p></main>"
            : $"<!doctype html><meta charset=utf-8><title>Sign-in failed</title><style>body{{font-family:system-ui;background:#08080a;color:#fafafa;display:grid;place-items:center;height:100vh;margin:0}}main{{text-align:center;max-width:480px}}</style><main><h1>Sign-in failed</h1><p>{HttpUtility.HtmlEncode(capture.Error)}: {HttpUtility.HtmlEncode(capture.ErrorDescription ?? string.Empty)}</p></main>";

        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        // The length is set from the encoded bytes before writing, so the response is not chunked.
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.StatusCode = 200;
        await ctx.Response.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false);
        // Closing the output stream completes the response in the browser; the capture is returned
        // without any validation, which is left to the caller.
        ctx.Response.OutputStream.Close();

        return capture;
    }

    private static int GetEphemeralPort()
    {
        // Bind to port 0, let the OS pick, then release so HttpListener can re-bind.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        // Port 0 asks the OS to choose a free loopback port.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Close releases the listener prefix; any exception, such as from an already-closed
        // listener, is ignored.
        try { listener.Close(); } catch { /* idempotent */ }
    }
}

/// <summary>
/// Raw query values from the callback; any of them may be null.
/// </summary>
internal sealed record CallbackCapture(string? Code, string? State, string? Error, string? ErrorDescription);

/// <summary>
/// Result of the OAuth authorization step. Hand the embedded
/// <see cref="Code"/>, <see cref="CodeVerifier"/>, and <see cref="RedirectUri"/>
/// to the token exchange.
/// </summary>
public sealed record AuthorizationCodeResult(string Code, string CodeVerifier, string State, Uri RedirectUri);
