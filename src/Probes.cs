using System;

namespace SfCheck
{
    public sealed class HttpsOutcome
    {
        public HttpsKind Kind { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Defaults to empty rather than null, so readers can use Body and Detail without null
        /// checks.
        /// </summary>
        public string Body { get; set; } = "";
        /// <summary>The server's clock, from the reply's Date header.</summary>
        public DateTimeOffset? ServerDate { get; set; }
        public string Detail { get; set; } = "";
    }

    /// <summary>One firewall rule as read by the probe.</summary>
    public sealed class FirewallRule
    {
        public string Name { get; set; } = "";
        public string Application { get; set; } = "";
        public bool Outbound { get; set; }
        public bool Block { get; set; }
        public bool Enabled { get; set; }
        /// <summary>Held by the probe so the exact rule that was read can be turned off.</summary>
        public object Handle { get; set; }
    }

    public sealed class ProxyInfo
    {
        public bool Enabled { get; set; }
        public string Server { get; set; } = "";
        public string AutoConfigUrl { get; set; } = "";
    }

    /// <summary>
    /// Every question the checks ask a machine, bundled.
    /// </summary>
    public sealed class ProbeSet
    {
        public IFileProbe Files { get; set; }
        public IDnsProbe Dns { get; set; }
        public IHttpsProbe Https { get; set; }
        public IUdpProbe Udp { get; set; }
        public IFirewallProbe Firewall { get; set; }
        public ISecurityCenterProbe SecurityCenter { get; set; }
        public INetworkProbe Network { get; set; }
        public IProcessProbe Processes { get; set; }
        public IProxyProbe Proxy { get; set; }
        public IClock Clock { get; set; }
        /// <summary>
        /// Both paths default to empty; a check that reads them is given an empty path, never null.
        /// </summary>
        public string LocalAppData { get; set; } = "";
        public string HostsFile { get; set; } = "";
    }
}
