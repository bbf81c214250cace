// Stand-in for the AbuseIPDB API v2 (check, blacklist, report, reports, check-block under /api/v2/),
// which cannot be reached here. Every request needs a non-empty Key header. It answers, in the JSON
// shapes of taldalio/abuseipdb's response classes, from the reports it has been sent (kept in
// memory) and from data.json beside this file: known addresses with their country and score.
// An address's score is the larger of its data.json score and 25 per report within maxAgeInDays.
// Start: dotnet run --project stubs/abuseipdb -- 18082  (listens on 127.0.0.1:18082; the setting
// AbuseIPDB:BaseUrl is then http://127.0.0.1:18082/api/v2/)
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

var known = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!["data"]!.AsArray()
    .ToDictionary(d => (string)d!["ipAddress"]!, d => d!);
var reports = new List<(string Ip, DateTime At, int[] Categories, string? Comment)>();

List<(string Ip, DateTime At, int[] Categories, string? Comment)> ReportsOf(string ip, int maxAgeInDays)
{
    lock (reports)
        return reports.Where(r => r.Ip == ip && r.At > DateTime.UtcNow.AddDays(-maxAgeInDays)).OrderByDescending(r => r.At).ToList();
}
int Score(string ip, int maxAgeInDays) =>
    Math.Max((int?)known.GetValueOrDefault(ip)?["abuseConfidenceScore"] ?? 0, Math.Min(100, 25 * ReportsOf(ip, maxAgeInDays).Count));
string? Country(string ip) => (string?)known.GetValueOrDefault(ip)?["countryCode"];
DateTime? LastReported(string ip) => ReportsOf(ip, 36500).Select(r => (DateTime?)r.At).FirstOrDefault() ?? (DateTime?)known.GetValueOrDefault(ip)?["lastReportedAt"];
// Each report here carries reporter id 1 and no reporter country, whereas AbuseIPDB gives the
// actual reporter's id and country.
object Item((string Ip, DateTime At, int[] Categories, string? Comment) r) =>
    new { reportedAt = r.At, comment = r.Comment, categories = r.Categories, reporterId = 1, reporterCountryCode = (string?)null, reporterCountryName = (string?)null };
IResult Error(int status, string parameter, string detail) =>
    Results.Json(new { errors = new[] { new { detail, status, source = new { parameter } } } }, statusCode: status);
int Int(HttpRequest q, string name, int def) => int.TryParse(q.Query[name], out int v) ? v : def;

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{args[0]}");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = null };

app.Use(async (context, next) =>
{
    // Any non-empty Key is accepted here, whereas AbuseIPDB also rejects keys that are wrong or
    // revoked.
    if (string.IsNullOrWhiteSpace(context.Request.Headers["Key"]))
        await Error(401, "Key", "Authentication failed. Your API key is either missing, incorrect, or revoked.").ExecuteAsync(context);
    else
        await next();
});

app.MapGet("/api/v2/check", (HttpRequest q) =>
{
    string ip = q.Query["ipAddress"].ToString();
    if (!IPAddress.TryParse(ip, out var address))
        return Error(422, "ipAddress", $"The ipAddress field must be a valid IP address.");
    var list = ReportsOf(ip, Int(q, "maxAgeInDays", 30));
    // Every address is reported here as public with no usage type, ISP, domain or hostnames, and
    // numDistinctUsers is at most 1, whereas AbuseIPDB marks private addresses as not public and
    // counts the distinct users who reported the address.
    return Results.Json(new { data = new
    {
        ipAddress = ip, isPublic = true, ipVersion = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 6 : 4,
        isWhitelisted = (bool?)null, abuseConfidenceScore = Score(ip, Int(q, "maxAgeInDays", 30)), countryCode = Country(ip),
        usageType = (string?)null, isp = (string?)null, domain = (string?)null, hostnames = Array.Empty<string>(), isTor = false,
        totalReports = list.Count, numDistinctUsers = Math.Min(list.Count, 1), lastReportedAt = LastReported(ip),
        reports = list.Select(Item)
    } }, json);
});

