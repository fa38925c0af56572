using System;
using System.Collections.Generic;

namespace SfCheck
{
    /// <summary>One entry of the fixed catalogue.</summary>
    public interface ICheck
    {
        string Id { get; }
        string Title { get; }
        /// <summary>
        /// The context passed in is the one shared by the whole run.
        /// </summary>
        CheckResult Run(CheckContext ctx);
    }

    public interface INetworkProbe
    {
        /// <summary>Names of the adapters that are up (not loopback). Empty list means none.</summary>
        IReadOnlyList<string> UpAdapters();
    }

    public interface IHttpsProbe
    {
        HttpsOutcome Send(string method, string url, string jsonBody, TimeSpan timeout);
    }

    public interface IDnsProbe
    {
        /// <summary>Throws on failure; the check maps that to "Could not be checked".</summary>
        IReadOnlyList<string> Resolve(string host);
    }

    /// <summary>
    /// The one UDP wrapper. Sends request and retries up to tries times.
    /// </summary>
    public interface IUdpProbe
    {
        byte[] Exchange(string host, int port, byte[] request, int tries, TimeSpan wait);
    }

    public interface IRegistry
    {
        void SetString(string subKey, string name, string value);
        void SetDword(string subKey, string name, int value);
        void DeleteTree(string subKey);
    }

    public interface IFirewallProbe
    {
        /// <summary>
        /// Callers get a list to read; changes go only through IFirewallWriter.
        /// </summary>
        IReadOnlyList<FirewallRule> Rules();
        /// <summary>True if any profile blocks outbound by default.</summary>
        bool OutboundBlockedByDefault();
    }

    /// <summary>The only writer of firewall rules. Disable is the only operation.</summary>
    public interface IFirewallWriter
    {
        /// <summary>
        /// Rules are disabled, never deleted, so the change stays reversible by re-enabling the
        /// rule.
        /// </summary>
        void Disable(FirewallRule rule);
    }

    /// <summary>
    /// The Windows Security Center only.
    /// </summary>
    public interface ISecurityCenterProbe
    {
        IReadOnlyList<string> Antivirus();
        IReadOnlyList<string> Firewalls();
    }

    public interface IFileProbe
    {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        byte[] ReadAllBytes(string path);
        /// <summary>Last maxBytes of the file.</summary>
        string ReadTail(string path, int maxBytes);
        /// <summary>Names matching a wildcard pattern (e.g. "*.log").</summary>
        IReadOnlyList<string> Files(string directory, string pattern);
        /// <summary>
        /// Returned in UTC so that comparisons with IClock.UtcNow do not depend on the local time
        /// zone.
        /// </summary>
        DateTime LastWriteUtc(string path);
    }

    public interface IProcessProbe
    {
        IReadOnlyList<string> Names();
    }

    public interface IProxyProbe
    {
        /// <summary>
        /// Reads the current user's proxy settings.
        /// </summary>
        ProxyInfo Read();
    }

    public interface IClock
    {
        /// <summary>
        /// Time comes through this interface so checks can run against a fixed instant.
        /// </summary>
        DateTimeOffset UtcNow { get; }
    }

    public interface IInstallFiles
    {
        bool Exists(string path);
        bool SameBytes(string a, string b);
        /// <summary>Creates the folder and any missing parents. A no-op where it already exists.</summary>
        void CreateDirectory(string dir);
        /// <summary>Copies over an existing file.</summary>
        void Copy(string from, string to);
        long Length(string path);
        /// <summary>No-op where the file carries no mark of the web.</summary>
        void RemoveZoneMark(string path);
    }
}
