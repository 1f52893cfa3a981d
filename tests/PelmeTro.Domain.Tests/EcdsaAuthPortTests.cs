/*
 * Checks that EcdsaAuthPort issues tokens that read back as the same claims and verify only with
 * the signer's public key. It also checks that expired tokens, tokens with an "alg none" header
 * and tokens with a swapped payload are refused. The tokens are three dot-separated parts: header,
 * payload and signature. The forgery test rebuilds them from those parts with its own Base64Url
 * helper.
 */
using System.Text;
using PelmeTro.Domain.Services;

namespace PelmeTro.Domain.Tests;

public class EcdsaAuthPortTests
{
    private readonly CryptoService _crypto = new();

    [Fact]
    public void IssuedToken_IsReadBack_AndVerifiesWithTheSignersKeyOnly()
    {
        var auth = new EcdsaAuthPort(_crypto);
        var (publicKey, privateKey) = _crypto.GenerateKeyPair();
        // Only the public half of this second pair is used, as the wrong key for verification.
        var (otherKey, _) = _crypto.GenerateKeyPair();

        var token = auth.IssueToken("did:agent:abc", "https://alice.example", "Alice", privateKey);
        var claims = auth.TryParseClaims(token);

        Assert.NotNull(claims);
        Assert.Equal(("did:agent:abc", "https://alice.example", "Alice"), (claims.Subject, claims.AgentUrl, claims.Name));
        Assert.True(auth.VerifySignature(token, publicKey));
        Assert.False(auth.VerifySignature(token, otherKey));
    }

    [Fact]
    public void ExpiredOrUnsignedOrAlteredTokens_AreRefused()
    {
        var auth = new EcdsaAuthPort(_crypto);
        var (publicKey, privateKey) = _crypto.GenerateKeyPair();
        var token = auth.IssueToken("did:agent:abc", "https://alice.example", "Alice", privateKey);
        var parts = token.Split('.');
        var noneHeader = Base64Url("{\"alg\":\"none\"}");
        // A payload with a different subject. It is paired with the genuine header and signature
        // below, so only the signature check can catch it.
        var otherPayload = Base64Url("{\"sub\":\"did:agent:evil\",\"agent_url\":\"x\",\"exp\":9999999999}");

        // A lifetime of minus one minute yields a token that has already expired, so no claims are
        // returned.
        Assert.Null(auth.TryParseClaims(auth.IssueToken("s", "u", "n", privateKey, TimeSpan.FromMinutes(-1))));
        // The original payload and signature under a header claiming no algorithm must still be
        // refused when parsing.
        Assert.Null(auth.TryParseClaims(noneHeader + "." + parts[1] + "." + parts[2]));
        Assert.False(auth.VerifySignature(parts[0] + "." + otherPayload + "." + parts[2], publicKey));
    }

    /// <summary>
    /// Base64url as JWT parts use it: standard Base64 with the trailing '=' padding removed, '+'
    /// turned into '-' and '/' into '_'.
    /// </summary>
    private static string Base64Url(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
