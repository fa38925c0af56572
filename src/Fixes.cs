using System.IO;
using System.Linq;

namespace SfCheck
{
    /// <summary>What a fix did, in words for the card and the report.</summary>
    public sealed class FixOutcome
    {
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// The two causes SfCheck removes itself. Windows lets only an administrator do either, and the
    /// exception says so to the caller.
    /// </summary>
    public static class Fixes
    {
        public static FixOutcome Apply(FixKind kind, ProbeSet probes, IFirewallWriter firewall)
        {
            switch (kind)
            {
                case FixKind.Firewall: return Firewall(probes, firewall);
                case FixKind.Hosts: return Hosts(probes.HostsFile);
                default: return new FixOutcome { Message = "There was nothing to fix." };
            }
        }

        private static FixOutcome Firewall(ProbeSet probes, IFirewallWriter firewall)
        {
            // The check finds the rules again, so the fix turns off exactly what the check flags.
            var ctx = new CheckContext(probes);
            new FirewallCheck().Run(ctx);
            foreach (FirewallRule rule in ctx.BlockingRules) { firewall.Disable(rule); }
            return new FixOutcome
            {
                Message = ctx.BlockingRules.Count == 0
                    ? "No firewall rule blocked the game."
                    : "Turned off the firewall rules that blocked the game: "
                        + string.Join(", ", ctx.BlockingRules.Select(r => r.Name)) + "."
            };
        }

        private static FixOutcome Hosts(string path)
        {
            string[] lines = File.ReadAllLines(path);
            string[] kept = lines.Where(l => !HostsCheck.NamesServer(l)).ToArray();
            int removed = lines.Length - kept.Length;
            if (removed > 0) { File.WriteAllLines(path, kept); }
            return new FixOutcome
            {
                Message = "Removed " + removed + (removed == 1 ? " line" : " lines") + " for " + Server.Host
                    + " from the hosts file."
            };
        }
    }
}
