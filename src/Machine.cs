/*
 * Implements the probe interfaces against the running Windows machine. They cover the file system,
 * DNS, HTTPS through HttpClient, UDP, the firewall through COM, the Security Center through WMI,
 * network adapters, processes, the per-user proxy settings and the system clock. Machine.Probes
 * gathers one of each into a ProbeSet, together with the local app data folder and the hosts file
 * path, and that set is how the checks reach the machine. WindowsFirewall serves as a probe and
 * also as the writer that turns rules off. UserRegistry and InstallFiles do the writing for
 * install and uninstall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using Microsoft.Win32;

namespace SfCheck
{
    /// <summary>The probes that ask this PC. Windows is the only place all of them answer.</summary>
    public static class Machine
    {
        /// <summary>A new set at every call, so a rerun asks the machine again.</summary>
        public static ProbeSet Probes()
        {
            // Every probe is a new instance, and the hosts path is built from the system
            // directory, which usually gives System32\drivers\etc\hosts.
            return new ProbeSet
            {
                Files = new FileProbe(), Dns = new DnsProbe(), Https = new HttpsProbe(), Udp = new UdpProbe(),
                Firewall = new WindowsFirewall(), SecurityCenter = new SecurityCenterProbe(),
                Network = new NetworkProbe(), Processes = new ProcessProbe(), Proxy = new ProxyProbe(),
                Clock = new SystemClock(),
                LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                HostsFile = Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts")
            };
        }
    }

    public sealed class FileProbe : IFileProbe
    {
        public bool FileExists(string path) => File.Exists(path);
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
        /// <summary>
        /// Directory.GetFiles with a pattern searches only the top folder, not its subfolders.
        /// </summary>
        public IReadOnlyList<string> Files(string directory, string pattern) => Directory.GetFiles(directory, pattern);
        public DateTime LastWriteUtc(string path) => File.GetLastWriteTimeUtc(path);

        /// <summary>
        /// Reads at most the last maxBytes bytes of a file and decodes them as UTF-8, even while
        /// another process is still writing the file.
        /// </summary>
        public string ReadTail(string path, int maxBytes)
        {
            // The game holds its log open for writing while it runs.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Starts reading at the greater of 0 and length minus maxBytes. A 100 KiB file
                // with a 64 KiB limit starts at 36 KiB, and a smaller file is read whole.
                stream.Seek(Math.Max(0, stream.Length - maxBytes), SeekOrigin.Begin);
                // The buffer is sized from the length at this moment, so bytes appended during the
                // read are not included.
                var buffer = new byte[stream.Length - stream.Position];
                int read = 0, n;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // Read returns 0 at the end of the file.
                while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0) { read += n; }
                // Starting mid-file can cut a multi-byte character. The UTF-8 decoder turns such
                // leftover bytes into replacement characters instead of throwing.
                return Encoding.UTF8.GetString(buffer, 0, read);
            }
        }
    }

    public sealed class DnsProbe : IDnsProbe
    {
        /// <summary>
        /// The list may hold both IPv4 and IPv6 addresses, each in its standard text form.
        /// </summary>
        public IReadOnlyList<string> Resolve(string host) =>
            Dns.GetHostAddresses(host).Select(a => a.ToString()).ToList();
    }

    public sealed class ProcessProbe : IProcessProbe
    {
        /// <summary>
        /// ProcessName gives the name without its .exe extension.
        /// </summary>
        public IReadOnlyList<string> Names() => Process.GetProcesses().Select(p => p.ProcessName).ToList();
    }

    public sealed class SystemClock : IClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }

    /// <summary>HTTPS with the normal certificate validation; a failure becomes its kind.</summary>
    public sealed class HttpsProbe : IHttpsProbe
    {
        /// <summary>
        /// A new HttpClient per call. Its Timeout covers the whole request, including reading the
        /// body.
        /// </summary>
        public HttpsOutcome Send(string method, string url, string jsonBody, TimeSpan timeout)
        {
            using (var client = new HttpClient { Timeout = timeout })
            using (var request = new HttpRequestMessage(new HttpMethod(method), url))
            {
                // Only a call with a body gets JSON content; GET passes null and sends none.
                if (jsonBody != null) { request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"); }
                try
                {
                    // SendAsync does not throw for a non-2xx status, so every answered request
                    // becomes an Ok outcome that carries its status code.
                    using (HttpResponseMessage reply = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        return new HttpsOutcome
                        {
                            Kind = HttpsKind.Ok, Status = (int)reply.StatusCode,
                            Body = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
                            ServerDate = reply.Headers.Date
                        };
                    }
                }
                catch (Exception ex) { return Failure(ex); }
            }
        }

        // net48 wraps the cause in a WebException, .NET 10 in a SocketException or an
        // AuthenticationException; the innermost cause that says something decides.
        private static HttpsOutcome Failure(Exception ex)
        {
            // Walks from the outer exception down through every inner one. Detail ends as the
            // innermost message, and each recognised exception overwrites Kind, so the innermost
            // recognised cause wins. A socket or web error with no mapping keeps the kind found
            // before it, and an outcome with nothing recognised stays Other.
            var outcome = new HttpsOutcome { Kind = HttpsKind.Other };
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                outcome.Detail = e.Message;
                // HttpClient reports its own timeout as a TaskCanceledException, which derives
                // from OperationCanceledException and so is caught here.
                if (e is OperationCanceledException) { outcome.Kind = HttpsKind.TimedOut; }
                else if (e is AuthenticationException) { outcome.Kind = HttpsKind.TlsFailed; }
                else if (e is SocketException se) { outcome.Kind = Kind(se.SocketErrorCode) ?? outcome.Kind; }
                else if (e is WebException we) { outcome.Kind = Kind(we.Status) ?? outcome.Kind; }
            }
            return outcome;
        }

        /// <summary>
        /// Returns null for socket errors with no mapping, so the caller keeps the kind it already
        /// has.
        /// </summary>
        private static HttpsKind? Kind(SocketError error)
        {
            switch (error)
            {
                case SocketError.ConnectionRefused: return HttpsKind.Refused;
                case SocketError.TimedOut: return HttpsKind.TimedOut;
                case SocketError.HostNotFound:
                case SocketError.NoData:
                case SocketError.TryAgain: return HttpsKind.NameNotResolved;
                default: return null;
            }
        }

        private static HttpsKind? Kind(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure: return HttpsKind.NameNotResolved;
                case WebExceptionStatus.Timeout: return HttpsKind.TimedOut;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return HttpsKind.TlsFailed;
                default: return null;
            }
        }
    }

    public sealed class UdpProbe : IUdpProbe
    {
        public byte[] Exchange(string host, int port, byte[] request, int tries, TimeSpan wait)
        {
            using (var udp = new UdpClient())
            {
                // The wait becomes the socket's receive timeout in milliseconds, 2000 for two
                // seconds.
                udp.Client.ReceiveTimeout = (int)wait.TotalMilliseconds;
                // Connecting a UDP client resolves the host and fixes the peer, so Send needs no
                // address and Receive takes datagrams only from that peer.
                udp.Connect(host, port);
                for (int i = 0; i < tries; i++)
                {
                    // The same request is sent again on each try. The first datagram received is
                    // returned as is, and checking its content is left to the caller.
                    udp.Send(request, request.Length);
                    try
                    {
                        IPEndPoint from = null;
                        return udp.Receive(ref from);
                    }
                    // Windows reports an ICMP "port unreachable" as a reset: nothing came either.
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut
                        || e.SocketErrorCode == SocketError.ConnectionReset) { }
                }
                // Null means no datagram came back in any of the tries.
                return null;
            }
        }
    }

    public sealed class NetworkProbe : INetworkProbe
    {
        /// <summary>
        /// Returns the adapters' descriptions rather than their names, for every interface that is
        /// up and is not loopback.
        /// </summary>
        public IReadOnlyList<string> UpAdapters() =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.Description).ToList();
    }

    public sealed class ProxyProbe : IProxyProbe
    {
        public ProxyInfo Read()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                // A missing Internet Settings key gives a ProxyInfo with its default values.
                if (key == null) { return new ProxyInfo(); }
                return new ProxyInfo
                {
                    Enabled = key.GetValue("ProxyEnable") is int on && on == 1,
                    Server = key.GetValue("ProxyServer") as string ?? "",
                    AutoConfigUrl = key.GetValue("AutoConfigURL") as string ?? ""
                };
            }
        }
    }

    /// <summary>Windows Firewall through COM HNetCfg.FwPolicy2: reads the rules and turns one off.</summary>
    public sealed class WindowsFirewall : IFirewallProbe, IFirewallWriter
    {
        public IReadOnlyList<FirewallRule> Rules()
        {
            var rules = new List<FirewallRule>();
            // HNetCfg.FwPolicy2 is reached late-bound through reflection, and its Rules property
            // enumerates the COM rule objects.
            foreach (object rule in (IEnumerable)Get(Policy(), "Rules"))
            {
                rules.Add(new FirewallRule
                {
                    Name = Get(rule, "Name") as string ?? "",
                    Application = Get(rule, "ApplicationName") as string ?? "",
                    Outbound = Convert.ToInt32(Get(rule, "Direction")) == 2,
                    Block = Convert.ToInt32(Get(rule, "Action")) == 0,
                    Enabled = (bool)Get(rule, "Enabled"),
                    Handle = rule
                });
            }
            return rules;
        }

        public bool OutboundBlockedByDefault()
        {
            object policy = Policy();
            // Profiles 1, 2 and 4: domain, private and public. Action 0 is block.
            return new[] { 1, 2, 4 }.Any(p => Convert.ToInt32(Get(policy, "DefaultOutboundAction", p)) == 0);
        }

        public void Disable(FirewallRule rule)
        {
            // Setting Enabled to false on the live COM rule turns that rule off in Windows
            // Firewall.
            rule.Handle.GetType().InvokeMember("Enabled", BindingFlags.SetProperty, null, rule.Handle, new object[] { false });
        }

        /// <summary>
        /// A new policy object on every call. Passing true makes GetTypeFromProgID throw when the
        /// ProgID is not registered.
        /// </summary>
        private static object Policy() => Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));

        /// <summary>
        /// A late-bound property read; the optional arguments serve indexed properties such as
        /// DefaultOutboundAction.
        /// </summary>
        private static object Get(object com, string name, params object[] args) =>
            com.GetType().InvokeMember(name, BindingFlags.GetProperty, null, com, args);
    }

    /// <summary>The products registered with the Windows Security Center.</summary>
    public sealed class SecurityCenterProbe : ISecurityCenterProbe
    {
        public IReadOnlyList<string> Antivirus() => Names("AntiVirusProduct");
        public IReadOnlyList<string> Firewalls() => Names("FirewallProduct");

        private static IReadOnlyList<string> Names(string wmiClass)
        {
            // Queries the Windows Security Center's WMI namespace for the display names of the
            // given product class.
            using (var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM " + wmiClass))
            {
                // A product without a display name gives an empty string, not null.
                return searcher.Get().Cast<ManagementBaseObject>().Select(o => o["displayName"] as string ?? "").ToList();
            }
        }
    }

    /// <summary>HKEY_CURRENT_USER, for the scheme and the Apps &amp; features entry.</summary>
    public sealed class UserRegistry : IRegistry
    {
        public void SetString(string subKey, string name, string value)
        {
            // CreateSubKey opens the key if it exists and creates it, with any missing parents, if
            // it does not.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey)) { key.SetValue(name, value, RegistryValueKind.String); }
        }

        public void SetDword(string subKey, string name, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey)) { key.SetValue(name, value, RegistryValueKind.DWord); }
        }

        /// <summary>
        /// Passing false means a key that is already absent is not an error.
        /// </summary>
        public void DeleteTree(string subKey) => Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
    }

    public sealed class InstallFiles : IInstallFiles
    {
        public bool Exists(string path) => File.Exists(path);
        public void CreateDirectory(string dir) => Directory.CreateDirectory(dir);
        /// <summary>
        /// The true argument overwrites a file already at the target.
        /// </summary>
        public void Copy(string from, string to) => File.Copy(from, to, true);
        public long Length(string path) => new FileInfo(path).Length;

        /// <summary>
        /// Lengths are compared first, so two files of different sizes are never read in full.
        /// </summary>
        public bool SameBytes(string a, string b) =>
            Length(a) == Length(b) && File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b));

        /// <summary>
        /// Deletes the file's Zone.Identifier alternate stream and leaves its content untouched. A
        /// missing stream counts as success, and any other failure throws.
        /// </summary>
        public void RemoveZoneMark(string path)
        {
            // net48 refuses a path naming a stream, so the stream goes through Windows itself.
            // ERROR_FILE_NOT_FOUND (2): the file carries no mark.
            if (!DeleteFile(path + ":Zone.Identifier") && Marshal.GetLastWin32Error() != 2) { throw new Win32Exception(); }
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read DeleteFile's error code, and the
        /// argument-less Win32Exception takes its message from that code.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string path);
    }
}
