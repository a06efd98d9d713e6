using System.Security.Cryptography;
using LanvoTec.Utils;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanvoTec.Tests.Platform;

public class UtilsTests
{
    [Fact]
    public async Task RetryPolicy_retries_a_transient_failure_up_to_its_limit()
    {
        var calls = 0;
        var policy = new RetryPolicy<IOException>("read", NullLogger.Instance, _ => true, maxRetries: 1);

        Assert.Equal(7, await policy.ExecuteAsync(_ => ++calls == 1 ? throw new IOException() : Task.FromResult(7), default));
        calls = -10;
        await Assert.ThrowsAsync<IOException>(() => policy.ExecuteAsync<int>(_ => { calls++; throw new IOException(); }, default).AsTask());
        Assert.Equal(-8, calls);
    }

    [Fact]
    public async Task RetryPolicy_does_not_retry_a_non_transient_failure()
    {
        var calls = 0;
        var policy = new RetryPolicy<Exception>("read", NullLogger.Instance, ex => ex is IOException, maxRetries: 5);

        await Assert.ThrowsAsync<ArgumentException>(() => policy.ExecuteAsync<int>(_ => { calls++; throw new ArgumentException(); }, default).AsTask());
        Assert.Equal(1, calls);
    }

    [Fact]
    public void CredentialEncryption_round_trips_and_refuses_a_tampered_text()
    {
        var encrypted = CredentialEncryption.Encrypt("p@ss word");
        Assert.StartsWith("enc:v1:", encrypted);
        Assert.Equal("p@ss word", CredentialEncryption.Decrypt(encrypted));

        var bytes = Convert.FromBase64String(encrypted["enc:v1:".Length..]);
        bytes[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => CredentialEncryption.Decrypt("enc:v1:" + Convert.ToBase64String(bytes)));
    }
}
