/*
 * Exercises the fixes a card can offer, and the per-user install. The firewall fix runs against a
 * FakePc that both probes and writes, and the checks are then rerun on the same fake. The hosts
 * fix uses a real temporary file, read and written through FileProbe. The install test calls
 * Setup.Install twice against FakeInstall.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SfCheck.Tests
{
    /// <summary>Fix it from a card, then the rerun; and the install that the page start makes.</summary>
    public class FixAndSetupTests
    {
        [Fact]
        public void FirewallFixDisablesTheBlockingRuleOnlyAndTheRerunIsOk()
        {
            var pc = new FakePc();
            var block = new FirewallRule { Name = "Block game", Application = @"C:\G\FactoryGame.exe", Block = true, Enabled = true };
            var allow = new FirewallRule { Name = "Allow game", Application = @"C:\G\FactoryGame.exe", Enabled = true };
            pc.FirewallRules.Add(block);
            pc.FirewallRules.Add(allow);

            // The FakePc is passed twice: once inside the probe set, and once as the firewall
            // writer whose Disable is called.
            FixOutcome outcome = Fixes.Apply(FixKind.Firewall, pc.Probes(), pc);

            Assert.Equal(new[] { block }, pc.Disabled);
            // The allow rule leaves Block false, so only the block rule should be turned off.
            Assert.True(allow.Enabled);
            Assert.Equal("Turned off the firewall rules that blocked the game: Block game.", outcome.Message);
            // The rerun sees Ok because Disable set Enabled to false on the shared rule object.
            Assert.Equal(CheckState.Ok, Runner.Run(pc.Probes()).Results.Single(r => r.Id == "firewall").State);
        }

        [Fact]
        public void HostsFixDropsTheServersLinesAndKeepsEveryOtherLine()
        {
            // A fresh GUID folder keeps parallel runs apart, and the finally deletes it even when
            // an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string hosts = Path.Combine(dir, "hosts");
                // The commented line, the other hosts and the blank line must survive; only the
                // live line for the server goes, giving the count of 1.
                File.WriteAllLines(hosts, new[] { "# 10.0.0.1 sf.gameserver.example", "127.0.0.1 localhost",
                    "10.0.0.9 sf.gameserver.example", "", "10.0.0.8 other.example" });
                ProbeSet probes = new FakePc().Probes();
                probes.HostsFile = hosts;
                // Swaps in the real file probe, so the hosts check afterwards reads the rewritten
                // file from disk.
                probes.Files = new FileProbe();

                // The hosts fix needs no firewall writer, so null is passed.
                FixOutcome outcome = Fixes.Apply(FixKind.Hosts, probes, null);

                Assert.Equal("Removed 1 line for sf.gameserver.example from the hosts file.", outcome.Message);
                Assert.Equal(new[] { "# 10.0.0.1 sf.gameserver.example", "127.0.0.1 localhost", "", "10.0.0.8 other.example" },
                    File.ReadAllLines(hosts));
                Assert.Equal(CheckState.Ok, new HostsCheck().Run(new CheckContext(probes)).State);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void InstallRegistersTheSchemeItIsGivenAndCopiesOnlyNewBytes()
        {
            var install = new FakeInstall();
            install.Disk["/dl/SfCheck-x.exe"] = new byte[2048];
            string copy = Path.Combine("/local", "SfCheck", "SfCheck.exe");

            Setup.Install(install, install, "/dl/SfCheck-x.exe", "/local", "sfcheck");
            // The second install finds an identical copy, so Copies stays at one entry while
            // Unmarked gains a second.
            Setup.Install(install, install, "/dl/SfCheck-x.exe", "/local", "sfcheck");

            Assert.Equal(new[] { copy }, install.Copies);
            Assert.Equal(new[] { copy, copy }, install.Unmarked);
            Assert.Equal("\"" + copy + "\" \"%1\"", install.Values[@"Software\Classes\sfcheck\shell\open\command|"]);
            Assert.Equal("", install.Values[@"Software\Classes\sfcheck|URL Protocol"]);
            const string entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\sfcheck|";
            Assert.Equal("\"" + copy + "\" --uninstall sfcheck", install.Values[entry + "UninstallString"]);
            // The 2048-byte file gives (2048 + 1023) / 1024 = 2; the value is stored boxed as an
            // int, so it equals the int 2.
            Assert.Equal(2, install.Values[entry + "EstimatedSize"]);
        }
    }
}
