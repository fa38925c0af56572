using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SfCheck
{
    /// <summary>What this process is for.</summary>
    public enum StartKind { Window, PageRun, PageFix, Uninstall }

    /// <summary>What one command line means. FixKind is Firewall/Hosts when Kind is PageFix.</summary>
    public sealed class StartRequest
    {
        public StartKind Kind { get; set; }
        public FixKind Fix { get; set; }
        public string Code { get; set; } = "";
        /// <summary>"sfcheck" or "sfcheck-test" - which registration this process was started under.</summary>
        public string Scheme { get; set; } = StartMode.Scheme;
    }

    /// <summary>
    /// Decides what a command line means and nothing else.
    /// </summary>
    public static class StartMode
    {
        public const string Scheme = "sfcheck";
        public const string TestScheme = "sfcheck-test";

        /// <summary>
        /// A code is exactly 22 characters from the URL-safe base64 alphabet.
        /// </summary>
        private static readonly Regex CodeRx = new Regex(@"^[A-Za-z0-9_-]{22}$");

        private static readonly Regex UrlRx = new Regex(
            @"^(sfcheck|sfcheck-test)://(run|fix/(firewall|hosts))/([^/?#]*)/?$",
            RegexOptions.IgnoreCase);

        private static readonly Regex FileRx = new Regex(
            @"^SfCheck-([A-Za-z0-9_-]{22})( \(\d+\))?\.exe$",
            RegexOptions.IgnoreCase);

        /// <summary>Comfortably longer than a slow download, short enough that a copy of
        /// the exe left in a folder since last week does not run common diagnostics unasked.</summary>
        public static readonly TimeSpan FreshDownload = TimeSpan.FromMinutes(15);

        public static bool IsCode(string s)
        {
            return s != null && CodeRx.IsMatch(s);
        }

        public static StartRequest Parse(string[] args, string exePath, TimeSpan fileAge)
        {
            var window = new StartRequest { Kind = StartKind.Window };

            if (args.Length == 0)
            {
                // A downloaded file double-clicked. The code comes from the file name,
                // and only a file that just arrived is trusted to run on its own.
                Match file = FileRx.Match(Path.GetFileName(exePath));
                // A renamed or old file does not fail; it opens the window.
                if (!file.Success || fileAge >= FreshDownload) { return window; }
                return new StartRequest { Kind = StartKind.PageRun, Code = file.Groups[1].Value };
            }

            if (args[0] == "--uninstall")
            {
                // A bare --uninstall means the production scheme. An unknown scheme or extra
                // arguments fall back to the window.
                string scheme = args.Length == 2 ? args[1] : Scheme;
                if (args.Length > 2 || (scheme != Scheme && scheme != TestScheme)) { return window; }
                return new StartRequest { Kind = StartKind.Uninstall, Scheme = scheme };
            }

            // Every other multi-argument line opens the window.
            if (args.Length != 1) { return window; }

            Match link = UrlRx.Match(args[0]);
            // Group 4 accepts any length here, and IsCode enforces the 22-character form. One
            // trailing slash is accepted.
            if (!link.Success || !IsCode(link.Groups[4].Value)) { return window; }

            // The scheme is lowercased because the match ignores case. The code is kept as typed
            // because its case is significant.
            var req = new StartRequest { Scheme = link.Groups[1].Value.ToLowerInvariant(), Code = link.Groups[4].Value };
            if (link.Groups[2].Value.ToLowerInvariant() == "run")
            {
                req.Kind = StartKind.PageRun;
                return req;
            }
            req.Kind = StartKind.PageFix;
            // Group 3 can only be firewall or hosts on this path, because the run branch has
            // already returned.
            req.Fix = link.Groups[3].Value.ToLowerInvariant() == "firewall" ? FixKind.Firewall : FixKind.Hosts;
            return req;
        }
    }
}
