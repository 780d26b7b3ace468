/*
 * Checks that DPoP proofs are three-part JWS strings, ES256-signed by the public key in their own
 * header, with htm, htu and ath set from the request, and that a signer loaded from storage keeps
 * one key across loads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaldaTo.Internal;

namespace TaldaTo.Tests;

public class DPoPSignerTests
{
    [Fact]
    public async Task ProofIsSignedByTheKeyInItsHeaderAndNamesTheNormalizedTarget()
    {
        using var signer = new DPoPSigner();

        // Lowercase method, explicit default port 443, trailing slash, query and fragment: the
        // expected htu drops all four, and htm comes out uppercase.
        var proof = await signer.GenerateProofAsync(new Uri("https://id.example:443/api/v1/sdk/whoami/?app=a#top"), "get", "bas-1");

        var parts = proof.Split('.');
        var header = JsonDocument.Parse(Decode(parts[0])).RootElement;
        var payload = JsonDocument.Parse(Decode(parts[1])).RootElement;
        var jwk = header.GetProperty("jwk");
        // Only the public point x and y from the header's jwk goes into this key, so a successful
        // verify shows that the signature came from the key the proof announces.
        using var key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Decode(jwk.GetProperty("x").GetString()!), Y = Decode(jwk.GetProperty("y").GetString()!) },
        });
        // ES256 JWS signatures are raw r and s concatenated, not DER, so the fixed-field format
        // must be named here or the check fails.
        Assert.True(key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.Equal("ES256", header.GetProperty("alg").GetString());
        Assert.Equal("GET", payload.GetProperty("htm").GetString());
        Assert.Equal("https://id.example/api/v1/sdk/whoami", payload.GetProperty("htu").GetString());
        // ath is the base64url SHA-256 of the token's bytes.
        Assert.Equal(PKCE.Base64UrlEncode(SHA256.HashData("bas-1"u8.ToArray())), payload.GetProperty("ath").GetString());
    }

    [Fact]
    public async Task ProofWithoutTokenHasNoAthAndKeepsAnOtherPort()
    {
        using var signer = new DPoPSigner();

        var proof = await signer.GenerateProofAsync(new Uri("https://127.0.0.1:8443/api/auth/token"), "POST");

        var payload = JsonDocument.Parse(Decode(proof.Split('.')[1])).RootElement;
        Assert.False(payload.TryGetProperty("ath", out _));
        // A non-default port such as 8443 stays in htu.
        Assert.Equal("https://127.0.0.1:8443/api/auth/token", payload.GetProperty("htu").GetString());
    }

    [Fact]
    public async Task LoadOrCreateKeepsOneKeyAndReplacesBytesThatAreNoKey()
    {
        var storage = TestStorage.Create();
        // Three bytes that cannot be a key are put in the signer's key slot first.
        await storage.SetSecretAsync(DPoPSigner.PersistentKeyStorageKey, [1, 2, 3]);

        using var first = await DPoPSigner.LoadOrCreateAsync(storage);
        using var second = await DPoPSigner.LoadOrCreateAsync(storage);

        Assert.Equal(first.JktThumbprint, second.JktThumbprint);
        // The first load replaced the junk with a new key, and the second load read that same key
        // back, so the thumbprints match.
        Assert.NotEqual(new byte[] { 1, 2, 3 }, await storage.GetSecretAsync(DPoPSigner.PersistentKeyStorageKey));
    }

    /// <summary>
    /// Turns base64url into base64 and pads to a multiple of 4: a 43-character value pads to
    /// (43+3)/4*4 = 44 with one '='.
    /// </summary>
    private static byte[] Decode(string base64Url) =>
        Convert.FromBase64String(base64Url.Replace('-', '+').Replace('_', '/').PadRight((base64Url.Length + 3) / 4 * 4, '='));
}
