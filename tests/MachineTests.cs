/*
 * Runs the real HttpsProbe against loopback ports and tells its two failures apart. A freed port
 * gives a refusal; a listener that accepts but never answers gives a timeout close to the limit
 * passed in.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SfCheck.Tests
{
    /// <summary>The real probes that this machine can answer.</summary>
    public class MachineTests
    {
        [Fact]
        public void HttpsProbeTellsARefusedPortFromASilentOne()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            // Stopping releases the port the system picked, so a later connect to it is refused.
            closed.Stop();
            Assert.Equal(HttpsKind.Refused,
                new HttpsProbe().Send("GET", "https://127.0.0.1:" + port + "/", null, TimeSpan.FromSeconds(5)).Kind);

            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var clock = Stopwatch.StartNew();
                HttpsOutcome o = new HttpsProbe().Send("POST", "https://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/",
                    "{}", TimeSpan.FromSeconds(1));
                Assert.Equal(HttpsKind.TimedOut, o.Kind);
                // With a one-second timeout, the five-second bound shows that the probe keeps to
                // its timeout instead of waiting on.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
            }
            finally { silent.Stop(); }
        }
    }
}
