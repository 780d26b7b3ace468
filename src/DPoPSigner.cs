/*
 * Signs HTTP requests with DPoP proofs made from one P-256 key. LoadOrCreateAsync restores that
 * key from storage as PKCS#8 or makes and stores a new one. GenerateProofAsync then builds a
 * compact JWT whose header carries the public JWK and whose payload names the method, normalized
 * URI, issue time and, optionally, the token hash. JktThumbprint hashes the same public JWK once
 * and caches the result under a lock. The signer owns its ECDsa key, so disposing the signer
 * disposes the key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaldaTo.Internal;

namespace TaldaTo;

/// <summary>
/// Native-client holder-of-key signer (RFC 9449).
/// Holds a P-256 keypair and produces a fresh <c>DPoP</c> proof per HTTP call. The matching <see cref="DPoPJwk"/> is
/// embedded in the JWT header so the server can recompute the JWK Thumbprint (jkt) and verify
/// that the request was signed by the same key the token was bound to.
/// </summary>
/// <remarks>
/// A signer's private key must outlive the app session — otherwise tokens issued under one key
/// are useless after restart. Use <see cref="LoadOrCreateAsync"/> with an
/// <see cref="ILanvabexStorage"/> implementation to persist it.
/// </remarks>
public sealed class DPoPSigner : IDisposable
{
    /// <summary>
    /// Owned by this signer and released in Dispose; every proof, JWK and thumbprint comes from it.
    /// </summary>
    private readonly ECDsa key;
    private readonly object jwkLock = new();
    /// <summary>
    /// Null until JktThumbprint is first read; the key never changes, so the cached value stays
    /// valid for the signer's lifetime.
    /// </summary>
    private string? cachedJktThumbprint;

    /// <summary>
    /// Storage key under which the PKCS#8 private key is persisted.
    /// </summary>
    internal const string PersistentKeyStorageKey = "dpop.key.v1";

    /// <summary>Fresh P-256 keypair, lives only as long as the signer object. Prefer <see cref="LoadOrCreateAsync"/> for production.</summary>
    public DPoPSigner() : this(ECDsa.Create(ECCurve.NamedCurves.nistP256)) { }

    /// <summary>Wrap an existing P-256 keypair.</summary>
    public DPoPSigner(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        this.key = key;
    }

    /// <summary>
    /// Loads the persisted private key from <paramref name="storage"/>, or generates a fresh one
    /// and writes it back. Use this in place of the no-arg constructor whenever the consumer's
    /// device identity (jkt) needs to survive process restarts.
    /// </summary>
    /// <remarks>
    /// On read, the persisted bytes are treated as PKCS#8 DER. A malformed or wrong-curve entry
    /// causes the previous value to be removed from storage and a fresh keypair to be generated
    /// in its place.
    /// </remarks>
    public static async Task<DPoPSigner> LoadOrCreateAsync(
        ILanvabexStorage storage,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);

        var existing = await storage.GetSecretAsync(PersistentKeyStorageKey, ct).ConfigureAwait(false);
        // The pattern is false for both null and an empty array, so either case falls through to
        // generating a fresh key.
        if (existing is { Length: > 0 })
        {
            var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            try
            {
                // Importing replaces the freshly generated parameters with the stored key; the
                // count of bytes read is discarded.
                k.ImportPkcs8PrivateKey(existing, out _);
                return new DPoPSigner(k);
            }
            catch (CryptographicException)
            {
                // Wrong format, wrong curve, or corrupted bytes — discard and start over.
                k.Dispose();
                await storage.RemoveSecretAsync(PersistentKeyStorageKey, ct).ConfigureAwait(false);
            }
        }

        // Reached on first run or after a bad entry was removed.
        var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var bytes = fresh.ExportPkcs8PrivateKey();
        // The key is written before the signer is returned, so if storage throws, the exception
        // propagates and no unsaved signer is handed out.
        await storage.SetSecretAsync(PersistentKeyStorageKey, bytes, ct).ConfigureAwait(false);
        return new DPoPSigner(fresh);
    }

    /// <summary>
    /// JWK Thumbprint (RFC 7638) over the public key. Server binds bearer tokens to
    /// this value via the `jkt` access-token claim; subsequent requests must carry
    /// a DPoP proof signed by the matching private key for the server to accept.
    /// </summary>
    public string JktThumbprint
    {
        get
        {
            lock (jwkLock)
            {
                // The lock makes concurrent first reads compute the thumbprint once; later reads
                // return the cached string.
                return cachedJktThumbprint ??= ComputeJkt();
            }
        }
    }

    /// <summary>
    /// Builds a fresh DPoP proof for the given HTTP target. The proof is a self-contained JWT
    /// signed by this signer; the server checks (1) the JWK Thumbprint in the header matches the
    /// access token's <c>jkt</c> claim, (2) HTTP method/URI match the request, (3) <c>iat</c> is
    /// within the allowed window, and (4) for token-bound requests, <c>ath</c> covers the bearer.
    /// </summary>
    /// <param name="htu">Absolute URI of the request (no query, no fragment).</param>
    /// <param name="htm">HTTP verb (GET, POST, ...).</param>
    /// <param name="accessToken">The bearer token being sent. Required for any request that has an <c>Authorization</c> header.</param>
    public Task<string> GenerateProofAsync(Uri htu, string htm, string? accessToken = null)
    {
        ArgumentNullException.ThrowIfNull(htu);
        ArgumentException.ThrowIfNullOrEmpty(htm);

        // The header embeds the full public JWK, so the server can verify the signature without
        // any prior key exchange.
        var header = new DPoPHeader
        {
            Type = "dpop+jwt",
            Algorithm = "ES256",
            Jwk = ExportPublicJwk(),
        };

        // RFC 9449: jti must be unique-per-proof so the server can detect replays.
        // Base64url-encoding 16 random bytes (128 bits) is plenty.
        var jti = PKCE.Base64UrlEncode(RandomNumberGenerator.GetBytes(16));

        // Whole seconds since the Unix epoch, which is the unit iat uses.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The method is upper-cased, so "post" is sent as "POST". The ath claim is set only when a
        // token is given; otherwise it is null and left out of the JSON.
        var payload = new DPoPPayload
        {
            Jti = jti,
            HttpMethod = htm.ToUpperInvariant(),
            HttpUri = NormalizeHtu(htu),
            IssuedAt = now,
            AccessTokenHash = accessToken is null ? null : HashAccessToken(accessToken),
        };

        // Both parts are serialized through DPoPJsonContext, and the resulting UTF-8 bytes are
        // what get base64url-encoded and signed.
        var headerJson = JsonSerializer.SerializeToUtf8Bytes(header, DPoPJsonContext.Default.DPoPHeader);
        var payloadJson = JsonSerializer.SerializeToUtf8Bytes(payload, DPoPJsonContext.Default.DPoPPayload);

        var headerB64 = PKCE.Base64UrlEncode(headerJson);
        var payloadB64 = PKCE.Base64UrlEncode(payloadJson);
        // The JWS signing input is the two encoded parts joined by a dot, and the signature covers
        // exactly these ASCII bytes.
        var signingInput = $"{headerB64}.{payloadB64}";

        // IEEE P1363 format yields the fixed-width r followed by s, as JWS ES256 requires, rather
        // than the DER encoding that SignData produces by default.
        var signature = key.SignData(
            Encoding.ASCII.GetBytes(signingInput),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var signatureB64 = PKCE.Base64UrlEncode(signature);

        // All the work above is synchronous, so an already completed task is returned.
        return Task.FromResult($"{signingInput}.{signatureB64}");
    }

    /// <summary>
    /// Canonical public-key JWK (kty/crv/x/y). Only the four required member names are emitted,
    /// no `kid`, no `use`, no `alg`.
    /// </summary>
    public DPoPJwk ExportPublicJwk()
    {
        // Only the public half is exported, so the JWK never contains the private scalar.
        var parameters = key.ExportParameters(includePrivateParameters: false);
        // ExportParameters can return null coordinates, and the JWK cannot be built without both
        // of them.
        if (parameters.Q.X is null || parameters.Q.Y is null)
        {
            throw new InvalidOperationException("Public key does not contain X/Y components.");
        }

        return new DPoPJwk
        {
            KeyType = "EC",
            Curve = "P-256",
            X = PKCE.Base64UrlEncode(parameters.Q.X),
            Y = PKCE.Base64UrlEncode(parameters.Q.Y),
        };
    }

    /// <summary>
    /// RFC 7638 JWK Thumbprint: SHA-256 over the JWK's <em>required</em> members in lexicographic
    /// order, encoded as a JSON object with no whitespace. For EC keys the required set is
    /// <c>{ "crv", "kty", "x", "y" }</c>. Net's <see cref="SHA256.HashData(byte[])"/>
    /// covers the digest; the rest is hand-rolled JSON to avoid serializer-ordering surprises.
    /// </summary>
    private string ComputeJkt()
    {
        // The thumbprint is taken over the same JWK that every proof header carries, so the server
        // can recompute it from any proof.
        var jwk = ExportPublicJwk();

        // JSON template with sorted keys, no spaces, no other members, then SHA-256 over UTF-8.
        var canonicalJson = $"{{\"crv\":\"{jwk.Curve}\",\"kty\":\"{jwk.KeyType}\",\"x\":\"{jwk.X}\",\"y\":\"{jwk.Y}\"}}";
        // For this key the text takes the form {"crv":"P-256","kty":"EC","x":"…","y":"…"}, and
        // changing any character changes the thumbprint and unbinds issued tokens.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson));
        // Base64url of the 32-byte SHA-256 digest.
        return PKCE.Base64UrlEncode(digest);
    }

    private static string HashAccessToken(string accessToken)
    {
        // ath is the base64url SHA-256 digest of the token's bytes, linking the proof to one
        // specific bearer token.
        var digest = SHA256.HashData(Encoding.ASCII.GetBytes(accessToken));
        return PKCE.Base64UrlEncode(digest);
    }

    /// <summary>
    /// Reconstructs the request URI in the canonical form used for the <c>htu</c> claim.
    /// Drops query string and fragment per RFC 9449 (they are excluded from the check), drops
    /// the scheme's default port and trims a trailing slash.
    /// </summary>
    internal static string NormalizeHtu(Uri uri)
    {
        // Clearing the query and fragment leaves only the scheme, host, port and path in the
        // claim.
        var builder = new UriBuilder(uri)
        {
            Query = string.Empty,
            Fragment = string.Empty,
        };
        // Drop default port for the scheme so the proof matches a request served on port 443.
        var port = uri.Port;
        // Only https on 443 and http on 80 are treated as defaults; any other port stays in the
        // claim.
        if ((uri.Scheme == Uri.UriSchemeHttps && port == 443) ||
            (uri.Scheme == Uri.UriSchemeHttp && port == 80))
        {
            // A port of -1 makes UriBuilder omit the port from its output.
            builder.Port = -1; // let the runtime pick the scheme-appropriate default
        }

        // TrimEnd removes every trailing slash, so a path with and without a final slash gives the
        // same htu, and a bare host loses its root slash.
        return builder.Uri.AbsoluteUri.TrimEnd('/');
    }

    public void Dispose() => key.Dispose();
}

/// <summary>JWK-shape of an ES256 P-256 public key. Member presence matters — RFC 7638 thumbprint covers the Required set only.</summary>
public sealed class DPoPJwk
{
    /// <summary>
    /// The property names are the JWK member names themselves, so serializing this class inside the
    /// header yields a standard JWK.
    /// </summary>
    [JsonPropertyName("kty")]
    public required string KeyType { get; init; }

    [JsonPropertyName("crv")]
    public required string Curve { get; init; }

    [JsonPropertyName("x")]
    public required string X { get; init; }

    [JsonPropertyName("y")]
    public required string Y { get; init; }
}

/// <summary>Decoded — UTF-8 JSON for this shape is the bytes that get base64url-encoded as the JWT header.</summary>
public sealed class DPoPHeader
{
    [JsonPropertyName("typ")]
    public required string Type { get; init; }

    [JsonPropertyName("alg")]
    public required string Algorithm { get; init; }

    [JsonPropertyName("jwk")]
    public required DPoPJwk Jwk { get; init; }
}

/// <summary>Decoded — UTF-8 JSON for this shape is the bytes that get base64url-encoded as the JWT payload.</summary>
public sealed class DPoPPayload
{
    /// <summary>
    /// A fresh value of 16 random bytes is drawn for every proof, so no two proofs share a jti.
    /// </summary>
    [JsonPropertyName("jti")]
    public required string Jti { get; init; }

    [JsonPropertyName("htm")]
    public required string HttpMethod { get; init; }

    [JsonPropertyName("htu")]
    public required string HttpUri { get; init; }

    /// <summary>
    /// Unix time in seconds, taken when the proof is built.
    /// </summary>
    [JsonPropertyName("iat")]
    public required long IssuedAt { get; init; }

    /// <summary>
    /// Omitted when null, so proofs made without an access token contain no ath member at all.
    /// </summary>
    [JsonPropertyName("ath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccessTokenHash { get; init; }
}

[JsonSerializable(typeof(DPoPHeader))]
[JsonSerializable(typeof(DPoPPayload))]
internal sealed partial class DPoPJsonContext : JsonSerializerContext;
