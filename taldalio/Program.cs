/*
 * Starts the web host and the mail server in one process. The configuration is read first so the
 * Serilog bootstrap logger, the optional TLS certificate override and the database preparation all
 * use it before the host is built. Razor Pages, cookie authentication and the mail components are
 * then registered with the dependency injection container, the HTTP pipeline is assembled and the
 * host runs until shutdown. The database must be created, seeded and vacuumed before services are
 * registered, so the server never starts against an unprepared database.
 */
using taldalio.abuseipdb;
using taldalio.data;
using taldalio.dkim;
using taldalio.dmarc;
using taldalio.models;
using taldalio.net;
using taldalio.openai;
using taldalio.services;
using taldalio.spf;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Serilog;
using SQLitePCL;

namespace taldalio;

public class Program
{
    public static async Task Main(string[] args)
    {
        // The bootstrap logger reads the host's configuration, so both read the same appsettings.json
        // (the one in the content root).
        var builder = WebApplication.CreateBuilder(args);
        // This is the same object as builder.Configuration, so values written into it later are
        // seen by everything that reads configuration when the host is built.
        IConfiguration configuration = builder.Configuration;

        // Configure logging with Serilog so we have a bootstrap logger
        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration(configuration)
            .CreateLogger();

        // Initialises the SQLite native provider; it must run before any SqliteConnection is
        // opened, including the ones DbManager uses just below.
        Batteries.Init();

        string? certPath = Environment.GetEnvironmentVariable("CERT_PATH");
        string? certKeyPath = Environment.GetEnvironmentVariable("CERT_KEY_PATH");
        string? certPassword = Environment.GetEnvironmentVariable("CERT_PASSWORD");

        // The override applies only when both the certificate and key paths are set; the password
        // is optional and written only when present.
        if (!string.IsNullOrEmpty(certPath) && !string.IsNullOrEmpty(certKeyPath))
        {
            Log.Logger.Information("Using TLS certificate from environment variables.");

            // Override Kestrel's certificate configuration with the ones from the environment
            builder.Configuration["Kestrel:Certificates:Default:Path"] = certPath;
            builder.Configuration["Kestrel:Certificates:Default:KeyPath"] = certKeyPath;

            if (!string.IsNullOrEmpty(certPassword))
            {
                builder.Configuration["Kestrel:Certificates:Default:Password"] = certPassword;
            }
        }

        // DbManager is built by hand because the container does not exist yet, so its logger comes
        // from a standalone LoggerFactory wrapping the bootstrap Serilog logger.
        DbManager dbManager = new DbManager(new LoggerFactory().AddSerilog(Log.Logger).CreateLogger<DbManager>(), builder.Configuration);

        // The three steps are awaited in this order before the host is built; an exception from
        // any of them leaves Main and stops startup.
        await dbManager.CreateOrUpdateDatabaseAsync();
        await dbManager.InsertDefaultsAsync();
        await dbManager.VacuumDatabaseAsync();

        builder.Services.AddRazorPages(options =>
        {
            // Every page under /auth requires an authenticated user; anonymous requests are sent
            // to the cookie LoginPath.
            options.Conventions.AuthorizeFolder("/auth");
        });

        builder.Services.AddSession();

        builder.Services.AddHttpContextAccessor();

        builder.Services.AddSingleton<QualetroApiInterface>();

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "taldalio";
        });

        builder.Services.AddSingleton<MailServerCore>();

        // The hosted service resolves the singleton registered above, so code that injects
        // MailServerCore gets the running instance rather than a second copy.
        builder.Services.AddHostedService(provider => provider.GetRequiredService<MailServerCore>());

        // The scheme name "Cookies" matches the scheme the login page passes to SignInAsync.
        builder.Services
            .AddAuthentication("Cookies")
            .AddCookie(options =>
            {
                options.LoginPath = "/Index";
                options.AccessDeniedPath = "/Index";
                options.ExpireTimeSpan = TimeSpan.FromDays(30);
                // With sliding expiration a request made after more than half of the 30-day window
                // has passed gets a renewed cookie.
                options.SlidingExpiration = true;
            });

        // Singletons are created once and shared by all web requests and mail connections for the
        // life of the process.
        builder.Services.AddSingleton<IServices, Services>();
        builder.Services.AddSingleton<IBindings, Bindings>();
        builder.Services.AddSingleton<IDeliveryService, DeliveryService>();
        builder.Services.AddSingleton<IHelpers, Helpers>();
        builder.Services.AddSingleton<ConnectionList>(); // singleton to act as queue list
        builder.Services.AddSingleton<IProtocolProcessorFactory, ProtocolProcessorFactory>();
        builder.Services.AddSingleton<IMailHandler, MailHandler>();
        builder.Services.AddSingleton<IDeliveryServer, DeliveryServer>();
        builder.Services.AddSingleton<IDeliveryConnections, DeliveryConnections>();
        builder.Services.AddSingleton<ILocalDeliveryHandler, LocalDeliveryHandler>();
        builder.Services.AddSingleton<IAddressFilters, AddressFilters>();
        builder.Services.AddSingleton<ISpamAssassinSettings, SpamAssassinSettings>();
        builder.Services.AddSingleton<ISpamAssassin, SpamAssassin>();
        builder.Services.AddSingleton<IDnsResolver, DnsResolver>();
        builder.Services.AddSingleton<IDomainKeys, DomainKeys>();
        builder.Services.AddSingleton<IAutoLockoutSettings, AutoLockoutSettings>();
        builder.Services.AddSingleton<IAutoLockout, AutoLockout>();
        builder.Services.AddSingleton<ICertificate, Certificate>();
        builder.Services.AddSingleton<IBouncer, Bouncer>();
        builder.Services.AddSingleton<ISequenceParser, SequenceParser>();
        builder.Services.AddSingleton<IImapUtils, ImapUtils>(); // IMAP methods
        builder.Services.AddSingleton<IAbuseIPDBHandler, AbuseIPDBHandler>();
        builder.Services.AddSingleton<IOpenAISettings, OpenAISettings>();
        builder.Services.AddSingleton<IOpenAIProcessor, OpenAIProcessor>();
        builder.Services.AddSingleton<IAuthentication, Authentication>();
        builder.Services.AddSingleton<IOptions, Options>();
        builder.Services.AddSingleton<IAbuseIPDbSettings, AbuseIPDbSettings>();
        builder.Services.AddSingleton<IAccountList, DbAccountList>(); // singleton to act as memory list
        builder.Services.AddSingleton<ISmartServer, SmartServer>();
        builder.Services.AddSingleton<IServerInfo, ServerInfo>();
        builder.Services.AddSingleton<IServerStats, ServerStats>();
        builder.Services.AddSingleton<IMailbagsData, MailbagsData>();
        builder.Services.AddSingleton<IConnectionStats, ConnectionStats>();

        // Transient services give a new instance on each resolve, so per-connection state is not
        // shared between connections.
        builder.Services.AddTransient<ConnectionsProcessor>(); // non-singleton responding to connections
        builder.Services.AddTransient<PopProtocolProcessor>();
        builder.Services.AddTransient<SmtpProtocolProcessor>();
        builder.Services.AddTransient<ImapProtocolProcessor>();
        builder.Services.AddTransient<Server>();
        builder.Services.AddTransient<DeliveryHandler>();
        builder.Services.AddTransient<SmtpClient>();
        builder.Services.AddTransient<IDKIMSigner, DKIMSigner>();
        builder.Services.AddTransient<ISpfHandler, SpfHandler>();
        builder.Services.AddTransient<IDMARCProcessor, DMARCProcessor>();

        builder.Services.AddHttpClient();

        // A single connection is opened on first resolve and shared by every consumer; when no
        // "DbConn" connection string is configured it falls back to a file under data/.
        builder.Services.AddSingleton<SqliteConnection>(provider =>
        {
            IConfiguration configuration = provider.GetRequiredService<IConfiguration>();
            String connectionString = configuration.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        });

        // Removing the default providers leaves Serilog as the only sink for ASP.NET logging.
        builder.Logging.ClearProviders();
        builder.Logging.Services.AddSerilog(); // Add Serilog logging for asp.net functions

        var app = builder.Build();

        // Outside Development, unhandled exceptions are rendered by the /Error page and an HSTS
        // header is sent.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }

        // A missing RedirectToHttps setting counts as true; set it to false to serve plain HTTP
        // without redirects.
        bool bRedirectToHttps = (builder.Configuration.GetValue<bool?>("RedirectToHttps") ?? true);
        if (bRedirectToHttps)
        {
            app.UseHttpsRedirection();
        }

        app.UseStaticFiles();

        // Authentication must come before authorization so the cookie identity exists when the
        // /auth folder rule is checked.
        app.UseRouting();
        app.UseSession();
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapRazorPages();

        // Run blocks until shutdown; the hosted MailServerCore is started and stopped with the web
        // server.
        app.Run();
    }
}
