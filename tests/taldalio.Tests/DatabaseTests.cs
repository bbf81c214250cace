/*
 * Checks the SQLite data layer against a fresh TestDb database: seeding, import of a legacy
 * accounts file, message storage, account ids and IMAP reads scoped to a domain group. Each test
 * runs the database manager, directly or through CreateAsync, and then builds settings, account or
 * mail objects over db.Conn. The results are checked both through the objects' properties and
 * through raw row counts from db.Count. Store() returns an account list and a mail handler that
 * the tests use together, so rows written through one are read back through the other and through
 * SQL.
 */
using Microsoft.Data.Sqlite;
using taldalio.data;
using taldalio.services;

namespace taldalio.Tests;

public class DatabaseTests
{
    [Fact]
    public async Task DbManagerTwiceSeedsOneRowPerDefaultAndSettingsLoadThem()
    {
        using var db = await TestDb.CreateAsync();
        // The manager runs again over the database CreateAsync produced, so the exact counts below
        // would catch any seed row inserted a second time.
        await db.RunDbManagerAsync();

        // Expected rows per seeded table: for example, logins is 3 and bindings is 4, while each
        // single-row table such as options or serverdata is 1.
        var expected = new Dictionary<string, long>
        {
            ["domaingroups"] = 1, ["domains"] = 1, ["accounts"] = 1, ["logins"] = 3, ["options"] = 1,
            ["abuseip"] = 1, ["autolockoutsettings"] = 1, ["openai"] = 1, ["smartserver"] = 1, ["spamassassin"] = 1,
            ["connectionstats"] = 3, ["services"] = 3, ["bindings"] = 4, ["delivery"] = 1, ["serverdata"] = 1,
        };
        // Builds a dictionary with the same 15 keys whose values are the live COUNT(*) of each
        // table, so one comparison covers every table and shows every mismatch. The key is
        // interpolated into the SQL as a table name, so each key must name a real table.
        Assert.Equal(expected, expected.ToDictionary(t => t.Key, t => db.Count($"SELECT COUNT(*) FROM {t.Key}")));

        // Each settings object below is built over the seeded connection, so these asserts check
        // that the values load from their rows as well as what the seed wrote.
        var options = new Options(TestDb.Log<Options>(), db.Conn);
        Assert.Equal("taldalio", options.ServerName);
        // Assert.Equal compares sequences in order, so the two IPv4 servers must come before the
        // two IPv6 ones.
        Assert.Equal(new[] { "8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844" }, options.DnsServers);
        Assert.Equal(new[] { "Tls11", "Tls12", "Tls13" }, options.SslProtocols);
        Assert.Equal("Spam", options.SpamFolderName);
        Assert.Equal(SpamAction.None, new OpenAISettings(TestDb.Log<OpenAISettings>(), db.Conn).SpamAction);
        Assert.Equal(SpamAction.None, new SpamAssassinSettings(TestDb.Log<SpamAssassinSettings>(), db.Conn).SpamAction);
        Assert.Equal(587, new SmartServer(TestDb.Log<ISmartServer>(), db.Conn).Port);
        Assert.Equal(5, new DeliveryService(TestDb.Log<DeliveryService>(), db.Conn).DeliveryQueuePeriod);
        Assert.Equal(180, new AutoLockoutSettings(TestDb.Log<AutoLockoutSettings>(), db.Conn).LockOutFor);
        Assert.Equal(80, new AbuseIPDbSettings(TestDb.Log<AbuseIPDbSettings>(), db.Conn).MinConfidenceScore);
        Assert.True(new taldalio.services.Services(TestDb.Log<IServices>(), db.Conn).Smtp.Enable);
    }

    [Fact]
    public async Task LegacyAccountsJsonIsImportedAndRenamed()
    {
        // The constructor is used instead of CreateAsync, so RunDbManagerAsync below finds
        // accounts.json in DataFolder on the manager's first pass.
        using var db = new TestDb();
        string accountsFile = Path.Combine(db.DataFolder, "accounts.json");
        File.WriteAllText(accountsFile, """
            { "DomainGroups": [ { "Id": "g1",
                "Domains": [ { "Name": "Legacy.example", "DKIM": { "Enable": true, "PrivateKey": "KEY", "Selector": "s1" } } ],
                "Accounts": [ { "Id": "bob", "Logins": [ "bob", "Robert" ], "Password": "secret" } ] } ] }
            """);
        await db.RunDbManagerAsync();

        // After the import, the JSON file exists only under its .bak name.
        Assert.False(File.Exists(accountsFile));
        Assert.True(File.Exists(accountsFile + ".bak"));
        // Helpers is passed as null!, so AuthenticateAccount and FindDKIMByDomainNameAsync must
        // not touch it, or they would throw.
        var accounts = new DbAccountList(db.Conn, null!);
        // A failed authentication gives null through ?.Id, so the assert then reports null instead
        // of throwing.
        Assert.Equal("bob", accounts.AuthenticateAccount("robert@legacy.EXAMPLE", "secret")?.Id);
        Assert.Equal("s1", (await accounts.FindDKIMByDomainNameAsync("Legacy.example")).Selector);
    }

