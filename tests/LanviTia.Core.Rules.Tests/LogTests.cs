using LanviTia;

namespace LanviTia.Core.Rules.Tests;

public class LogTests
{
    const string Wallet = "obv1qqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqq7x";

    [Fact]
    public void CredentialsAreAlwaysMaskedAndIdentifiersOnlyOutsideAPrivateContext()
    {
        var line = "GET https://user:hunter2@api.example/v1 Authorization: Bearer abcdefghijklmnop token=s3cr3t-value " +
                   "wallet " + Wallet + " from 10.1.2.3 mail me@example.com at C:\\Users\\alice\\AppData";
        var inPrivate = LogSanitizer.Redact(line, true);
        foreach (var secret in new[] { "hunter2", "abcdefghijklmnop", "s3cr3t-value" })
            Assert.DoesNotContain(secret, inPrivate);
        Assert.Contains(Wallet, inPrivate);

        var shared = LogSanitizer.Redact(line);
        foreach (var secret in new[] { "hunter2", Wallet, "10.1.2.3", "me@example.com", "alice" })
            Assert.DoesNotContain(secret, shared);
        Assert.Contains("https://[redacted]@api.example/v1", shared);
        Assert.Contains("C:\\Users\\<user>\\AppData", shared);
        Assert.Equal("listening on 127.0.0.1:8080", LogSanitizer.Redact("listening on 127.0.0.1:8080"));
        Assert.Equal("", LogSanitizer.Redact(null));
    }

    [Fact]
    public void FaultTextMasksThePrivateValuesTheCallerNames()
    {
        Assert.Equal("pool rejected user [hidden].worker1", FaultTextSanitizer.Redact("pool rejected user krxMiner01.worker1", "KRXMINER01", ""));
        Assert.Equal("[hidden] [hidden] ssh://[hidden]@rig\nok [hidden]", FaultTextSanitizer.Redact(
            "wallet=w1 user=\"bob\" ssh://bob@rig\nok\u0007 -----BEGIN RSA PRIVATE KEY-----\nMIIE\n-----END RSA PRIVATE KEY-----"));
    }

    [Theory]
    [InlineData("2026/01/02 03:04:05 miner: Not enough memory.", "miner: Not enough memory.")]
    [InlineData("2026/01/02 03:04:05.123456 started", "started")]
    [InlineData("[12:03:45] started", "[12:03:45] started")]
    public void GoLogTimestampIsStripped(string raw, string stripped)
    {
        Assert.Equal(stripped, LogSanitizer.StripGoLogTimestamp(raw));
        Assert.Equal("内存不足。", PublicRuntimeMessages.Localize("2026/01/02 03:04:05 miner: Not enough memory.", true));
    }
}
