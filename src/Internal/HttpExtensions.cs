/*
 * Reads a structured deprecation header from HTTP responses into a LibVersionPolicy, and stamps
 * outgoing requests with app and library identification headers. TryParseDeprecation takes the
 * first header value and passes it to ParseDeprecationValue, marking the policy as requiring an
 * upgrade only when the status is 426 Upgrade Required. ApplyLanvabexClientHeaders rebuilds
 * User-Agent on every call, but adds the X- headers only when they are absent.
 */
using System.Net;
using System.Net.Http.Headers;

namespace TaldaTo.Internal;

internal static class HttpExtensions
{
    public const string DeprecationHeader = "Lanvabex-Deprecation";

    /// <summary>
    /// Parses the structured <c>Lanvabex-Deprecation</c> header:
    /// <c>subject; min-version="…"; sunset=&lt;date&gt;; link="…"; message="…"</c>.
    /// </summary>
    public static LibVersionPolicy? TryParseDeprecation(this HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (!response.Headers.TryGetValues(DeprecationHeader, out var values))
        {
            return null;
        }
        // Only the first header value is parsed; any later values are ignored.
        var raw = values.FirstOrDefault();
        return string.IsNullOrWhiteSpace(raw)
            ? null
            : ParseDeprecationValue(raw, response.StatusCode == HttpStatusCode.UpgradeRequired);
    }

    internal static LibVersionPolicy? ParseDeprecationValue(string raw, bool requiresUpgrade)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // For example, client; min-version="2.1"; message="Update" gives three trimmed segments,
        // and empty segments from doubled semicolons are dropped.
        var segments = raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length == 0)
        {
            return null;
        }

        // The first segment is always the subject, matched case-insensitively, and unrecognised
        // text becomes Other rather than failing.
        var subject = segments[0].ToLowerInvariant() switch
        {
            "client" => DeprecationSubject.Client,
            "library" => DeprecationSubject.Library,
            "endpoint" => DeprecationSubject.Endpoint,
            _ => DeprecationSubject.Other,
        };

        string? minVersion = null, sunset = null, link = null, message = null;
        foreach (var param in segments.Skip(1))
        {
            // Parameters without '=' are skipped, and keys not handled below are ignored. A
            // repeated key keeps its last value.
            var eq = param.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }
            // The split is at the first '=', so a value may itself contain '='. Keys are
            // lowercased so matching ignores case, and surrounding quotes are stripped from
            // values.
            var key = param[..eq].Trim().ToLowerInvariant();
            var value = param[(eq + 1)..].Trim().Trim('"');
            switch (key)
            {
                case "min-version": minVersion = value; break;
                case "sunset": sunset = value; break;
                case "link": link = value; break;
                case "message": message = value; break;
            }
        }

        return new LibVersionPolicy
        {
            Subject = subject,
            MinVersion = minVersion,
            Sunset = sunset,
            Link = link,
            Message = message,
            RequiresUpgrade = requiresUpgrade,
        };
    }

    /// <summary>
    /// Applies the client identification headers: the User-Agent identifies the app
    /// first (a ProductInfoHeaderValue with a version), then the library component.
    /// </summary>
    public static void ApplyLanvabexClientHeaders(this HttpRequestHeaders headers, LanvabexConfig config)
    {
        ArgumentNullException.ThrowIfNull(headers);
        ArgumentNullException.ThrowIfNull(config);

        // Clearing first stops repeated calls from piling up product entries.
        headers.UserAgent.Clear();
        headers.UserAgent.Add(new ProductInfoHeaderValue(SafeProduct(config.AppSlug), config.ClientVersion));
        headers.UserAgent.Add(new ProductInfoHeaderValue("TaldaTo", config.LibVersion));

        // A value the caller has already set is kept rather than duplicated.
        if (!headers.Contains("X-Lanvabex-App"))
        {
            headers.Add("X-Lanvabex-App", config.AppSlug);
        }
        if (!headers.Contains("X-Lanvabex-Client-Version"))
        {
            headers.Add("X-Lanvabex-Client-Version", config.ClientVersion);
        }
        if (!headers.Contains("X-Lanvabex-Lib-Version"))
        {
            headers.Add("X-Lanvabex-Lib-Version", config.LibVersion);
        }
    }

    /// <summary>
    /// Maps each character one-for-one, so for example "my app!" becomes "my_app_". An empty slug
    /// falls back to "lanvabex-app".
    /// </summary>
    private static string SafeProduct(string slug)
    {
        // Product tokens keep letters, digits, '_' and '.'; anything else becomes '_'.
        Span<char> buffer = stackalloc char[slug.Length];
        for (var i = 0; i < slug.Length; i++)
        {
            var c = slug[i];
            buffer[i] = char.IsLetterOrDigit(c) || c is '_' or '.' ? c : '_';
        }
        var result = new string(buffer);
        return result.Length > 0 ? result : "lanvabex-app";
    }
}
