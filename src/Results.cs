using System.Collections.Generic;

namespace SfCheck
{
    /// <summary>
    /// What one check found.
    /// </summary>
    public sealed class CheckResult
    {
        /// <summary>
        /// HowToFix defaults to empty and Fix to None, meaning no Fix it button is shown (the XAML
        /// trigger collapses the button on None).
        /// </summary>
        public CheckResult(string id, string title, CheckState state, string finding,
            string howToFix = "", FixKind fix = FixKind.None)
        {
            Id = id;
            Title = title;
            State = state;
            Finding = finding;
            HowToFix = howToFix;
            Fix = fix;
        }

        public string Id { get; }
        public string Title { get; }
        public CheckState State { get; }
        /// <summary>One plain-English sentence saying what was found.</summary>
        public string Finding { get; }
        /// <summary>What to do about it.</summary>
        public string HowToFix { get; }
        /// <summary>Non-None when the check offers to do the fix itself.</summary>
        public FixKind Fix { get; }
    }

    /// <summary>
    /// State a check hands to later checks.
    /// </summary>
    public sealed class CheckContext
    {
        public CheckContext(ProbeSet probes) { Probes = probes; }

        public ProbeSet Probes { get; }

        // Filled by the checks that establish facts, read by the ones that explain.
        public ServerStatus Status { get; set; }
        /// <summary>
        /// Null until the check that makes the matching request has run. Later checks read these,
        /// so the check order in the runner matters.
        /// </summary>
        public HttpsOutcome StatusOutcome { get; set; }
        public HttpsOutcome ApiOutcome { get; set; }
        /// <summary>
        /// Null means the query was never sent; false means it was sent without a reply.
        /// </summary>
        public bool? QueryReplied { get; set; }

        public List<string> LogLines { get; } = new List<string>();
        /// <summary>
        /// Filled by a firewall check; the Handle on each rule lets the fix turn off exactly those
        /// rules.
        /// </summary>
        public List<FirewallRule> BlockingRules { get; } = new List<FirewallRule>();
    }
}
