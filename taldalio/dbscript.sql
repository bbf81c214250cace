-- The database schema. DbManager.CreateOrUpdateDatabaseAsync runs this whole file at every start,
-- so every statement must be safe to run again. Default rows are inserted by DbManager.InsertDefaultsAsync.
-- Settings tables hold one row, RecNo 1 (their upserts use ON CONFLICT(RecNo)).

CREATE TABLE IF NOT EXISTS serverdata (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    ServiceType TEXT NOT NULL UNIQUE,
    DateTimeValue TEXT
);

CREATE TABLE IF NOT EXISTS domaingroups (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    GroupId TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS domains (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    GroupId TEXT NOT NULL,
    DomainName TEXT NOT NULL UNIQUE COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS accounts (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    AccountId TEXT NOT NULL,
    GroupId TEXT NOT NULL,
    Logins TEXT,
    Password TEXT,
    FirstName TEXT,
    LastName TEXT,
    KeepCopies INTEGER,
    ForwardTo TEXT,
    UNIQUE (GroupId, AccountId)
);

CREATE TABLE IF NOT EXISTS logins (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    Login TEXT NOT NULL COLLATE NOCASE,
    GroupId TEXT NOT NULL,
    AccountId TEXT NOT NULL,
    UNIQUE (GroupId, Login)
);

CREATE TABLE IF NOT EXISTS dkim (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    DomainName TEXT NOT NULL UNIQUE COLLATE NOCASE,
    Enable INTEGER,
    Algorithm TEXT,
    Canonicalization TEXT,
    PrivateKey TEXT,
    Selector TEXT
);

CREATE TABLE IF NOT EXISTS messages (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    GroupId TEXT NOT NULL,
    UserId TEXT NOT NULL,
    FolderName TEXT NOT NULL,
    UIDL TEXT NOT NULL,
    Uid INTEGER,
    Received TEXT,
    Size INTEGER,
    Seen INTEGER,
    Answered INTEGER,
    Flagged INTEGER,
    Deleted INTEGER,
    Draft INTEGER,
    Recent INTEGER,
    Headers TEXT,
    Subject TEXT,
    FromAddress TEXT
);

CREATE TABLE IF NOT EXISTS deliveryqueue (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    Created TEXT,
    NextAttemptTime TEXT,
    FromAddress TEXT,
    ToAddress TEXT,
    Subject TEXT,
    FileName TEXT,
    Attempts INTEGER DEFAULT 0,
    History TEXT,
    Processing INTEGER DEFAULT 0,
    Processed INTEGER DEFAULT 0,
    ProcessingStarted TEXT,
    IsMailbagDelivery INTEGER,
    MailbagServer TEXT,
    MailbagPort INTEGER
);

CREATE TABLE IF NOT EXISTS options (
    RecNo INTEGER PRIMARY KEY,
    LocalHost TEXT,
    ServerName TEXT,
    DnsServers TEXT,
    Timeout INTEGER,
    ImapIdleTimeout INTEGER,
    AllowRelay INTEGER,
    CheckSpf INTEGER,
    CheckDKIM INTEGER,
    CheckDMARC INTEGER,
    BouncesFromName TEXT,
    BouncesFromEmail TEXT,
    SslProtocols TEXT,
    SpamFolderName TEXT
);

CREATE TABLE IF NOT EXISTS abuseip (
    RecNo INTEGER PRIMARY KEY,
    Enable INTEGER,
    Key TEXT,
    UpdateFrequency INTEGER,
    MinConfidenceScore INTEGER
);

CREATE TABLE IF NOT EXISTS autolockoutsettings (
    RecNo INTEGER PRIMARY KEY,
    Enable INTEGER,
    ErrorCount INTEGER,
    TimePeriod INTEGER,
    LockOutFor INTEGER
);

CREATE TABLE IF NOT EXISTS openai (
    RecNo INTEGER PRIMARY KEY,
    Enable INTEGER,
    SpamAction INTEGER DEFAULT 0,
    ApiKey TEXT,
    Model TEXT,
    EndPoint TEXT,
    MaxSize INTEGER
);

CREATE TABLE IF NOT EXISTS smartserver (
    RecNo INTEGER PRIMARY KEY,
    Enable INTEGER,
    Domains TEXT,
    Host TEXT,
    Port INTEGER,
    UserName TEXT,
    Password TEXT
);

CREATE TABLE IF NOT EXISTS spamassassin (
    RecNo INTEGER PRIMARY KEY,
    Enable INTEGER,
    SpamAction INTEGER,
    Server TEXT,
    Port INTEGER,
    MaxSize INTEGER
);

CREATE TABLE IF NOT EXISTS connectionstats (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    Protocol TEXT NOT NULL UNIQUE,
    Total INTEGER,
    Successful INTEGER,
    LastReset TEXT DEFAULT (DATETIME('now','localtime'))
);

CREATE TABLE IF NOT EXISTS services (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    ServiceType TEXT NOT NULL UNIQUE,
    Enable INTEGER,
    Greeting TEXT,
    LimitConnections INTEGER
);

CREATE TABLE IF NOT EXISTS bindings (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    ServiceType TEXT NOT NULL,
    IPAddress TEXT,
    Port INTEGER,
    Secure INTEGER,
    DualMode INTEGER,
    Secondary INTEGER
);

CREATE TABLE IF NOT EXISTS delivery (
    RecNo INTEGER PRIMARY KEY,
    Enable INTEGER,
    NextAttempt INTEGER,
    DeliveryQueuePeriod INTEGER,
    MaxDeliveryThreads INTEGER,
    MaxDeliveryAttempts INTEGER,
    MaxMailbagDeliveryAttempts INTEGER
);

CREATE TABLE IF NOT EXISTS spamstats (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE,
    Passed INTEGER,
    Rejected INTEGER,
    Quarantined INTEGER,
    Error INTEGER,
    LastResetDateTime TEXT
);

CREATE TABLE IF NOT EXISTS mailbags (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    Id TEXT,
    DomainNames TEXT,
    DestinationServer TEXT,
    DestinationPort INTEGER,
    AcceptOnlyIfDown INTEGER,
    ValidUsers TEXT
);

CREATE TABLE IF NOT EXISTS ipfilters (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    Address TEXT NOT NULL,
    FilterType INTEGER,
    Created TEXT,
    IsTrusted INTEGER
);

CREATE TABLE IF NOT EXISTS abusedb (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    ipaddress TEXT,
    countrycode TEXT,
    abuseconfidencescore INTEGER,
    lastreportedat TEXT
);

-- AutoLockout: one row per failure; the row that locked the address carries LockedUntil.
CREATE TABLE IF NOT EXISTS autolockout (
    RecNo INTEGER PRIMARY KEY AUTOINCREMENT,
    IpAddress TEXT NOT NULL,
    FailedAt TEXT NOT NULL,
    LockedUntil TEXT
);
