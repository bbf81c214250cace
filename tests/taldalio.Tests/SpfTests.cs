/*
 * Runs the SPF handler against DNS records that the test DNS server answers for spf.test domains.
 * The handler is built through dependency injection with a stub options object. Each case checks
 * the result for one address and domain. Other tests check the header text written on a pass, the
 * explanation text kept after a fail, and repeated checks on one handler.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using taldalio.data;
using taldalio.net;
using taldalio.spf;

namespace taldalio.Tests;

// Needs the DNS server that tests/run.sh starts on 127.0.0.2 with the spf.test records of tests/dns.conf.
public class SpfTests
{
    /// <summary>
    /// DispatchProxy answers every IOptions member through Invoke. DnsServers points at the test
    /// DNS server and CheckSpf is on. Every other member returns null.
    /// </summary>
    public class TestOptions : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_DnsServers" => new List<string> { "127.0.0.2" },
            "get_CheckSpf" => true,
            _ => null,
        };
    }

    private static ISpfHandler NewHandler()
    {
        // SpfHandler gets its logger, options and DnsResolver from these registrations, the same
        // way a container supplies them. Each call builds a new provider and so a new handler.
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton(DispatchProxy.Create<IOptions, TestOptions>())
            .AddSingleton<IDnsResolver, DnsResolver>()
            .AddTransient<ISpfHandler, SpfHandler>();
        return services.BuildServiceProvider().GetRequiredService<ISpfHandler>();
    }

    [Fact]
    public void CheckSpfStatusWritesTheHeader()
    {
        string header = "";
        Assert.Equal(SPFResult.Pass, NewHandler().CheckSpfStatus("192.0.2.7", "ip4.spf.test", "alice@ip4.spf.test", ref header));
        Assert.Equal("spf=pass (Domain of alice@ip4.spf.test designates 192.0.2.7 as permitted sender) smtp.mailfrom=alice@ip4.spf.test", header);
    }

    [Fact]
    public void EachMessageCountsItsOwnIncludes()
    {
        var handler = NewHandler();
        string header = "";
        // All ten checks run on one handler and must pass. If the count of DNS-querying terms
        // carried over between calls, later checks would reach SPF's lookup limit and stop
        // passing.
        for (int i = 0; i < 10; i++)
        {
            Assert.Equal(SPFResult.Pass, handler.CheckSpfStatus("192.0.2.7", "include.spf.test", "bob@include.spf.test", ref header));
        }
    }

    [Theory]
    [InlineData("192.0.2.200", "ip4.spf.test", SPFResult.Pass)]
    [InlineData("198.51.100.1", "ip4.spf.test", SPFResult.Fail)]
    [InlineData("2001:db8::1", "ip6.spf.test", SPFResult.Pass)]
    [InlineData("192.0.2.7", "ip6.spf.test", SPFResult.SoftFail)]
    [InlineData("192.0.2.7", "include.spf.test", SPFResult.Pass)]
    [InlineData("198.51.100.1", "include.spf.test", SPFResult.Neutral)]
    [InlineData("198.51.100.1", "redirect.spf.test", SPFResult.Fail)]
    [InlineData("192.0.2.7", "notinclude.spf.test", SPFResult.Fail)]
    [InlineData("2001:db8::1", "a.spf.test", SPFResult.Fail)]
    [InlineData("192.0.2.10", "ptr.spf.test", SPFResult.Pass)]
    [InlineData("192.0.2.11", "ptr.spf.test", SPFResult.Fail)]
    [InlineData("192.0.2.12", "ptr.spf.test", SPFResult.Fail)]
    [InlineData("192.0.2.13", "ptr.spf.test", SPFResult.Fail)]
    [InlineData("192.0.2.7", "loop.spf.test", SPFResult.PermError)]
    [InlineData("192.0.2.7", "macro.spf.test", SPFResult.Pass)]
    [InlineData("192.0.2.8", "macro.spf.test", SPFResult.Fail)]
    [InlineData("192.0.2.7", "bad.spf.test", SPFResult.PermError)]
    [InlineData("192.0.2.7", "other.spf.test", SPFResult.None)]
    [InlineData("192.0.2.7", "missing.spf.test", SPFResult.None)]
    public void CheckHost(string ip, string domain, SPFResult expected)
    {
        // The sender is built from the domain, so any macro that reads the sender's local part or
        // domain sees bob and the checked domain.
        Assert.Equal(expected, NewHandler().Check_host(ip, domain, "bob@" + domain));
    }

    [Fact]
    public void FailTakesTheExplanationRecord()
    {
        var handler = NewHandler();
        Assert.Equal(SPFResult.Fail, handler.Check_host("192.0.2.7", "exp.spf.test", "bob@exp.spf.test"));
        // After a Fail, the handler keeps the text from the explanation record in LastError.
        Assert.Equal("Not allowed", handler.LastError);
    }
}