    [Fact]
    public async Task FirstDeliveryIntoNewFolderLandsAsFileAndRow()
    {
        using var db = await TestDb.CreateAsync();
        var (accounts, mailHandler) = db.Store();
        // The _default group and its admin account come from the seed; the ! turns a missing seed
        // row into a test failure at first use.
        var admin = accounts.FindAccountById("_default", "admin")!;

        // "Spam" has not been used for admin before. The returned UIDL names both the .eml file
        // and the messages row checked below.
        string uidl = await mailHandler.DeliverMailToMailboxAsync(admin, "Spam", "Subject: Hello\r\n\r\nBody\r\n");

        // Stored mail is laid out as mail/<group>/<account id>/<folder>/<uidl>.eml under
        // DataFolder.
        Assert.True(File.Exists(Path.Combine(db.DataFolder, "mail/_default/admin/Spam", uidl + ".eml")));
        // The Subject column is filled from the message's Subject header, so the row found here
        // shows that the header was parsed on delivery.
        Assert.Equal(1, db.Count($"SELECT COUNT(*) FROM messages WHERE FolderName='Spam' AND UIDL='{uidl}' AND Subject='Hello'"));
    }

    // "admin" stays the seeded account's id after its login "admin" is dropped; a new account with that login needs another id.
    [Fact]
    public async Task NewAccountWhoseLoginIsAnotherAccountsIdGetsAnIdOfItsOwn()
    {
        using var db = await TestDb.CreateAsync();
        var (accounts, _) = db.Store();
        var admin = accounts.FindAccountById("_default", "admin")!;
        // Only the logins change; admin keeps its Id "admin".
        admin.Logins = ["postmaster", "root"];
        await accounts.UpdateAccountAsync(admin);

        // The Id is left empty so that AddAccountAsync assigns one, which the asserts read back
        // from the same object.
        var account = new Account { Id = "", Logins = ["admin"], Password = "pw" };
        await accounts.AddAccountAsync(account);

        Assert.NotEqual("admin", account.Id);
        // FindAccount resolves a login and a domain to an account, so the login "admin" must now
        // lead to the new account and not to the one whose id is "admin".
        Assert.Equal(account.Id, accounts.FindAccount("admin", "example.com")?.Id);
        Assert.Equal("admin", accounts.FindAccount("root", "example.com")?.Id);
    }

    // An account of another group with the same id and UID, and the date the message was received.
    [Fact]
    public async Task ImapReadsKeepToTheAccountsGroupAndGiveTheReceivedDate()
    {
        using var db = await TestDb.CreateAsync();
        var (accounts, mailHandler) = db.Store();
        // The second group lets two accounts share the id "admin" and differ only by
        // ParentGroupId.
        await accounts.AddDomainGroupAsync("g2");
        var other = new Account { Id = "admin", ParentGroupId = "g2", Logins = ["admin"], Password = "pw" };
        await accounts.AddAccountAsync(other);
        var admin = accounts.FindAccountById("_default", "admin")!;
        // The other account's message is delivered first and becomes UID 1 in g2's INBOX; admin's
        // message below is also UID 1 in its own INBOX.
        await mailHandler.DeliverMailToMailboxAsync(other, "INBOX", "Subject: Other\r\n\r\nBody\r\n");
        string uidl = await mailHandler.DeliverMailToMailboxAsync(admin, "INBOX", "Subject: Mine\r\n\r\nBody\r\n");
        // The update sets Received on every row to a fixed time, so GetInternalDate can be
        // compared with an exact DateTime.
        new SqliteCommand("UPDATE messages SET Received='2020-01-02 03:04:05'", db.Conn).ExecuteNonQuery();

        // GetImapItems lists admin's INBOX, and the "Uid=1" filter then picks from that list; only
        // admin's message may come back, even though g2's message has the same UID and account id.
        mailHandler.GetSimpleFetchItems("Uid=1", admin, "INBOX", mailHandler.GetImapItems(admin, "INBOX"), out var fetchItems, out var orphaned);

        Assert.Equal(uidl, Assert.Single(fetchItems).Uidl);
        Assert.Empty(orphaned);
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), mailHandler.GetInternalDate(admin, 1, "INBOX"));
    }
}
