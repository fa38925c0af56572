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
        private static CheckResult Card(FakePc pc, string id, out RunOutcome run)
        {
            run = Runner.Run(pc.Probes());
            return run.Results.Single(r => r.Id == id);
        }

        private static CheckResult Card(FakePc pc, string id) => Card(pc, id, out _);

        [Fact]
        public void HealthyPcGivesTwelveOkCardsInCatalogueOrder()
        {
            var shown = new System.Collections.Generic.List<string>();
            RunOutcome run = Runner.Run(new FakePc().Probes(), r => shown.Add(r.Id));

            string[] order = { "server-manager", "hosts", "dns", "server-status", "query", "api", "clock",
                "game-log", "firewall", "security-software", "vpn", "proxy" };
            Assert.Equal(order, shown);
            Assert.All(run.Results, r => Assert.Equal(CheckState.Ok, r.State));
            Assert.Equal("Everything checked looks fine.", run.Headline);
            Assert.Equal(ServerStatus.Online, run.Context.Status);
            Assert.True(run.Context.QueryReplied);
        }

        [Fact]
        public void ServerManagerByRelayIpIsAProblemAndAMissingFolderAWarning()
        {
            var pc = new FakePc();
            pc.FileBytes[Path.Combine(FakePc.ManagerDir, "ServerManager.sav")] = Encoding.Unicode.GetBytes(Server.RelayIp);
            Assert.Equal(CheckState.Problem, Card(pc, "server-manager").State);

            pc.FileBytes.Remove(Path.Combine(FakePc.ManagerDir, "ServerManager.sav"));
            Assert.Equal(CheckState.Warning, Card(pc, "server-manager").State);
        }

        [Fact]
        public void HostsLineForTheServerIsAProblemWithTheHostsFix()
        {
            var pc = new FakePc();
            pc.AddFile("/etc/hosts-of-sam", Encoding.ASCII.GetBytes(
                "# 10.1.1.1 sf.gameserver.example\r\n127.0.0.1 localhost\r\n203.0.113.99\tSF.GameServer.Example # test\r\n"));
            CheckResult card = Card(pc, "hosts");
            Assert.Equal(CheckState.Problem, card.State);
            Assert.Equal(FixKind.Hosts, card.Fix);
            Assert.Contains("203.0.113.99", card.Finding);
        }

        [Fact]
        public void NameLookupElsewhereIsAWarningNoneAProblemAndAFailureCouldNotCheck()
        {
            var pc = new FakePc { Addresses = new System.Collections.Generic.List<string> { "198.51.100.7" } };
            Assert.Equal(CheckState.Warning, Card(pc, "dns").State);
            pc.Addresses.Clear();
            Assert.Equal(CheckState.Problem, Card(pc, "dns").State);
            pc.Addresses = null;
            Assert.Equal(CheckState.CouldNotCheck, Card(pc, "dns").State);
        }

        [Fact]
        public void ServerOfflineGivesTheOfflineHeadlineAndASilentQueryIsOnlyAWarning()
        {
            var pc = new FakePc { QueryAnswers = false };
            pc.Http = (m, url) => new HttpsOutcome { Kind = HttpsKind.Ok, Status = 200, Body = "{\"online\":false}" };
            CheckResult card = Card(pc, "server-status", out RunOutcome run);

            Assert.Equal(CheckState.Problem, card.State);
            Assert.Equal(ServerStatus.Offline, run.Context.Status);
            Assert.StartsWith("The server itself is down", run.Headline);
            Assert.Equal(CheckState.Warning, run.Results.Single(r => r.Id == "query").State);
        }

        [Fact]
        public void StatusPageThatFailsLeavesStatusUnknown()
        {
            var pc = new FakePc();
            pc.Http = (m, url) => new HttpsOutcome { Kind = HttpsKind.Ok, Status = 503, Body = "{\"online\":true}" };
            CheckResult card = Card(pc, "server-status", out RunOutcome run);
            Assert.Equal(CheckState.CouldNotCheck, card.State);
            Assert.Contains("HTTP 503", card.Finding);
            Assert.Equal(ServerStatus.Unknown, run.Context.Status);
        }

        [Fact]
        public void NoQueryReplyIsAProblem()
        {
            CheckResult card = Card(new FakePc { QueryAnswers = false }, "query", out RunOutcome run);
            Assert.Equal(CheckState.Problem, card.State);
            Assert.False(run.Context.QueryReplied);
        }

        [Fact]
        public void ApiTlsFailureAndRefusalAreProblems()
        {
            var pc = new FakePc();
            Func<string, string, HttpsOutcome> healthy = pc.Http;
            pc.Http = (m, url) => url == Server.ApiUrl
                ? new HttpsOutcome { Kind = HttpsKind.TlsFailed, Detail = "The remote certificate is invalid." }
                : healthy(m, url);
            CheckResult card = Card(pc, "api");
            Assert.Equal(CheckState.Problem, card.State);
            Assert.Contains("The remote certificate is invalid.", card.Finding);
            Assert.Contains("\"function\":\"HealthCheck\"", pc.Sent.Single(s => s.Url == Server.ApiUrl).Body);

            pc.Http = (m, url) => url == Server.ApiUrl ? new HttpsOutcome { Kind = HttpsKind.Refused } : healthy(m, url);
            Assert.Equal(CheckState.Problem, Card(pc, "api").State);
        }

        [Fact]
        public void ClockTenMinutesOffTheServerIsAProblem()
        {
            var pc = new FakePc();
            pc.Http = (m, url) => new HttpsOutcome { Kind = HttpsKind.Ok, Status = 200, Body = "{\"online\":true}",
                ServerDate = url == Server.StatusUrl ? pc.Now.AddMinutes(-10) : (DateTimeOffset?)null };
            CheckResult card = Card(pc, "clock");
            Assert.Equal(CheckState.Problem, card.State);
            Assert.Contains("10 minutes ahead", card.Finding);
        }

        [Fact]
        public void NewestLogEventDecidesAndCertificateErrorForAnIpMeansJoinedByIp()
        {
            var pc = new FakePc();
            pc.AddLog("FactoryGame-backup-1.log", pc.Now.UtcDateTime.AddDays(-3), "LogNet: connection refused");
            pc.AddLog("FactoryGame.log", pc.Now.UtcDateTime.AddDays(-2),
                "LogInit: started",
                "LogServer: HealthCheck response: healthy",
                "LogHttp: Error: SSL certificate verification failed for 203.0.113.45");
            CheckResult card = Card(pc, "game-log", out RunOutcome run);

            Assert.Equal(CheckState.Problem, card.State);
            Assert.Contains("joined by IP address", card.Finding);
            Assert.Contains("2 days old", card.Finding);
            Assert.Equal(2, run.Context.LogLines.Count);
            Assert.StartsWith("LogHttp", run.Context.LogLines[1]);
        }

        [Fact]
        public void EnabledBlockRuleForTheGameIsAProblemWithTheFirewallFix()
        {
            var pc = new FakePc { OutboundBlocked = true };
            var block = new FirewallRule { Name = "Block game", Application = @"C:\Games\FactoryGame.exe", Block = true, Enabled = true };
            pc.FirewallRules.Add(block);
            pc.FirewallRules.Add(new FirewallRule { Name = "Off", Application = @"C:\Games\FactoryGame.exe", Block = true });
            pc.FirewallRules.Add(new FirewallRule { Name = "Other", Application = @"C:\Other\Game.exe", Block = true, Enabled = true });
            CheckResult card = Card(pc, "firewall", out RunOutcome run);

            Assert.Equal(CheckState.Problem, card.State);
            Assert.Equal(FixKind.Firewall, card.Fix);
            Assert.Equal(new[] { block }, run.Context.BlockingRules);

            block.Enabled = false;
            Assert.Equal(CheckState.Warning, Card(pc, "firewall").State);
        }

        [Fact]
        public void SecuritySoftwareOtherThanMicrosoftsIsAWarning()
        {
            var pc = new FakePc();
            pc.AntivirusNames.Add("Norton 360");
            CheckResult card = Card(pc, "security-software");
            Assert.Equal(CheckState.Warning, card.State);
            Assert.Equal("Other security software is installed: Norton 360.", card.Finding);
        }

        [Fact]
        public void VpnAdapterIsAWarningAndNoAdapterAProblem()
        {
            var pc = new FakePc();
            pc.Adapters.Add("Teredo Tunneling Pseudo-Interface");
            Assert.Equal(CheckState.Ok, Card(pc, "vpn").State);
            pc.Adapters.Add("WireGuard Tunnel");
            CheckResult card = Card(pc, "vpn");
            Assert.Equal(CheckState.Warning, card.State);
            Assert.Contains("WireGuard Tunnel", card.Finding);

            pc.Adapters.Clear();
            Assert.Equal(CheckState.Problem, Card(pc, "vpn").State);
        }

        [Fact]
        public void ProxyIsAWarning()
        {
            var pc = new FakePc { ProxySettings = new ProxyInfo { Enabled = true, Server = "proxy.corp.example:8080" } };
            CheckResult card = Card(pc, "proxy");
            Assert.Equal(CheckState.Warning, card.State);
            Assert.Contains("proxy.corp.example:8080", card.Finding);
        }
    }
}
