/*
 * Drives the start from the join page. StartMode.Parse turns a link or a download file name into a
 * request. PageStart.Work then installs, optionally runs a fix between pause and resume, and
 * starts the page run, and PageRun uploads snapshots to PageUpload.Url for the code. Posts keeps
 * only those uploads from FakePc.Sent, so counts and seq values can be checked, and
 * RunWithPageAnswers scripts which uploads time out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SfCheck.Tests
{
    /// <summary>The start from the join page, joined the way App joins it, and what a command line means.</summary>
    public class PageTests
    {
        /// <summary>
        /// A 22-character code of letters, underscore and hyphen; the link and file-name tests
        /// embed it, while "short" is refused.
        /// </summary>
        private const string Code = "AbCdEfGhIjKlMnOpQrSt_-";
        private static readonly ReportEnv Env = new ReportEnv { Version = "1.0.0", Os = "Windows 11" };

        /// <summary>
        /// Only uploads to this code's page URL count; the checks' own traffic to other URLs is
        /// left out.
        /// </summary>
        private static List<string> Posts(FakePc pc) =>
            pc.Sent.Where(s => s.Url == PageUpload.Url(Code)).Select(s => s.Body).ToList();

        /// <summary>
        /// Reads the number after "seq": in the JSON text; long.Parse throws if the body has no
        /// seq.
        /// </summary>
        private static long Seq(string body) => long.Parse(Regex.Match(body, "\"seq\":(\\d+)").Groups[1].Value);

        [Fact]
        public void PageRunInstallsThenPostsASnapshotAfterEachCheckAndTheFinalReport()
        {
            // The scheme in the link becomes req.Scheme, which the install registers under and the
            // uninstall string then names.
            StartRequest req = StartMode.Parse(new[] { "sfcheck-test://run/" + Code }, "/dl/SfCheck.exe", TimeSpan.FromDays(9));
            var pc = new FakePc();
            var install = new FakeInstall();
            install.Disk["/dl/SfCheck.exe"] = new byte[] { 1, 2, 3 };

            PageRunResult result = PageStart.Work(req,
                notes => Setup.Install(install, install, "/dl/SfCheck.exe", FakePc.AppData, req.Scheme),
                kind => throw new InvalidOperationException("a run makes no fix"), () => { }, () => { },
                (fixes, notes) => new PageRun(pc, Env, () => pc.Now).Execute(pc.Probes(), req.Code, fixes, notes));

            // The Apps entry must sit under sfcheck-test, not under the default scheme.
            Assert.Contains("--uninstall sfcheck-test", (string)install.Values[@"Software\Microsoft\Windows\CurrentVersion\Uninstall\sfcheck-test|UninstallString"]);
            List<string> posts = Posts(pc);
            // One upload before any check, one after each of the twelve checks, and one with the
            // final report.
            Assert.Equal(1 + 12 + 1, posts.Count);
            // The clock stands still here, and every snapshot still gets a higher Seq.
            Assert.Equal(posts.Select(Seq).OrderBy(s => s).Distinct(), posts.Select(Seq));
            Assert.Contains("\"done\":true", posts.Last());
            // No fix ran, so the fixes list is empty.
            Assert.Contains("\"fixes\":[]", posts.Last());
            Assert.Contains("\"headline\":\"Everything checked looks fine.\"", posts.Last());
            Assert.Contains("\"report\":\"SfCheck 1.0.0 - ", posts.Last());
            Assert.False(result.UploadFailed);
        }

        [Fact]
        public void PageFixRunsTheFixWithTheDeadlinePausedAndTheRunListsIt()
        {
            StartRequest req = StartMode.Parse(new[] { "sfcheck://fix/firewall/" + Code }, "/x/SfCheck.exe", TimeSpan.FromDays(9));
            var pc = new FakePc();
            pc.FirewallRules.Add(new FirewallRule { Name = "Block game", Application = @"C:\G\FactoryGame.exe", Block = true, Enabled = true });
            var steps = new List<string>();

            // Each callback records its name, so the install, pause, fix, resume order is checked
            // directly.
            PageRunResult result = PageStart.Work(req, notes => steps.Add("install"),
                kind => { steps.Add("fix"); return Fixes.Apply(kind, pc.Probes(), pc).Message; },
                () => steps.Add("pause"), () => steps.Add("resume"),
                (fixes, notes) => new PageRun(pc, Env, () => pc.Now).Execute(pc.Probes(), req.Code, fixes, notes));

            Assert.Equal(new[] { "install", "pause", "fix", "resume" }, steps);
            // The escaped \r\n is how a line break appears inside the JSON body.
            Assert.Contains("Changes made by Fix:\\r\\n  Turned off the firewall rules that blocked the game: Block game.", Posts(pc).Last());
            Assert.Equal(CheckState.Ok, result.Outcome.Results.Single(r => r.Id == "firewall").State);

            // A fix that Windows refuses is listed as failed, and the page still gets the run.
            pc = new FakePc();
            steps.Clear();
            // The fix throws here. The run still happens, resume still follows pause, and the
            // exception message is listed under Failed. "install" is missing from steps only
            // because this callback records nothing.
            result = PageStart.Work(req, notes => { }, kind => throw new UnauthorizedAccessException("Access is denied."),
                () => steps.Add("pause"), () => steps.Add("resume"),
                (fixes, notes) => new PageRun(pc, Env, () => pc.Now).Execute(pc.Probes(), req.Code, fixes, notes));
            Assert.Equal(new[] { "pause", "resume" }, steps);
            Assert.Contains("Changes made by Fix:\\r\\n  Failed: Access is denied.", Posts(pc).Last());
        }

        /// <summary>The page answers each upload from the script in turn, then with success.</summary>
        private static PageRunResult RunWithPageAnswers(FakePc pc, params bool[] script)
        {
            // Each upload takes one answer from the queue, and false turns that upload into a
            // timeout. Once the queue is empty, every upload succeeds.
            var answers = new Queue<bool>(script);
            pc.Http = url => url != PageUpload.Url(Code) || answers.Count == 0 || answers.Dequeue()
                ? pc.Healthy(url) : new HttpsOutcome { Kind = HttpsKind.TimedOut };
            return new PageRun(pc, Env, () => pc.Now).Execute(pc.Probes(), Code, new string[0], new string[0]);
        }

        [Fact]
        public void UploadsStopAfterAFirstMissOrTwoInARowAndAMissedFinalIsResent()
        {
            var pc = new FakePc();
            // Fourteen answers: the second upload misses once, which alone does not stop the
            // uploads. The final report, post 14, misses and is resent as post 15, and the empty
            // queue lets it succeed.
            bool[] script = new[] { true, false }.Concat(Enumerable.Repeat(true, 11)).Concat(new[] { false }).ToArray();
            PageRunResult result = RunWithPageAnswers(pc, script);
            List<string> posts = Posts(pc);
            Assert.False(result.UploadFailed);
            Assert.Equal(15, posts.Count);
            Assert.True(Seq(posts[14]) > Seq(posts[13]));
            // With seq removed, the two bodies match, so the resend carries the same report.
            Assert.Equal(Regex.Replace(posts[13], "\"seq\":\\d+", ""), Regex.Replace(posts[14], "\"seq\":\\d+", ""));

            pc = new FakePc();
            // After a first success, two misses in a row stop the uploads, leaving three posts and
            // UploadFailed set.
            result = RunWithPageAnswers(pc, true, false, false);
            Assert.True(result.UploadFailed);
            Assert.Equal(3, Posts(pc).Count);

            // A miss of the first upload alone stops the progress uploads; the checks still run.
            pc = new FakePc();
            // When the very first upload misses, Attempts stays 1, and all twelve checks still
            // give results.
            result = RunWithPageAnswers(pc, false);
            Assert.Equal((true, 1, 12), (result.UploadFailed, result.Attempts, result.Outcome.Results.Count));
        }

        [Fact]
        public void WhatACommandLineMeans()
        {
            // An upper-case scheme and a trailing slash still parse, and the scheme comes back in
            // lower case.
            StartRequest run = StartMode.Parse(new[] { "SFCHECK://run/" + Code + "/" }, "/x/SfCheck.exe", TimeSpan.FromDays(9));
            Assert.Equal((StartKind.PageRun, Code, "sfcheck"), (run.Kind, run.Code, run.Scheme));
            StartRequest fix = StartMode.Parse(new[] { "sfcheck-test://fix/hosts/" + Code }, "/x/SfCheck.exe", TimeSpan.Zero);
            Assert.Equal((StartKind.PageFix, FixKind.Hosts, "sfcheck-test"), (fix.Kind, fix.Fix, fix.Scheme));
            // The third argument is the file's age. A two-minute-old download takes the code from
            // its file name, even with the " (1)" of a repeated download, while the 20-minute-old
            // one below does not.
            StartRequest file = StartMode.Parse(new string[0], "/home/sam/Downloads/SfCheck-" + Code + " (1).exe", TimeSpan.FromMinutes(2));
            Assert.Equal((StartKind.PageRun, Code), (file.Kind, file.Code));

            // An old download, a bad code or an unknown scheme opens only the window.
            Assert.Equal(StartKind.Window, StartMode.Parse(new string[0], "/dl/SfCheck-" + Code + ".exe", TimeSpan.FromMinutes(20)).Kind);
            Assert.Equal(StartKind.Window, StartMode.Parse(new[] { "sfcheck://run/short" }, "/x/SfCheck.exe", TimeSpan.Zero).Kind);
            Assert.Equal(StartKind.Window, StartMode.Parse(new[] { "--uninstall", "other" }, "/x/SfCheck.exe", TimeSpan.Zero).Kind);
        }

        [Fact]
        public void UninstallDeletesTheSchemeAndTheAppsEntryOfTheSchemeItNames()
        {
            // Naming sfcheck-test is accepted here, unlike "other" above, which only opened the
            // window.
            StartRequest req = StartMode.Parse(new[] { "--uninstall", "sfcheck-test" }, "/x/SfCheck.exe", TimeSpan.Zero);
            Assert.Equal(StartKind.Uninstall, req.Kind);
            var registry = new FakeInstall();
            // Both deleted keys are built from the scheme alone, under Software\Classes and the
            // Uninstall key.
            Setup.Uninstall(registry, req.Scheme);
            Assert.Equal(new[] { @"Software\Classes\sfcheck-test", @"Software\Microsoft\Windows\CurrentVersion\Uninstall\sfcheck-test" },
                registry.Deleted);
        }
    }
}
