/*
 * These xUnit tests cover four things: which headline the diagnosis picks, how a check that throws
 * becomes a result, the text report built from a run on a fake PC, and how JSON strings are
 * quoted. The report test runs the Runner over the fake PC's probes first. It then changes the
 * run's log lines and fix list before calling Report.Build, so the report shows those changes.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace SfCheck.Tests
{
    /// <summary>The headline, RunOne, the copied report and the JSON quoting that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Every result gets id "x", title "X" and an empty finding, so only the state can sway the
        /// headline.
        /// </summary>
        private static CheckResult[] States(params CheckState[] states) =>
            states.Select(s => new CheckResult("x", "X", s, "")).ToArray();

        [Fact]
        public void HeadlineTakesTheFirstRuleThatHolds()
        {
            // An offline server wins even when a Problem result is present.
            Assert.StartsWith("The server itself is down",
                Diagnosis.Headline(States(CheckState.Problem, CheckState.Warning), ServerStatus.Offline));
            // Only the one Problem is counted, and the wording uses the singular.
            Assert.Equal("Found 1 problem that can stop the game joining the server.",
                Diagnosis.Headline(States(CheckState.CouldNotCheck, CheckState.Warning, CheckState.Problem), ServerStatus.Online));
            // Only the two Warnings are counted; the CouldNotCheck result is not among the "2
            // things".
            Assert.Equal("No clear problem, but 2 things may get in the way.",
                Diagnosis.Headline(States(CheckState.Warning, CheckState.CouldNotCheck, CheckState.Warning), ServerStatus.Unknown));
            Assert.Equal("No problem found, but some checks could not run.",
                Diagnosis.Headline(States(CheckState.Ok, CheckState.CouldNotCheck), ServerStatus.Online));
        }

        /// <summary>
        /// Run always throws, so the test exercises only how RunOne handles the exception.
        /// </summary>
        private sealed class Throwing : ICheck
        {
            public string Id => "boom";
            public string Title => "Boom";
            public CheckResult Run(CheckContext ctx) => throw new InvalidOperationException("WMI is not there");
        }

        [Fact]
        public void CheckThatThrowsCouldNotCheckAndSaysWhy()
        {
            // An empty ProbeSet is enough here because Run never reads the context.
            CheckResult r = Diagnosis.RunOne(new Throwing(), new CheckContext(new ProbeSet()));
            Assert.Equal(("boom", "Boom", CheckState.CouldNotCheck), (r.Id, r.Title, r.State));
            Assert.Contains("WMI is not there", r.Finding);
        }

        [Fact]
        public void CopiedReportHasItsHeaderAndNamesNeitherThePcNorTheUser()
        {
            var pc = new FakePc();
            // The report is expected to mask this LAN address as <lan-ip>.
            pc.AddFile("/etc/hosts-of-sam", Encoding.ASCII.GetBytes("192.168.1.20 sf.gameserver.example\n"));
            pc.AddLog("FactoryGame.log", pc.Now.UtcDateTime,
                @"LogNet: SAMS-PC C:\Users\sam\AppData\Local\FactoryGame connection refused",
                @"LogNet: sam C:\Users\sam\Desktop timed out");
            RunOutcome run = Runner.Run(pc.Probes());
            // The report keeps the newest twenty lines, so the oldest of these goes.
            run.Context.LogLines.InsertRange(0, Enumerable.Range(1, 19).Select(i => "LogNet: old " + i));
            // This fix is added after the run, and the report still lists it under "Changes made
            // by Fix".
            run.Fixes.Add("Removed 1 line for sf.gameserver.example from the hosts file.");
            var env = new ReportEnv
            {
                Version = "1.0.0", Os = "Windows 11", LocalAppData = @"C:\Users\sam\AppData\Local",
                UserProfile = @"C:\Users\sam", MachineName = "SAMS-PC", UserName = "sam"
            };

            // The time is shown at its own offset, 06:30 (UTC-05:30), not converted to UTC.
            string text = Report.Build(run, new DateTimeOffset(2026, 12, 13, 6, 30, 0, TimeSpan.FromHours(-5.5)), env);

            Assert.StartsWith("SfCheck 1.0.0 - 2026-12-13 06:30 (UTC-05:30)\r\nWindows 11\r\nFound 2 problems", text);
            Assert.Contains("[Problem] Hosts file: The hosts file forces sf.gameserver.example to <lan-ip>.\r\n          Press Fix it", text);
            Assert.Contains("Changes made by Fix:\r\n  Removed 1 line", text);
            // LocalAppData begins with UserProfile, yet the longer path becomes %LOCALAPPDATA%.
            Assert.Contains(@"  LogNet: <pc> %LOCALAPPDATA%\FactoryGame connection refused", text);
            Assert.Contains(@"  LogNet: <user> %USERPROFILE%\Desktop timed out", text);
            // 19 old lines plus 2 real ones make 21, so only "old 1" falls out. The trailing CRLF
            // keeps "old 10" to "old 19" from matching.
            Assert.DoesNotContain("old 1\r\n", text);
        }

        [Fact]
        public void JsonQuoteEscapesQuotesBackslashesAndControlCharacters()
        {
            Assert.Equal("\"a\\\"b\\\\c\\n\\r\\t\\u0001\\u001f é\"", Json.Quote("a\"b\\c\n\r\t\u0001\u001f é"));
        }
    }
}
