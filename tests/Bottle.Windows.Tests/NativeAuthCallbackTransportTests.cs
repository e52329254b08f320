/*
 * Checks that NativeAuthCallbackTransport.Normalize turns an accepted callback URI into one HTTPS
 * form, and that it refuses any other shape by throwing InvalidDataException.
 */
using Bottle.Windows.Core.Session;

namespace Bottle.Windows.Tests;

public sealed class NativeAuthCallbackTransportTests
{
    private const string Transaction = "txn_0123456789abcdef";
    /// <summary>
    /// A proof of 43 characters is accepted in the normalizing test. The last refused case differs
    /// from an accepted URL only by having a shorter proof.
    /// </summary>
    private static readonly string Proof = new('A', 43);

    [Fact]
    public void BridgeAndHttpsCallbacksNormalizeToTheHttpsForm()
    {
        var expected = new Uri($"https://beta.bottlesms.example/native/callback?transactionId={Transaction}&handoffProof={Proof}");

        Assert.Equal(expected, NativeAuthCallbackTransport.Normalize(expected));
        // The bridge-scheme URI has the same path and query but a different scheme and host, and
        // it must come out equal to the HTTPS form.
        Assert.Equal(expected, NativeAuthCallbackTransport.Normalize(
            new Uri($"{NativeAuthCallbackTransport.BridgeScheme}://native/callback?transactionId={Transaction}&handoffProof={Proof}")));
    }

    /// <summary>
    /// Each case differs from the accepted URL in one way: an extra parameter, a repeated
    /// transactionId, another host, or a short proof.
    /// </summary>
    [Theory]
    [InlineData("https://beta.bottlesms.example/native/callback?transactionId={0}&handoffProof={1}&extra=1")]
    [InlineData("https://beta.bottlesms.example/native/callback?transactionId={0}&transactionId={0}&handoffProof={1}")]
    [InlineData("https://beta.messaging-service.example/native/callback?transactionId={0}&handoffProof={1}")]
    [InlineData("https://beta.bottlesms.example/native/callback?transactionId={0}&handoffProof=short")]
    public void CallbacksOutsideTheExactShapeAreRefused(string template)
        => Assert.Throws<InvalidDataException>(() =>
            NativeAuthCallbackTransport.Normalize(new Uri(string.Format(template, Transaction, Proof))));
}
