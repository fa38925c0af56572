/*
 * Test doubles that stand in for the machine and for the installer. FakePc implements every probe
 * interface over public in-memory fields and starts as a healthy PC: a server manager save, a
 * fresh healthy game log, correct DNS and matching clocks. It hands itself out for every slot
 * through Probes(), and tests change one field before running the checks. FakeInstall stores
 * registry writes under "subKey|name" keys and keeps file bytes in a dictionary. It also records
 * deletions, copies and removed zone marks, so Setup.Install's copy-only-when-different step can
 * be observed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SfCheck.Tests
{
    /// <summary>
    /// Test double of every probe interface at once: a healthy PC on which the server works. A test
    /// changes the one answer it is about.
    /// </summary>
    public sealed class FakePc : IFileProbe, IDnsProbe, IHttpsProbe, IUdpProbe, IFirewallProbe, IFirewallWriter,
        ISecurityCenterProbe, INetworkProbe, IProcessProbe, IProxyProbe, IClock
    {
        /// <summary>
        /// An invented path; it only has to combine consistently with the server folder names,
        /// because every file lives in FileBytes and no disk is touched.
        /// </summary>
        public const string AppData = "/home/sam/AppData/Local";
        public static readonly string LogsDir = Path.Combine(AppData, Server.LogsFolder);
        public static readonly string ManagerDir = Path.Combine(AppData, Server.ServerManagerFolder);

        /// <summary>
        /// Maps a path to its content; Written keeps the last write time separately, so a log's age
        /// can differ from when the test added it.
        /// </summary>
        public readonly Dictionary<string, byte[]> FileBytes = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, DateTime> Written = new Dictionary<string, DateTime>();
        /// <summary>
        /// DNS resolves to the relay IP by default; the dns theory row replaces element 0 to get
        /// the mismatch case.
        /// </summary>
        public readonly List<string> Addresses = new List<string> { Server.RelayIp };
        /// <summary>Answers by URL, Healthy unless a test says otherwise; Sent keeps every request.</summary>
        public Func<string, HttpsOutcome> Http;
        /// <summary>
        /// Send appends every request here in call order before answering, which PageTests uses to
        /// count and order uploads.
        /// </summary>
        public readonly List<(string Url, string Body)> Sent = new List<(string, string)>();
        public bool QueryAnswers = true;
        public List<FirewallRule> FirewallRules = new List<FirewallRule>();
        public readonly List<FirewallRule> Disabled = new List<FirewallRule>();
        public List<string> AntivirusNames = new List<string> { "Windows Defender" };
        public List<string> Adapters = new List<string> { "Intel(R) Ethernet Connection I219-V" };
        public List<string> ProcessNames = new List<string> { "explorer", "FactoryGame-Win64-Shipping" };
        public ProxyInfo ProxySettings = new ProxyInfo();
        /// <summary>
        /// A fixed instant, so ages and clock differences are the same on every run. The
        /// constructor copies it into ServerTime, so changing Now later does not move ServerTime.
        /// </summary>
        public DateTimeOffset Now { get; set; } = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
        public DateTimeOffset ServerTime;

        public FakePc()
        {
            // Assigned here because Healthy is an instance method, and a field initializer cannot
            // refer to the instance.
            Http = Healthy;
            // Server and PC clocks agree, so the clock check stays Ok until a test shifts
            // ServerTime.
            ServerTime = Now;
            // The server's host name between zero bytes, in ASCII; the server-manager theory row
            // replaces this with the relay IP in UTF-16 to get the joined-by-IP case.
            AddFile(Path.Combine(ManagerDir, "ServerManager.sav"), Encoding.ASCII.GetBytes("\0\0" + Server.Host + "\0"));
            // One current log holding a healthy line, so the game-log check finds a fresh healthy
            // entry.
            AddLog("FactoryGame.log", Now.UtcDateTime, "LogServer: HealthCheck response: healthy");
        }

        /// <summary>
        /// Answers 200 with ServerTime as its Date. Only the status URL gets an online body; every
        /// other URL gets an empty JSON object.
        /// </summary>
        public HttpsOutcome Healthy(string url) => new HttpsOutcome
        {
            Kind = HttpsKind.Ok, Status = 200, ServerDate = ServerTime,
            Body = url == Server.StatusUrl ? "{\"online\": true, \"players\": 3}" : "{}"
        };

        /// <summary>
        /// Every probe slot points at this same instance, so a field changed after Probes() is
        /// still seen by the checks.
        /// </summary>
        public ProbeSet Probes() => new ProbeSet
        {
            Files = this, Dns = this, Https = this, Udp = this, Firewall = this, SecurityCenter = this,
            Network = this, Processes = this, Proxy = this, Clock = this, LocalAppData = AppData,
            HostsFile = "/etc/hosts-of-sam"
        };

        /// <summary>
        /// Stamps the file with Now; AddLog then overwrites that stamp with its own time.
        /// </summary>
        public void AddFile(string path, byte[] data) { FileBytes[path] = data; Written[path] = Now.UtcDateTime; }

        public void AddLog(string name, DateTime written, params string[] lines)
        {
            string path = Path.Combine(LogsDir, name);
            // Lines are joined with CRLF and encoded as UTF-8, which is how ReadTail decodes them.
            AddFile(path, Encoding.UTF8.GetBytes(string.Join("\r\n", lines)));
            Written[path] = written;
        }

        public bool FileExists(string path) => FileBytes.ContainsKey(path);
        /// <summary>
        /// A directory exists only when some file sits directly in it, so an empty folder or one
        /// holding only subfolders reads as missing.
        /// </summary>
        public bool DirectoryExists(string path) => FileBytes.Keys.Any(k => Path.GetDirectoryName(k) == path);
        public byte[] ReadAllBytes(string path) => FileBytes[path];
        /// <summary>
        /// Returns the last maxBytes bytes; for a 10-byte file and maxBytes 4, it skips 6 bytes and
        /// decodes the remaining 4.
        /// </summary>
        public string ReadTail(string path, int maxBytes) =>
            Encoding.UTF8.GetString(FileBytes[path].Skip(Math.Max(0, FileBytes[path].Length - maxBytes)).ToArray());
        /// <summary>
        /// Only the part of the pattern after its leading asterisks is matched, as a suffix, so
        /// "*.log" means "ends with .log".
        /// </summary>
        public IReadOnlyList<string> Files(string directory, string pattern) =>
            FileBytes.Keys.Where(k => Path.GetDirectoryName(k) == directory && k.EndsWith(pattern.TrimStart('*'))).ToList();
        public DateTime LastWriteUtc(string path) => Written[path];

        public IReadOnlyList<string> Resolve(string host) => Addresses;

        public HttpsOutcome Send(string method, string url, string jsonBody, TimeSpan timeout)
        {
            Sent.Add((url, jsonBody));
            return Http(url);
        }

        public byte[] Exchange(string host, int port, byte[] request, int tries, TimeSpan wait)
        {
            // Null stands for no reply at all.
            if (!QueryAnswers) { return null; }
            // Echoes the request with byte 2 set to 1; cloning first leaves the caller's array
            // unchanged.
            byte[] reply = (byte[])request.Clone();
            reply[2] = 1;
            return reply;
        }

        public IReadOnlyList<FirewallRule> Rules() => FirewallRules;
        /// <summary>
        /// The default outbound policy never blocks here, so only explicit rules can make the
        /// firewall check fail.
        /// </summary>
        public bool OutboundBlockedByDefault() => false;
        /// <summary>
        /// Records the rule and also changes the same object, so a rerun over FirewallRules sees it
        /// as off.
        /// </summary>
        public void Disable(FirewallRule rule) { Disabled.Add(rule); rule.Enabled = false; }

        public IReadOnlyList<string> Antivirus() => AntivirusNames;
        /// <summary>
        /// No separate firewall products are reported.
        /// </summary>
        public IReadOnlyList<string> Firewalls() => new string[0];
        public IReadOnlyList<string> UpAdapters() => Adapters;
        public IReadOnlyList<string> Names() => ProcessNames;
        public ProxyInfo Read() => ProxySettings;
        public DateTimeOffset UtcNow => Now;
    }

    /// <summary>Test double of the registry and the install files, remembering what was done.</summary>
    public sealed class FakeInstall : IRegistry, IInstallFiles
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly List<string> Deleted = new List<string>();
        public readonly Dictionary<string, byte[]> Disk = new Dictionary<string, byte[]>();
        public readonly List<string> Copies = new List<string>();
        public readonly List<string> Unmarked = new List<string>();

        /// <summary>
        /// The key and the value name are joined with "|", so a key's default value is stored under
        /// "subKey|".
        /// </summary>
        public void SetString(string subKey, string name, string value) => Values[subKey + "|" + name] = value;
        public void SetDword(string subKey, string name, int value) => Values[subKey + "|" + name] = value;
        public void DeleteTree(string subKey) => Deleted.Add(subKey);

        public bool Exists(string path) => Disk.ContainsKey(path);
        /// <summary>
        /// Throws if either path is not on Disk; Setup.Install only reaches this after Exists has
        /// found the copy.
        /// </summary>
        public bool SameBytes(string a, string b) => Disk[a].SequenceEqual(Disk[b]);
        public void CreateDirectory(string dir) { }
        /// <summary>
        /// Shares the array instead of copying it, so a later SameBytes on these two paths is true.
        /// </summary>
        public void Copy(string from, string to) { Disk[to] = Disk[from]; Copies.Add(to); }
        public long Length(string path) => Disk[path].Length;
        public void RemoveZoneMark(string path) => Unmarked.Add(path);
    }
}
