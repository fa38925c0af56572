/*
 * Turns one run into the plain-text report and scrubs personal details from it before it is
 * returned. Build writes a header with the version and local time, the OS line and the headline,
 * then one line per check with fix advice under the non-OK ones, then any fixes made and the
 * newest game log lines, all with CRLF line ends. Sanitize runs last on the whole text and swaps
 * folder paths, the PC and user names and private IPv4 addresses for placeholders, taking the
 * names from ReportEnv, which Current fills from the running process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SfCheck
{
    /// <summary>
    /// The plain text of the report. The header line is exactly
    /// "SfCheck {version} - {local yyyy-MM-dd HH:mm} (UTC{+/-}HH:MM)".
    /// </summary>
    public static class Report
    {
        public static string Build(RunOutcome run, DateTimeOffset nowLocal, ReportEnv env)
        {
            var sb = new StringBuilder();
            // The sign is written by hand because Duration drops it, so an offset of minus five
            // and a half hours comes out as "(UTC-05:30)" and a zero offset as "(UTC+00:00)".
            TimeSpan off = nowLocal.Offset;

            sb.Append("SfCheck ").Append(env.Version).Append(" - ")
              .Append(nowLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
              .Append(" (UTC").Append(off < TimeSpan.Zero ? "-" : "+")
              .Append(off.Duration().ToString(@"hh\:mm")).Append(")\r\n");

            sb.Append(env.Os).Append("\r\n");
            sb.Append(run.Headline).Append("\r\n\r\n");

            foreach (CheckResult r in run.Results)
            {
                sb.Append('[').Append(StateWord(r.State)).Append("] ")
                  .Append(r.Title).Append(": ").Append(r.Finding).Append("\r\n");
                // Advice is indented under its card only where there is some and the check is not
                // OK.
                if (r.HowToFix.Length > 0 && r.State != CheckState.Ok)
                {
                    sb.Append("          ").Append(r.HowToFix).Append("\r\n");
                }
            }

            if (run.Fixes.Count > 0)
            {
                sb.Append("\r\nChanges made by Fix:\r\n");
                foreach (string f in run.Fixes)
                {
                    sb.Append("  ").Append(f).Append("\r\n");
                }
            }

            // Context is null on a RunOutcome that nobody filled. With 35 log lines Skip drops 15;
            // with 5, Max keeps the skip at 0.
            if (run.Context != null && run.Context.LogLines.Count > 0)
            {
                sb.Append("\r\nGame log lines (newest last):\r\n");
                // At most 20 log lines go into the report, the newest ones, however many the
                // context holds.
                foreach (string l in run.Context.LogLines.Skip(Math.Max(0, run.Context.LogLines.Count - 20)))
                {
                    sb.Append("  ").Append(l).Append("\r\n");
                }
            }

            return Sanitize(sb.ToString(), env);
        }

        public static string StateWord(CheckState s)
        {
            switch (s)
            {
                case CheckState.Problem: return "Problem";
                case CheckState.Warning: return "Warning";
                case CheckState.Ok: return "OK";
                default: return "Couldn't check";
            }
        }

        /// <summary>Never names the PC, the user or a private address.</summary>
        public static string Sanitize(string text, ReportEnv env)
        {
            // The LocalAppData path goes first because on Windows it normally lies inside the user
            // profile, and the other order would leave "%USERPROFILE%\AppData\Local". Both paths
            // go before the user name, so the name inside them is already replaced.
            if (env.LocalAppData.Length > 0) { text = Replace(text, env.LocalAppData, "%LOCALAPPDATA%"); }
            if (env.UserProfile.Length > 0) { text = Replace(text, env.UserProfile, "%USERPROFILE%"); }
            if (env.MachineName.Length > 0)
            {
                // Word boundaries keep a short name such as "PC" from being replaced inside longer
                // words, and matching ignores case.
                text = Regex.Replace(text, @"\b" + Regex.Escape(env.MachineName) + @"\b", "<pc>",
                    RegexOptions.IgnoreCase);
            }
            if (env.UserName.Length > 0)
            {
                text = Regex.Replace(text, @"\b" + Regex.Escape(env.UserName) + @"\b", "<user>",
                    RegexOptions.IgnoreCase);
            }
            return PrivateIp.Replace(text, "<lan-ip>");
        }

        private static readonly Regex PrivateIp = new Regex(
            @"(?<![\d.])(?:10\.\d{1,3}|172\.(?:1[6-9]|2\d|3[01])|192\.168|169\.254)\.\d{1,3}\.\d{1,3}(?![\d.]*\d)");

        private static string Replace(string text, string what, string with)
        {
            // The replacement is literal; "$" would otherwise be read as a group reference.
            return Regex.Replace(text, Regex.Escape(what), with.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }

    /// <summary>Everything one Run produced.</summary>
    public sealed class RunOutcome
    {
        public CheckContext Context { get; set; }
        public List<CheckResult> Results { get; set; } = new List<CheckResult>();
        public string Headline { get; set; } = "";
        /// <summary>
        /// Stays empty unless a caller adds fixes, and Build then prints no fix section.
        /// </summary>
        public List<string> Fixes { get; set; } = new List<string>();
    }

    /// <summary>What the report says of this PC, and the names that Sanitize scrubs from it.</summary>
    public sealed class ReportEnv
    {
        public string Version { get; set; } = "";
        public string Os { get; set; } = "";
        public string LocalAppData { get; set; } = "";
        public string UserProfile { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string UserName { get; set; } = "";

        public static ReportEnv Current()
        {
            return new ReportEnv
            {
                Version = typeof(ReportEnv).Assembly.GetName().Version.ToString(3),
                Os = RuntimeInformation.OSDescription,
                LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                MachineName = Environment.MachineName,
                UserName = Environment.UserName
            };
        }
    }

    public static class Server
    {
        public const string Host = "sf.gameserver.example";
        public const string RelayIp = "203.0.113.45";
        public const int Port = 7777;

        public static readonly string ApiUrl = "https://" + Host + ":" + Port + "/api/v1";
        public const string StatusUrl = "https://" + Host + "/status.json";

        // The game keeps its files under LocalAppData; its executables' names start with ExePrefix.
        public const string LogsFolder = @"FactoryGame\Saved\Logs";
        public const string ServerManagerFolder = @"FactoryGame\Saved\SaveGames\ServerManager";
        public const string ExePrefix = "FactoryGame";
    }

    public enum LogEventKind
    {
        ApiUp,
        TlsFailed,
        /// <summary>A certificate error caused by an IP literal, so not "wrong certificate".</summary>
        IpNameMismatch,
        Refused,
        TimedOut
    }
}
