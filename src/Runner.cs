using System;
using System.Collections.Generic;
using System.Linq;

namespace SfCheck
{
    /// <summary>The fixed catalogue, in catalogue order. Registering a thirteenth check is a change to
    /// the catalogue with new test cases, not a release step.</summary>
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

    /// <summary>What the runner makes of single checks and of the whole run.</summary>
    public static class Diagnosis
    {
        /// <summary>A check that throws still gives its card, saying why it could not check.</summary>
        public static CheckResult RunOne(ICheck check, CheckContext ctx)
        {
            try { return check.Run(ctx); }
            catch (Exception ex)
            {
                return new CheckResult(check.Id, check.Title, CheckState.CouldNotCheck,
                    "This could not be checked: " + ex.Message);
            }
        }

        /// <summary>The one sentence over the cards. The first rule that holds wins.</summary>
        public static string Headline(IReadOnlyList<CheckResult> results, ServerStatus status)
        {
            // CheckState is not a severity order, so each state is tested by name.
            if (status == ServerStatus.Offline)
            {
                return "The server itself is down right now. Nothing on this PC needs changing.";
            }
            int problems = results.Count(r => r.State == CheckState.Problem);
            if (problems > 0)
            {
                return "Found " + Count(problems, "problem") + " that can stop the game joining the server.";
            }
            int warnings = results.Count(r => r.State == CheckState.Warning);
            if (warnings > 0)
            {
                return "No clear problem, but " + Count(warnings, "thing") + " may get in the way.";
            }
            if (results.Any(r => r.State == CheckState.CouldNotCheck))
            {
                return "No problem found, but some checks could not run.";
            }
            return "Everything checked looks fine.";
        }

        private static string Count(int n, string word) => n + " " + word + (n == 1 ? "" : "s");
    }
}