app.MapGet("/api/v2/blacklist", (HttpRequest q) =>
{
    List<string> ips;
    lock (reports) ips = known.Keys.Union(reports.Select(r => r.Ip)).ToList();
    return Results.Json(new
    {
        meta = new { generatedAt = DateTime.UtcNow },
        data = ips.Where(ip => Score(ip, 30) >= Int(q, "confidenceMinimum", 100))
            .Select(ip => new { ipAddress = ip, countryCode = Country(ip), abuseConfidenceScore = Score(ip, 30), lastReportedAt = LastReported(ip) })
    }, json);
});

app.MapPost("/api/v2/report", (HttpRequest q) =>
{
    string ip = q.Query["ip"].ToString();
    if (!IPAddress.TryParse(ip, out _))
        return Error(422, "ip", $"The IP address you supplied \"{ip}\" is not a valid IPv4 or IPv6 address.");
    int[] categories = q.Query["categories"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
    lock (reports) reports.Add((ip, DateTime.UtcNow, categories, q.Query["comment"]));
    return Results.Json(new { data = new { ipAddress = ip, abuseConfidenceScore = Score(ip, 30) } }, json);
});

app.MapGet("/api/v2/reports", (HttpRequest q) =>
{
    string ip = q.Query["ipAddress"].ToString();
    int page = Int(q, "page", 1), perPage = Int(q, "perPage", 25);
    var list = ReportsOf(ip, Int(q, "maxAgeInDays", 30));
    int lastPage = Math.Max(1, (list.Count + perPage - 1) / perPage);
    var results = list.Skip((page - 1) * perPage).Take(perPage).Select(Item).ToList();
    string Url(int p) => $"{q.Scheme}://{q.Host}{q.Path}?ipAddress={WebUtility.UrlEncode(ip)}&maxAgeInDays={Int(q, "maxAgeInDays", 30)}&page={p}&perPage={perPage}";
    return Results.Json(new { data = new
    {
        total = list.Count, page, count = results.Count, perPage, lastPage,
        nextPageUrl = page < lastPage ? Url(page + 1) : null, previousPageUrl = page > 1 ? Url(page - 1) : null, results
    } }, json);
});

app.MapGet("/api/v2/check-block", (HttpRequest q) =>
{
    if (!IPNetwork.TryParse(q.Query["network"].ToString(), out var network))
        return Error(422, "network", "The network field must be a valid CIDR network.");
    byte[] min = network.BaseAddress.GetAddressBytes(), max = (byte[])min.Clone(), mask = new byte[min.Length];
    for (int i = 0; i < min.Length * 8; i++)
        if (i < network.PrefixLength) mask[i / 8] |= (byte)(0x80 >> i % 8); else max[i / 8] |= (byte)(0x80 >> i % 8);
    int maxAge = Int(q, "maxAgeInDays", 30);
    List<string> ips;
    lock (reports) ips = known.Keys.Union(reports.Select(r => r.Ip)).Where(ip => network.Contains(IPAddress.Parse(ip))).ToList();
    return Results.Json(new { data = new
    {
        networkAddress = network.BaseAddress.ToString(), netmask = new IPAddress(mask).ToString(),
        minAddress = network.BaseAddress.ToString(), maxAddress = new IPAddress(max).ToString(),
        numPossibleHosts = (long)Math.Min(Math.Pow(2, min.Length * 8 - network.PrefixLength), long.MaxValue),
        addressSpaceDesc = "Stand-in",
        reportedAddress = ips.Select(ip => new
        {
            ipAddress = ip, numReports = ReportsOf(ip, maxAge).Count, mostRecentReport = LastReported(ip),
            abuseConfidenceScore = Score(ip, maxAge), countryCode = Country(ip)
        })
    } }, json);
});

app.Run();
