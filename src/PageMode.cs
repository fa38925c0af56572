using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SfCheck
{
    /// <summary>
    /// One snapshot of the run, posted to the check page. Every snapshot is the
    /// whole picture so far, nothing to merge.
    /// </summary>
    public sealed class PageSnapshot
    {
        public long Seq { get; set; }
        public bool Done { get; set; }
        /// <summary>How many checks will run, so the page bar starts at the right count.</summary>
        public int Total { get; set; }
        public IReadOnlyList<CheckResult> Checks { get; set; } = new CheckResult[0];
        public IReadOnlyList<string> Fixes { get; set; } = new string[0];
        /// <summary>
        /// Said before a single check ran, such as install trouble.
        /// </summary>
        public IReadOnlyList<string> Notes { get; set; } = new string[0];
        public string Headline { get; set; } = "";
        /// <summary>The same text the window's Copy report button copies, so the page needs no second renderer.</summary>
        public string Report { get; set; } = "";
    }

    public static class PageUpload
    {
        public static string Url(string code) =>
            "https://sf.cytaria.example/check/" + code;

        public static string Body(PageSnapshot s, ReportEnv env)
        {
            // Every free-text field goes through Report.Sanitize before quoting. The report field
            // below is only quoted, because Report.Build already produced it for the same env.
            string sanitized(string text) => Json.Quote(Report.Sanitize(text, env));
            var sb = new StringBuilder();
            // The JSON is written by hand, so every string value must go through Json.Quote. The v
            // field lets the page recognise this layout.
            sb.Append("{\"v\":1,\"app\":").Append(Json.Quote(env.Version))
                .Append(",\"seq\":").Append(s.Seq)
                .Append(",\"done\":").Append(s.Done ? "true" : "false")
                .Append(",\"total\":").Append(s.Total)
                .Append(",\"headline\":").Append(sanitized(s.Headline))
                .Append(",\"checks\":[");
            for (int i = 0; i < s.Checks.Count; i++)
            {
                CheckResult c = s.Checks[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(Json.Quote(c.Id))
                    .Append(",\"title\":").Append(sanitized(c.Title))
                    .Append(",\"state\":").Append(Json.Quote(c.State.ToString()))
                    .Append(",\"finding\":").Append(sanitized(c.Finding))
                    .Append(",\"howToFix\":").Append(sanitized(c.HowToFix))
                    .Append(",\"fix\":").Append(Json.Quote(c.Fix.ToString()))
                    .Append('}');
            }
            sb.Append("],\"fixes\":[").Append(string.Join(",", s.Fixes.Select(sanitized))).Append(']');
            sb.Append(",\"notes\":[").Append(string.Join(",", s.Notes.Select(sanitized))).Append(']');
            sb.Append(",\"report\":").Append(Json.Quote(s.Report))
                .Append('}');
            return sb.ToString();
        }
    }

    public static class Json
    {
        /// <summary>A JSON string literal, quotes included.</summary>
        public static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) { sb.Append("\\u").Append(((int)c).ToString("x4")); }
                        else { sb.Append(c); }
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }

    public sealed class PageRunResult
    {
        public RunOutcome Outcome { get; set; }
        /// <summary>Some upload never got through; the card says so instead of hanging.</summary>
        public bool UploadFailed { get; set; }
        public int Attempts { get; set; }
    }

    /// <summary>
    /// Runs the whole check while posting the whole picture so far to the check page.
    /// </summary>
    public sealed class PageRun
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly IHttpsProbe http;
        private readonly ReportEnv env;
        private readonly Func<DateTimeOffset> now;

        private long lastSeq;
        private bool failed;       // stop hammering a dead connection
        private int misses;
        private int attempts;

        public PageRun(IHttpsProbe http, ReportEnv env, Func<DateTimeOffset> now)
        {
            this.http = http;
            this.env = env;
            this.now = now;
        }

        public PageRunResult Execute(ProbeSet probes, string code,
            IReadOnlyList<string> fixes, IReadOnlyList<string> notes)
        {
            string url = PageUpload.Url(code);
            int total = Runner.AllChecks().Count;
            var done = new List<CheckResult>();

            // Each snapshot copies the results so far, so a later Add cannot change a snapshot
            // already built. Each call also takes a new Seq.
            PageSnapshot snap()
            {
                return new PageSnapshot
                {
                    Seq = NextSeq(), Total = total,
                    Checks = done.ToList(), Fixes = fixes, Notes = notes,
                };
            }

            // A critical upload marks the whole page run as failed after a single miss. Later
            // progress uploads are then skipped, but the checks still run.
            Upload(url, snap(), critical: true);       // prove the upload works before the checks run

            RunOutcome run = Runner.Run(probes, r =>
            {
                done.Add(r);
                Upload(url, snap(), critical: false);
            });
            // Fixes are added before the final snapshot and report are built, so both list them.
            run.Fixes.AddRange(fixes);

            PageSnapshot final = snap();
            final.Done = true;
            final.Headline = run.Headline;
            final.Report = Report.Build(run, now().ToLocalTime(), env);

            // The final one is what the player ends up reading. If the ordinary send
            // failed and the connection still works, renumbering and sending again is
            // what keeps the page from staying on an earlier snapshot.
            if (!failed && !Send(url, final) && !Send(url, WithNewSeq(final))) failed = true;

            return new PageRunResult { Outcome = run, UploadFailed = failed, Attempts = attempts };
        }

        private PageSnapshot WithNewSeq(PageSnapshot s) { s.Seq = NextSeq(); return s; }

        private void Upload(string url, PageSnapshot s, bool critical)
        {
            if (failed) return;
            if (Send(url, s))
            {
                // Only two misses in a row stop uploads. One success resets the count.
                misses = 0;                  // a slow hiccup must not strand every later card
                return;
            }
            misses++;
            if (critical || misses >= 2) failed = true;
        }

        private bool Send(string url, PageSnapshot s)
        {
            attempts++;
            try
            {
                HttpsOutcome r = http.Send("POST", url, PageUpload.Body(s, env), Timeout);
                // Only a 2xx reply from a ready connection counts as delivered. Any exception is
                // treated as a miss.
                return r.Kind == HttpsKind.Ok && r.Status >= 200 && r.Status < 300;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Strictly increasing even if the clock steps backwards, so the page can
        /// tell a newer snapshot from an older one.
        /// </summary>
        private long NextSeq()
        {
            // Example: if lastSeq is 1000 and the clock reads 900 after stepping back, the result
            // is 1001. If the clock reads 5000, the result is 5000.
            lastSeq = Math.Max(lastSeq + 1, now().ToUnixTimeMilliseconds());
            return lastSeq;
        }
    }
}
