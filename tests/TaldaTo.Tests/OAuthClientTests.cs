/*
 * Drives OAuthClient.AuthorizeAsync with a fake browser that reads redirect_uri from the authorize
 * URL and calls the client's local listener with a callback query chosen by the test, then checks
 * the result or the error.
 */
using System.Web;
using TaldaTo.Internal;

namespace TaldaTo.Tests;

public class OAuthClientTests
{
    /// <summary>
    /// The redirect address uses port 0, so the tests compare redirect_uri with the returned
    /// RedirectUri instead of a fixed value.
    /// </summary>
    private static readonly LanvabexConfig Config = new(
        new Uri("https://127.0.0.1:9/"), new Uri("https://127.0.0.1:9/"), "test-app", "test-app", "1.0.0", "0.1.0",
        new Uri("http://127.0.0.1:0/"));

    [Fact]
    public async Task AuthorizeReturnsTheCodeVerifierAndListenerAddress()
    {
        Uri? opened = null;
        // Echoing the state from the authorize URL makes this callback one the client accepts.
        var browser = new Browser(query => $"code=abc&state={query["state"]}");
        var client = new OAuthClient(Config, (url, ct) => browser.Open(opened = url));

        var result = await client.AuthorizeAsync(provider: OAuthClient.ProviderHint.Google);
        // Awaiting the callback request lets it finish before the test ends.
        await browser.Callback!;

        var query = HttpUtility.ParseQueryString(opened!.Query);
        Assert.Equal("abc", result.Code);
        // The returned verifier must hash to the challenge that was sent in the URL.
        Assert.Equal(query["code_challenge"], PKCE.ComputeCodeChallenge(result.CodeVerifier));
        Assert.Equal(query["redirect_uri"], result.RedirectUri.ToString());
        // ProviderHint.Google is sent as provider=google.
        Assert.Equal("google", query["provider"]);
    }

    [Theory]
    [InlineData("code=abc&state=forged", "state_mismatch")]
    [InlineData("error=access_denied", "access_denied")]
    public async Task AuthorizeRejectsABadCallback(string callbackQuery, string expectedError)
    {
        var browser = new Browser(_ => callbackQuery);
        var client = new OAuthClient(Config, (url, ct) => browser.Open(url));

        var error = await Assert.ThrowsAsync<LanvabexApiException>(() => client.AuthorizeAsync());
        await browser.Callback!;

        Assert.Equal(expectedError, error.ServerError);
    }

    /// <summary>Plays the browser: calls the URL's redirect_uri with the query the test makes.</summary>
    private sealed class Browser(Func<System.Collections.Specialized.NameValueCollection, string> callbackQuery)
    {
        /// <summary>
        /// One HttpClient per fake browser makes the single callback request.
        /// </summary>
        private readonly HttpClient http = new();

        public Task? Callback { get; private set; }

        public Task Open(Uri url)
        {
            var query = HttpUtility.ParseQueryString(url.Query);
            // The GET is started but not awaited, so Open returns at once; the task is kept in
            // Callback for the test to await after AuthorizeAsync.
            Callback = http.GetAsync(query["redirect_uri"] + "?" + callbackQuery(query));
            return Task.CompletedTask;
        }
    }
}
