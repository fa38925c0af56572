/*
 * Holds the individual connection checks. Each one reads the machine only through the probes in
 * its CheckContext and returns one CheckResult: a state, a message and, where it helps, advice and
 * a FixKind. Several checks also leave data in the shared context for later checks or fixes.
 * ServerStatusCheck and ApiCheck store their HTTPS outcomes, whose Date headers ClockCheck
 * compares with the local clock. ServerStatusCheck also sets Status, which QueryCheck consults,
 * and FirewallCheck collects the blocking rules that the firewall fix disables. ClockCheck
 * therefore has a time to compare only if it runs after an HTTPS check, and QueryCheck knows the
 * server is down only if it runs after ServerStatusCheck.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SfCheck
{
    /// <summary>What several cards tell the player to do.</summary>
    internal static class Advice
    {
        public static readonly string AddByName = "In the game's Server Manager, add " + Server.Host + ", port " + Server.Port + ".";
        public const string Blocked = "See the firewall, security software and VPN cards.";
        public const string Tls = "A wrong clock or security software that scans HTTPS are the usual causes.";

        /// <summary>
        /// For an outcome of kind Ok the text is the HTTP status, such as "HTTP 503"; for any other
        /// kind it is the kind and its detail, such as "TimedOut: " followed by the exception
        /// message.
        /// </summary>
        public static string Failure(HttpsOutcome o) => o.Kind == HttpsKind.Ok ? "HTTP " + o.Status : o.Kind + ": " + o.Detail;
    }

    /// <summary>Is the server in the game's Server Manager, and under its name rather than its IP?</summary>
    public sealed class ServerManagerCheck : ICheck
    {
        // Each byte becomes one char, so ASCII text and the bytes of UTF-16LE text can both be
        // searched for as strings.
        private static readonly Encoding Raw = Encoding.GetEncoding("iso-8859-1");

        public string Id => "server-manager";
        public string Title => "Server Manager";

        /// <summary>
        /// Scans every file in the Server Manager folder and records whether any file holds the
        /// host name and whether any holds the relay IP. A match by name wins: if one file names
        /// the host, the result is Ok even when another file holds the IP.
        /// </summary>
        public CheckResult Run(CheckContext ctx)
        {
            IFileProbe files = ctx.Probes.Files;
            string dir = Path.Combine(ctx.Probes.LocalAppData, Server.ServerManagerFolder);
            bool host = false, relay = false;
            // A missing folder leaves both flags false, which gives the "not in the Server
            // Manager" warning.
            if (files.DirectoryExists(dir))
            {
                foreach (string file in files.Files(dir, "*"))
                {
                    // Each whole file is read as bytes and mapped one byte to one char, so binary
                    // or mixed-encoding files never fail to decode.
                    string raw = Raw.GetString(files.ReadAllBytes(file));
                    // The |= keeps a match found in any earlier file.
                    host |= Holds(raw, Server.Host);
                    relay |= Holds(raw, Server.RelayIp);
                }
            }
            if (host)
            {
                return new CheckResult(Id, Title, CheckState.Ok, "The server is in the game's Server Manager by name.");
            }
            if (relay)
            {
                return new CheckResult(Id, Title, CheckState.Problem,
                    "The server was added to the Server Manager by its IP address, which its certificate cannot match.",
                    "Remove it, then: " + Advice.AddByName);
            }
            return new CheckResult(Id, Title, CheckState.Warning, "The server is not in the game's Server Manager.",
                Advice.AddByName);
        }

        /// <summary>
        /// Searches for the text in two forms: as stored plainly, and as the bytes of its UTF-16LE
        /// encoding mapped byte by byte. For example, "ab" becomes the bytes 61 00 62 00, which are
        /// searched for as "a\0b\0". Case is ignored per char, and the zero chars match only
        /// themselves.
        /// </summary>
        private static bool Holds(string raw, string text)
        {
            return raw.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf(Raw.GetString(Encoding.Unicode.GetBytes(text)), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>A hosts file line that forces the server's name to one address.</summary>
    public sealed class HostsCheck : ICheck
    {
        public string Id => "hosts";
        public string Title => "Hosts file";

        /// <summary>The one line test for the check and for the fix that removes the lines.</summary>
        public static bool NamesServer(string line)
        {
            return Fields(line).Skip(1).Any(f => string.Equals(f, Server.Host, StringComparison.OrdinalIgnoreCase));
        }

        public CheckResult Run(CheckContext ctx)
        {
            ProbeSet p = ctx.Probes;
            string line = null;
            if (p.Files.FileExists(p.HostsFile))
            {
                // Split on '\n' leaves a trailing '\r' on Windows line endings; Fields treats '\r'
                // as a separator, so it never reaches the comparison.
                string text = Encoding.UTF8.GetString(p.Files.ReadAllBytes(p.HostsFile));
                // Only the first matching line is reported here, while the hosts fix removes every
                // matching line.
                line = text.Split('\n').FirstOrDefault(NamesServer);
            }
            if (line == null)
            {
                return new CheckResult(Id, Title, CheckState.Ok, "The hosts file does not redirect " + Server.Host + ".");
            }
            // A line that matched has at least an address and one name, so Fields(line)[0] exists
            // and is the address that the name is forced to.
            return new CheckResult(Id, Title, CheckState.Problem,
                "The hosts file forces " + Server.Host + " to " + Fields(line)[0] + ".",
                "Press Fix it to remove that line from the hosts file (Windows asks for an administrator).",
                FixKind.Hosts);
        }

        // What follows # is a comment; the first field is the address, the rest are names.
        private static string[] Fields(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) { line = line.Substring(0, hash); }
            return line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// Resolves the server name and sorts the answer into three cases: no address, an address list
    /// that includes the relay IP, or a list that does not.
    /// </summary>
    public sealed class DnsCheck : ICheck
    {
        public string Id => "dns";
        public string Title => "Name lookup";

        public CheckResult Run(CheckContext ctx)
        {
            // A failed lookup throws, and RunOne turns that into "Couldn't check".
            IReadOnlyList<string> addresses = ctx.Probes.Dns.Resolve(Server.Host);
            if (addresses.Count == 0)
            {
                return new CheckResult(Id, Title, CheckState.Problem,
                    Server.Host + " did not resolve to any address.",
                    "Check that the internet connection works, then check again.");
            }
            // One matching address is enough. The comparison is on the string forms, so other
            // addresses, such as IPv6 ones, may appear alongside it and the result is still Ok.
            if (addresses.Contains(Server.RelayIp))
            {
                return new CheckResult(Id, Title, CheckState.Ok, Server.Host + " resolves to " + Server.RelayIp + ".");
            }
            return new CheckResult(Id, Title, CheckState.Warning,
                Server.Host + " resolves to " + string.Join(", ", addresses) + " instead of " + Server.RelayIp + ".",
                "Something sends the name elsewhere: the hosts file, a DNS filter or a VPN. Turn it off for this name.");
        }
    }

    public sealed class ServerStatusCheck : ICheck
    {
        /// <summary>
        /// Finds the "online" field by pattern instead of parsing JSON; the first occurrence in the
        /// body decides.
        /// </summary>
        private static readonly Regex Online = new Regex(@"""online""\s*:\s*(true|false)");

        public string Id => "server-status";
        public string Title => "Server status";

        public CheckResult Run(CheckContext ctx)
        {
            HttpsOutcome o = ctx.Probes.Https.Send("GET", Server.StatusUrl, null, TimeSpan.FromSeconds(10));
            // The outcome is stored before any verdict, even for a failure, so ClockCheck can
            // still use its Date header.
            ctx.StatusOutcome = o;
            Match m = Online.Match(o.Body);
            // All three conditions must hold: a response came, its status is 2xx, and the body has
            // the field. Otherwise the result is CouldNotCheck and ctx.Status is left as it was.
            if (o.Kind == HttpsKind.Ok && o.Status >= 200 && o.Status < 300 && m.Success)
            {
                if (m.Groups[1].Value == "true")
                {
                    ctx.Status = ServerStatus.Online;
                    return new CheckResult(Id, Title, CheckState.Ok, "The server reports that it is online.");
                }
                // Recording Offline lets QueryCheck report a missing query reply as expected
                // rather than as a blocked port.
                ctx.Status = ServerStatus.Offline;
                return new CheckResult(Id, Title, CheckState.Problem, "The server reports that it is down.",
                    "Nothing to do on this PC but wait until the server is back.");
            }
            return new CheckResult(Id, Title, CheckState.CouldNotCheck,
                "The server's status page did not say whether it is online (" + Advice.Failure(o) + ").");
        }
    }

    /// <summary>The server's own UDP query, the way the game asks before it joins.</summary>
    public sealed class QueryCheck : ICheck
    {
        /// <summary>
        /// One Random is shared by every run. System.Random is not thread-safe, so NextBytes on it
        /// is taken under a lock.
        /// </summary>
        private static readonly Random Cookies = new Random();

        public string Id => "query";
        public string Title => "Server query";

        public CheckResult Run(CheckContext ctx)
        {
            // uint16 0xF6D5 little-endian, type 0 (poll), protocol version 1, a uint64 cookie, 0x01.
            var cookie = new byte[8];
            lock (Cookies) { Cookies.NextBytes(cookie); }
            // The request is 13 bytes: the 4 header bytes, the 8 random cookie bytes and the final
            // 0x01.
            byte[] request = new byte[] { 0xD5, 0xF6, 0, 1 }.Concat(cookie).Concat(new byte[] { 0x01 }).ToArray();

            // Up to three sends with a two-second wait each, so an unanswered query gives up after
            // about six seconds.
            byte[] reply = ctx.Probes.Udp.Exchange(Server.Host, Server.Port, request, 3, TimeSpan.FromSeconds(2));
            // A reply counts when it is of type 1 (poll response) and echoes the cookie.
            bool replied = reply != null && reply.Length >= 12 && reply[2] == 1
                && reply.Skip(4).Take(8).SequenceEqual(cookie);
            // Length 12 is exactly enough for the type at index 2 and the cookie at indexes 4 to
            // 11. The result is stored on the context whether or not the server replied.
            ctx.QueryReplied = replied;
            if (replied)
            {
                return new CheckResult(Id, Title, CheckState.Ok, "The server answered the game's query on UDP " + Server.Port + ".");
            }
            // This relies on ServerStatusCheck having set Status earlier. With any other status,
            // no reply is reported as a blocked port.
            if (ctx.Status == ServerStatus.Offline)
            {
                return new CheckResult(Id, Title, CheckState.Warning,
                    "The server did not answer the game's query, which is expected while it is down.");
            }
            return new CheckResult(Id, Title, CheckState.Problem,
                "The server did not answer the game's query: UDP " + Server.Port + " is blocked on the way.",
                Advice.Blocked);
        }
    }

    /// <summary>
    /// Sends the game's HealthCheck call to the server API and maps how the HTTPS exchange ended to
    /// a card.
    /// </summary>
    public sealed class ApiCheck : ICheck
    {
        public string Id => "api";
        public string Title => "Server API";

        public CheckResult Run(CheckContext ctx)
        {
            HttpsOutcome o = ctx.Probes.Https.Send("POST", Server.ApiUrl,
                "{\"function\":\"HealthCheck\",\"data\":{\"clientCustomData\":\"\"}}", TimeSpan.FromSeconds(10));
            // ClockCheck prefers this outcome's Date header over the status page's.
            ctx.ApiOutcome = o;
            switch (o.Kind)
            {
                // An answer with a non-2xx status is not caught by the Ok case; it falls through
                // to default and shows as CouldNotCheck with its "HTTP nnn".
                case HttpsKind.Ok when o.Status >= 200 && o.Status < 300:
                    return new CheckResult(Id, Title, CheckState.Ok, "The server's API answered over a secure connection.");
                case HttpsKind.TlsFailed:
                    return new CheckResult(Id, Title, CheckState.Problem,
                        "The secure connection to the server failed: " + o.Detail,
                        Advice.Tls);
                case HttpsKind.Refused:
                // A refused connection and a timeout are both reported as the port being blocked
                // on the way.
                case HttpsKind.TimedOut:
                    return new CheckResult(Id, Title, CheckState.Problem,
                        "TCP " + Server.Port + " to the server does not get through (" + o.Kind + ").", Advice.Blocked);
                case HttpsKind.NameNotResolved:
                    return new CheckResult(Id, Title, CheckState.Problem, "The server's name was not found.",
                        "See the name lookup card.");
                default:
                    return new CheckResult(Id, Title, CheckState.CouldNotCheck,
                        "The server's API gave no usable answer (" + Advice.Failure(o) + ").");
            }
        }
    }

    /// <summary>A clock far off the server's makes every certificate look invalid.</summary>
    public sealed class ClockCheck : ICheck
    {
        public string Id => "clock";
        public string Title => "Clock";

        public CheckResult Run(CheckContext ctx)
        {
            // The API's Date header is preferred, with the status page as fallback. The result is
            // null when neither check ran or neither response carried a Date header.
            DateTimeOffset? server = ctx.ApiOutcome?.ServerDate ?? ctx.StatusOutcome?.ServerDate;
            if (server == null)
            {
                return new CheckResult(Id, Title, CheckState.CouldNotCheck, "The server gave no time to compare this PC's clock with.");
            }
            // A positive offset means this PC is ahead. For example, a PC at 12:10 and a server at
            // 12:00 give +10 minutes, shown as "10 minutes ahead of".
            TimeSpan off = ctx.Probes.Clock.UtcNow - server.Value;
            // Up to five minutes either way, with exactly five included, counts as agreeing.
            if (off.Duration() <= TimeSpan.FromMinutes(5))
            {
                return new CheckResult(Id, Title, CheckState.Ok, "This PC's clock agrees with the server's.");
            }
            return new CheckResult(Id, Title, CheckState.Problem,
                "This PC's clock is " + (int)off.Duration().TotalMinutes + " minutes " + (off > TimeSpan.Zero ? "ahead of" : "behind")
                    + " the server's, so secure connections fail their certificate check.",
                "In Windows' Date & time settings, turn on Set the time automatically.");
        }
    }

    /// <summary>What the game itself logged the last time it tried to connect.</summary>
    public sealed class GameLogCheck : ICheck
    {
        /// <summary>
        /// Needs a certificate, tls or ssl word and an error or fail word on the same line, in
        /// either order.
        /// </summary>
        private static readonly Regex TlsError = new Regex(@"(certificate|tls|ssl).*(error|fail)|(error|fail).*(certificate|tls|ssl)", RegexOptions.IgnoreCase);
        private static readonly Regex Ipv4 = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
        private static readonly Regex ApiUp = new Regex(@"HealthCheck.*(respon|answer|succe)", RegexOptions.IgnoreCase);

        public string Id => "game-log";
        public string Title => "Game log";

        public CheckResult Run(CheckContext ctx)
        {
            IFileProbe files = ctx.Probes.Files;
            string dir = Path.Combine(ctx.Probes.LocalAppData, Server.LogsFolder);
            // Only the most recently written *.log file is read. No folder or no file gives null.
            string newest = files.DirectoryExists(dir)
                ? files.Files(dir, "*.log").OrderByDescending(files.LastWriteUtc).FirstOrDefault()
                : null;
            if (newest == null)
            {
                return new CheckResult(Id, Title, CheckState.Warning, "No game log was found.",
                    "Start the game, try to join the server, then check again.");
            }

            // Each classified line overwrites last, so the verdict comes from the most recent
            // event: a later API answer outweighs an earlier timeout.
            LogEventKind? last = null;
            var lines = new List<string>();
            // Only the last 64 KiB of the log is read, so its first line may be a fragment.
            foreach (string line in files.ReadTail(newest, 64 * 1024).Split('\n'))
            {
                LogEventKind? kind = Classify(line);
                if (kind == null) { continue; }
                last = kind;
                lines.Add(line.Trim());
            }
            // Only the last 20 matched lines are kept: with 35 matches, the first 15 are skipped.
            ctx.LogLines.AddRange(lines.Skip(Math.Max(0, lines.Count - 20)));

            // The log's age is this PC's clock minus the file's last write time.
            TimeSpan age = ctx.Probes.Clock.UtcNow.UtcDateTime - files.LastWriteUtc(newest);
            // Logs more than a day old get a note with whole days truncated, so an age of 2.7 days
            // reads "2 days old".
            string old = age > TimeSpan.FromDays(1) ? " The newest log is " + (int)age.TotalDays + " days old." : "";
            // A local helper that builds a Problem result, adding the age note to every problem
            // the log shows.
            CheckResult problem(string what, string howToFix) =>
                new CheckResult(Id, Title, CheckState.Problem, "The game log shows " + what + "." + old, howToFix);
            switch (last)
            {
                case null: return new CheckResult(Id, Title, CheckState.Ok, "The game log shows no connection trouble." + old);
                case LogEventKind.ApiUp: return new CheckResult(Id, Title, CheckState.Ok, "The game log shows the server's API answering." + old);
                case LogEventKind.IpNameMismatch:
                    return problem("a certificate error for an IP address: the server was joined by IP address",
                        "Remove the server, then: " + Advice.AddByName);
                case LogEventKind.TlsFailed: return problem("the secure connection to the server failing", Advice.Tls);
                case LogEventKind.Refused: return problem("the connection to the server being refused", Advice.Blocked);
                // The only kind left for default is TimedOut.
                default: return problem("the connection to the server timing out", Advice.Blocked);
            }
        }

        /// <summary>
        /// The order of the tests decides a line's kind. A TLS error wins over "refused" or
        /// "timeout" on the same line, and a TLS line that also holds any IPv4 address counts as an
        /// IP name mismatch. ApiUp is tested last, so "HealthCheck response timed out" counts as
        /// TimedOut.
        /// </summary>
        private static LogEventKind? Classify(string line)
        {
            // The lowercase copy serves only the Contains tests; the regexes get the original line
            // and ignore case themselves.
            string l = line.ToLowerInvariant();
            if (TlsError.IsMatch(line)) { return Ipv4.IsMatch(line) ? LogEventKind.IpNameMismatch : LogEventKind.TlsFailed; }
            if (l.Contains("refused")) { return LogEventKind.Refused; }
            if (l.Contains("timed out") || l.Contains("timeout")) { return LogEventKind.TimedOut; }
            if (ApiUp.IsMatch(line)) { return LogEventKind.ApiUp; }
            return null;
        }
    }

    public sealed class FirewallCheck : ICheck
    {
        public string Id => "firewall";
        public string Title => "Firewall";

        public CheckResult Run(CheckContext ctx)
        {
            IFirewallProbe firewall = ctx.Probes.Firewall;
            // A rule counts when it is enabled, set to block, and its program's file name starts
            // with the game prefix. Direction is not tested, so inbound and outbound rules both
            // count.
            List<FirewallRule> blocking = firewall.Rules().Where(r => r.Enabled && r.Block && NamesGame(r.Application)).ToList();
            if (blocking.Count > 0)
            {
                // The firewall fix reruns this check and disables exactly the rules stored here.
                ctx.BlockingRules.AddRange(blocking);
                return new CheckResult(Id, Title, CheckState.Problem,
                    "Windows Firewall rules block the game: " + string.Join(", ", blocking.Select(r => r.Name)) + ".",
                    "Press Fix it to turn those rules off (Windows asks for an administrator).",
                    FixKind.Firewall);
            }
            // The default outbound action is checked only when no rule matched.
            if (firewall.OutboundBlockedByDefault())
            {
                return new CheckResult(Id, Title, CheckState.Warning,
                    "Windows Firewall blocks outgoing connections by default.",
                    "The game needs an outbound allow rule in Windows Defender Firewall.");
            }
            return new CheckResult(Id, Title, CheckState.Ok, "No Windows Firewall rule blocks the game.");
        }

        private static bool NamesGame(string application)
        {
            // Takes the part after the last backslash or slash. With neither, LastIndexOfAny
            // returns -1 and the whole string is kept; an empty application gives an empty name.
            string name = application.Substring(application.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            return name.StartsWith(Server.ExePrefix, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class SecuritySoftwareCheck : ICheck
    {
        /// <summary>
        /// Product names starting with any of these, ignoring case, are treated as Microsoft's own
        /// and left out.
        /// </summary>
        private static readonly string[] Microsofts = { "Windows Defender", "Microsoft Defender", "Windows Firewall" };

        public string Id => "security-software";
        public string Title => "Security software";

        public CheckResult Run(CheckContext ctx)
        {
            ISecurityCenterProbe center = ctx.Probes.SecurityCenter;
            // Antivirus and firewall products are merged, so a product registered as both is
            // listed once after the case-insensitive Distinct.
            List<string> others = center.Antivirus().Concat(center.Firewalls())
                .Where(n => !Microsofts.Any(m => n.StartsWith(m, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (others.Count == 0)
            {
                return new CheckResult(Id, Title, CheckState.Ok, "Only Microsoft's own security software is installed.");
            }
            return new CheckResult(Id, Title, CheckState.Warning,
                "Other security software is installed: " + string.Join(", ", others) + ".",
                "Its firewall or web shield can block the game: allow the game there.");
        }
    }

    public sealed class VpnCheck : ICheck
    {
        // Short markers must be a whole word ("tap", not "isatap"); the others may stand inside one
        // ("nordvpn", "tailscaled").
        private static readonly string[] Words = { "tap", "tun" };
        private static readonly string[] Parts = { "vpn", "wireguard", "wintun", "nordlynx", "zerotier", "hamachi", "tailscale", "openvpn" };

        public string Id => "vpn";
        public string Title => "VPN";

        public CheckResult Run(CheckContext ctx)
        {
            // With no adapter up other than loopback, the result is a Problem and no VPN search is
            // made.
            IReadOnlyList<string> adapters = ctx.Probes.Network.UpAdapters();
            if (adapters.Count == 0)
            {
                return new CheckResult(Id, Title, CheckState.Problem, "No network connection is up.",
                    "Connect to the internet, then check again.");
            }
            // Both adapter descriptions and process names are searched.
            List<string> vpns = adapters.Concat(ctx.Probes.Processes.Names()).Where(LooksLikeVpn)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (vpns.Count == 0)
            {
                return new CheckResult(Id, Title, CheckState.Ok, "No VPN was found.");
            }
            return new CheckResult(Id, Title, CheckState.Warning,
                "Something that looks like a VPN is running: " + string.Join(", ", vpns) + ".",
                "Turn the VPN off, or let the game bypass it, then check again.");
        }

        private static bool LooksLikeVpn(string name)
        {
            // Lowercases the name and splits it on every run of non-letters, so digits also break
            // words. "Virtual-TAP Adapter 2" gives "virtual", "tap" and "adapter", and "tap"
            // matches whole. "isatap" stays one word, which is neither equal to a short marker nor
            // contains a long one.
            return Regex.Split(name.ToLowerInvariant(), "[^a-z]+")
                .Any(w => Words.Contains(w) || Parts.Any(p => w.Contains(p)));
        }
    }

    public sealed class ProxyCheck : ICheck
    {
        public string Id => "proxy";
        public string Title => "Proxy";

        public CheckResult Run(CheckContext ctx)
        {
            ProxyInfo proxy = ctx.Probes.Proxy.Read();
            // A manual proxy counts only when it is enabled and has a server; otherwise the
            // auto-config URL is used. So a disabled proxy with no auto-config URL gives an empty
            // string and Ok.
            string set = proxy.Enabled && proxy.Server.Length > 0 ? proxy.Server : proxy.AutoConfigUrl;
            if (set.Length == 0)
            {
                return new CheckResult(Id, Title, CheckState.Ok, "No proxy is set.");
            }
            return new CheckResult(Id, Title, CheckState.Warning, "A proxy is set: " + set + ".",
                "Turn the proxy off in Windows' proxy settings, or make sure it lets the game through.");
        }
    }
}
