/*
 * Runs OpenAIProcessor against a local HTTP endpoint on a fresh test database and checks its spam
 * verdict and the counters it records under the "OpenAI" entry of ServerStats.
 */
using taldalio.data;
using taldalio.openai;

namespace taldalio.Tests;

/// <summary>Needs the OpenAI stand-in (stubs/openai) on 127.0.0.1:18081, as tests/run.sh starts it.</summary>
public class OpenAITests
{
    const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";

    /// <summary>
    /// Settings and stats share the database connection, so counters the processor writes can be
    /// read back through the returned stats item.
    /// </summary>
    static (OpenAIProcessor, OpenAISettings, SpamStatsItem) Processor(TestDb db)
    {
        var settings = new OpenAISettings(TestDb.Log<OpenAISettings>(), db.Conn);
        var stats = new ServerStats(db.Conn);
        return (new OpenAIProcessor(TestDb.Log<OpenAIProcessor>(), settings, stats, new HttpClient()), settings, stats.SpamStats["OpenAI"]);
    }

    // Disabled: the endpoint is a closed port, so a request would throw.
    [Theory]
    [InlineData(true, "Buy now! " + Gtube, true, 1)]
    [InlineData(true, "See you at lunch.", false, 1)]
    [InlineData(false, "Buy now! " + Gtube, false, 0)]
    public async Task IsSpamTakesTheVerdictOfTheEndpointWhenEnabled(bool enable, string body, bool spam, int processed)
    {
        // Each case gets its own database, so every counter starts at zero.
        using var db = await TestDb.CreateAsync();
        var (processor, settings, stats) = Processor(db);
        // Changed after construction, as the OpenAI page changes them
        settings.Enable = enable;
        settings.ApiKey = "test-key";
        settings.SpamAction = SpamAction.Quarantine;
        settings.EndPoint = enable ? "http://127.0.0.1:18081/v1/chat/completions" : "http://127.0.0.1:1/v1/chat/completions";

        // The argument is raw message text: headers, a blank line, then the body.
        Assert.Equal(spam, await processor.IsSpam($"From: a@example.com\r\nSubject: hi\r\n\r\n{body}\r\n"));
        // A message is counted as processed whether or not it is spam.
        Assert.Equal(processed, await stats.GetProcessedAsync());
        // With SpamAction set to Quarantine, each spam verdict also counts as quarantined.
        Assert.Equal(spam ? 1 : 0, await stats.GetQuarantinedAsync());
    }

    [Fact]
    public async Task RefusedRequestThrowsAndCountsAnError()
    {
        using var db = await TestDb.CreateAsync();
        var (processor, settings, stats) = Processor(db);
        settings.Enable = true;
        settings.EndPoint = "http://127.0.0.1:18081/v1/chat/completions";

        // No ApiKey is set here, unlike the theory. ThrowsAsync requires exactly Exception, not a
        // subclass.
        await Assert.ThrowsAsync<Exception>(() => processor.IsSpam("Subject: hi\r\n\r\nHello\r\n"));
        Assert.Equal(1, await stats.GetErrorAsync());
    }
}
