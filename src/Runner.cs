using System;
using System.Collections.Generic;

namespace SfCheck
{
    /// <summary>SPEC §3 - the fixed catalogue, in catalogue order. Registering a thirteenth check is a
    /// change to SPEC §3 with new test cases, not a release step.</summary>
    public static class Runner
    {
        public static IReadOnlyList<ICheck> AllChecks()
        {
            // Every call builds new instances. This array order is also the order of the report
            // lines.
            return new ICheck[]
            {
                new ServerManagerCheck(), new HostsCheck(), new DnsCheck(), new ServerStatusCheck(),
                new QueryCheck(), new ApiCheck(), new ClockCheck(), new GameLogCheck(),
                new FirewallCheck(), new SecuritySoftwareCheck(), new VpnCheck(), new ProxyCheck()
            };
        }

        /// <summary>Runs every check in order and derives the headline.</summary>
        public static RunOutcome Run(ProbeSet probes, Action<CheckResult> onEach = null)
        {
            var ctx = new CheckContext(probes);
            var results = new List<CheckResult>();
            foreach (ICheck check in AllChecks())
            {
                // One context is shared by every check, so later checks and the headline can read
                // what earlier checks stored, such as ctx.Status.
                CheckResult result = Diagnosis.RunOne(check, ctx);
                results.Add(result);
                // The callback fires once per check as soon as that check finishes, before the
                // next one starts.
                if (onEach != null) { onEach(result); }
            }
            return new RunOutcome
            {
                Results = results, Context = ctx, Headline = Diagnosis.Headline(results, ctx.Status)
            };
        }
    }
}
