/*
 * Runs the twelve checks through Runner.Run against a FakePc that answers like a healthy machine,
 * and asserts the card each check produces. The healthy case pins the card order and the all-clear
 * headline. The theory changes one answer per case and expects that check's state, fix kind and
 * finding text. The remaining facts cover an offline server, the newest game log deciding the log
 * card, and which firewall rules count as blocking. Each test builds its own FakePc, so the tests
 * share no state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SfCheck.Tests
{
    /// <summary>The twelve checks, each through Runner.Run as the window runs them.</summary>
    public class CheckTests
    {
        [Fact]
        public void HealthyPcGivesTwelveOkCardsInCatalogueOrder()
        {
            // The callback receives each result as it is produced, so this list records the order
            // the cards appear in, not just the final set.
            var shown = new System.Collections.Generic.List<string>();
            RunOutcome run = Runner.Run(new FakePc().Probes(), r => shown.Add(r.Id));

            // Twelve ids in this exact order; adding, removing or reordering a check in the
            // catalogue changes this list and the count of twelve that PageTests also relies on.
            Assert.Equal(new[] { "server-manager", "hosts", "dns", "server-status", "query", "api", "clock",
                "game-log", "firewall", "security-software", "vpn", "proxy" }, shown);
            Assert.All(run.Results, r => Assert.Equal(CheckState.Ok, r.State));
            Assert.Equal("Everything checked looks fine.", run.Headline);
        }

        /// <summary>
        /// A successful HTTPS answer that leaves ServerDate unset, so the clock check has to take
        /// its time from another reply.
        /// </summary>
        private static readonly HttpsOutcome NoDate = new HttpsOutcome { Kind = HttpsKind.Ok, Status = 200 };
        /// <summary>
        /// A TLS failure whose Detail text is expected to appear word for word after "failed:" in
        /// the API card.
        /// </summary>
        private static readonly HttpsOutcome TlsFailed =
            new HttpsOutcome { Kind = HttpsKind.TlsFailed, Detail = "The remote certificate is invalid." };

        /// <summary>Check, what the PC answers otherwise than a healthy one, and the card that gives.</summary>
        public static TheoryData<string, Action<FakePc>, CheckState, FixKind, string> Findings =>
            new TheoryData<string, Action<FakePc>, CheckState, FixKind, string>
        {
            { "server-manager", pc => pc.FileBytes[Path.Combine(FakePc.ManagerDir, "ServerManager.sav")] =
                Encoding.Unicode.GetBytes(Server.RelayIp), CheckState.Problem, FixKind.None, "by its IP address" },
            { "hosts", pc => pc.AddFile("/etc/hosts-of-sam", Encoding.ASCII.GetBytes(
                "# 10.1.1.1 sf.gameserver.example\r\n203.0.113.99\tSF.GameServer.Example # test\r\n")),
                CheckState.Problem, FixKind.Hosts, "to 203.0.113.99." },
            { "dns", pc => pc.Addresses[0] = "198.51.100.7", CheckState.Warning, FixKind.None, "198.51.100.7 instead" },
            { "query", pc => pc.QueryAnswers = false, CheckState.Problem, FixKind.None, "UDP 7777 is blocked" },
            { "api", pc => pc.Http = url => url == Server.ApiUrl ? TlsFailed : pc.Healthy(url),
                CheckState.Problem, FixKind.None, "failed: The remote certificate is invalid." },
            // The API's reply has no Date here, so the status page's serves.
            { "clock", pc => { pc.ServerTime = pc.Now.AddMinutes(-10); pc.Http = url => url == Server.ApiUrl ? NoDate : pc.Healthy(url); },
                CheckState.Problem, FixKind.None, "10 minutes ahead" },
            { "security-software", pc => pc.AntivirusNames.Add("Norton 360"), CheckState.Warning, FixKind.None, ": Norton 360." },
            { "vpn", pc => pc.Adapters.Add("WireGuard Tunnel"), CheckState.Warning, FixKind.None, ": WireGuard Tunnel." },
            { "proxy", pc => pc.ProxySettings = new ProxyInfo { Enabled = true, Server = "proxy.corp.example:8080" },
                CheckState.Warning, FixKind.None, "proxy.corp.example:8080" },
        };

        /// <summary>
        /// Each row starts from a fresh healthy FakePc and changes one answer. For example, the
        /// hosts row writes a commented-out line, which must be ignored, and a live line whose host
        /// differs only in case and carries a trailing comment; that row expects the Hosts fix and
        /// a finding naming 203.0.113.99. The clock row sets the server 10 minutes behind Now,
        /// which reads as the PC being 10 minutes ahead.
        /// </summary>
        [Theory, MemberData(nameof(Findings))]
        public void EachCheckGivesItsOwnFinding(string id, Action<FakePc> change, CheckState state, FixKind fix, string finding)
        {
            var pc = new FakePc();
            // The change runs before Probes() is called, so every probe sees the altered answer.
            change(pc);
            // Single throws if the id is missing or appears twice, so this also guards that each
            // check reports exactly once.
            CheckResult card = Runner.Run(pc.Probes()).Results.Single(r => r.Id == id);
            // Comparing the pair reports both the state and the fix kind in a single failure
            // message.
            Assert.Equal((state, fix), (card.State, card.Fix));
            // Contains rather than Equal, so the wording around the key fact can change without
            // breaking the test.
            Assert.Contains(finding, card.Finding);
        }

        [Fact]
        public void ServerOfflineGivesTheOfflineHeadlineAndASilentQueryIsOnlyAWarning()
        {
            // With QueryAnswers false, Exchange returns null, which is how a silent game server is
            // modelled.
            var pc = new FakePc { QueryAnswers = false };
            // Every URL, the status page included, now answers 200 with online set to false.
            pc.Http = url => new HttpsOutcome { Kind = HttpsKind.Ok, Status = 200, Body = "{\"online\":false}" };
            RunOutcome run = Runner.Run(pc.Probes());

            Assert.Equal(ServerStatus.Offline, run.Context.Status);
            // Where keeps catalogue order, so the expected array is server-status then query. The
            // down server is the Problem, and the silent query drops to a Warning, while the
            // theory shows it is a Problem when it fails on its own.
            Assert.Equal(new[] { CheckState.Problem, CheckState.Warning },
                run.Results.Where(r => r.Id == "server-status" || r.Id == "query").Select(r => r.State));
            Assert.StartsWith("The server itself is down", run.Headline);
        }

        [Fact]
        public void NewestLogEventDecidesAndCertificateErrorForAnIpMeansJoinedByIp()
        {
            var pc = new FakePc();
            // The older backup log holds a refusal and is written three days back, so the newer
            // FactoryGame.log is expected to decide the card.
            pc.AddLog("FactoryGame-backup-1.log", pc.Now.UtcDateTime.AddDays(-3), "LogNet: connection refused");
            // The test expects two kept lines from this log, with the certificate error second.
            pc.AddLog("FactoryGame.log", pc.Now.UtcDateTime.AddDays(-2), "LogInit: started",
                "LogServer: HealthCheck response: healthy", "LogHttp: Error: SSL certificate verification failed for 203.0.113.45");
            RunOutcome run = Runner.Run(pc.Probes());
            CheckResult card = run.Results.Single(r => r.Id == "game-log");

            Assert.Equal(CheckState.Problem, card.State);
            Assert.Contains("joined by IP address", card.Finding);
            // Now is fixed and this log is stamped two days before it, so the age reads 2 days.
            Assert.Contains("2 days old", card.Finding);
            Assert.Equal(2, run.Context.LogLines.Count);
            Assert.StartsWith("LogHttp", run.Context.LogLines[1]);
        }

        [Fact]
        public void EnabledBlockRuleForTheGameIsAProblemWithTheFirewallFix()
        {
            var pc = new FakePc();
            // The only rule that is a block rule, enabled, and aimed at the game executable.
            var block = new FirewallRule { Name = "Block game", Application = @"C:\Games\FactoryGame.exe", Block = true, Enabled = true };
            pc.FirewallRules.Add(block);
            // Same game path, but Enabled is left at its default of false, so this rule must not
            // count.
            pc.FirewallRules.Add(new FirewallRule { Name = "Off", Application = @"C:\Games\FactoryGame.exe", Block = true });
            // An enabled block rule for a different executable, also expected to be ignored.
            pc.FirewallRules.Add(new FirewallRule { Name = "Other", Application = @"C:\Other\Game.exe", Block = true, Enabled = true });
            RunOutcome run = Runner.Run(pc.Probes());

            Assert.Equal(FixKind.Firewall, run.Results.Single(r => r.Id == "firewall").Fix);
            // BlockingRules must hold the very instance that was added, because the firewall fix
            // later disables that object.
            Assert.Equal(new[] { block }, run.Context.BlockingRules);
        }
    }
}
