/*
 * Signs a fixed message with DKIMSigner and the test key, then verifies it with DomainKeys, whose
 * DnsResolver queries only the local DNS server that publishes the matching public key.
 * DomainKeysAsync builds the verifier from a fresh TestDb's Options with the DNS list and the DKIM
 * check switch replaced. Sign builds a DKIM record with selector "sel" for example.test. Each
 * verification case edits the signed text with string.Replace before checking, so the result shows
 * which edits a canonicalization tolerates.
 */
using taldalio.data;
using taldalio.dkim;
using taldalio.net;
using taldalio.utils;

namespace taldalio.Tests;

/// <summary>
/// Needs dnsmasq on 127.0.0.2 (tests/run.sh) publishing the public half of tests/dkim-test.key
/// at sel._domainkey.example.test, a 2048-bit key in two TXT strings.
/// </summary>
public class DkimTests
{
    /// <summary>
    /// The key file is read relative to the build output folder, four levels up, and passed through
    /// Security.StringifyKey; that form is what DKIM.PrivateKey and TestDomainKeys take below.
    /// </summary>
    static readonly string Key = Security.StringifyKey(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../dkim-test.key")));
    const string Message = "From: Ann <ann@example.test>\r\nTo: bob@remote.test\r\nSubject: Hi\r\n\r\nHello world\r\n\r\n";

    static async Task<DomainKeys> DomainKeysAsync(bool checkDkim = true)
    {
        // The TestDb is disposed when this method returns, so the returned DomainKeys must work
        // without db.Conn.
        using var db = await TestDb.CreateAsync();
        var options = new Options(TestDb.Log<Options>(), db.Conn) { DnsServers = ["127.0.0.2"], CheckDKIM = checkDkim };
        return new DomainKeys(TestDb.Log<DomainKeys>(), options, new DnsResolver(TestDb.Log<IDnsResolver>(), options));
    }

    static string Sign(string message, string canonicalization, string algorithm = "rsa-sha256") =>
        new DKIMSigner(TestDb.Log<DKIMSigner>()).InsertDKIMSignature(message, "example.test",
            new DKIM { Selector = "sel", PrivateKey = Key, Canonicalization = canonicalization, Algorithm = algorithm });

    // Relaxed canonicalization lets whitespace change on the way; simple does not; a body change
    // always fails
    [Theory]
    [InlineData("relaxed/relaxed", "rsa-sha256", "Hello", "Hello", DKIMResult.Pass)]
    [InlineData("simple/simple", "rsa-sha1", "Hello", "Hello", DKIMResult.Pass)]
    [InlineData("relaxed/relaxed", "rsa-sha256", "Subject: Hi\r\n\r\nHello world", "Subject:  Hi\r\n\r\nHello \t world  ", DKIMResult.Pass)]
    [InlineData("simple/simple", "rsa-sha256", "Subject: Hi", "Subject:  Hi", DKIMResult.Fail)]
    [InlineData("relaxed/relaxed", "rsa-sha256", "Hello world", "Hello there", DKIMResult.Fail)]
    public async Task SignedMessageVerifiesWithTheKeyInDns(string canonicalization, string algorithm, string before, string after, DKIMResult expected)
    {
        var domainKeys = await DomainKeysAsync();
        string header = "";

        // string.Replace changes every occurrence. For example, "Subject: Hi" becomes "Subject:
        // Hi", which relaxed header canonicalization folds back but simple canonicalization does
        // not.
        var result = domainKeys.CheckDomainKeysStatus(Sign(Message, canonicalization, algorithm).Replace(before, after), "example.test", ref header);

        Assert.Equal(expected, result);
        // The header starts with the lowercased enum name, for example "dkim=pass (" or "dkim=fail
        // (".
        Assert.StartsWith($"dkim={expected.ToString().ToLowerInvariant()} (", header);
        Assert.EndsWith("header.d=example.test header.s=sel", header);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task NoneWithoutSignatureOrWhenCheckingIsOff(bool checkDkim, bool signed)
    {
        var domainKeys = await DomainKeysAsync(checkDkim);
        // The header is preset, so the second assert shows that a None result leaves it untouched.
        string header = "dkim=none (no checking performed)";

        // Checking on with no signature, and checking off with a valid signature, must both give
        // None.
        Assert.Equal(DKIMResult.None, domainKeys.CheckDomainKeysStatus(signed ? Sign(Message, "relaxed/relaxed") : Message, "example.test", ref header));
        Assert.Equal("dkim=none (no checking performed)", header);
    }

    [Fact]
    public async Task TestDomainKeysTellsTheKeyInDnsFromAnother()
    {
        var domainKeys = await DomainKeysAsync();

        Assert.True(domainKeys.TestDomainKeys("example.test", "sel", Key));
        // A freshly generated 1024-bit key cannot match the published key, so the same selector
        // must fail.
        Assert.False(domainKeys.TestDomainKeys("example.test", "sel", KeyPair.Create(1024).PemPrivate));
    }
}
