using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Common.Vpn;
using Foundation.ExtProc.Hydra;
using Foundation.ExtProc.Hydra.ComTypes;
using Foundation.Vpn;
using Foundation.Vpn.Hydra;
using Xunit;

namespace Tests.Hydra
{
    /// <summary>AFVpn and HydraConnection with the helper's side played in this process (FakeHelper).</summary>
    public sealed class HydraHelperTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task AFVpnMapsTheHelpersCallbacksToItsEvents()
        {
            using (var helper = new FakeHelper())
            using (var host = await AFVpn.Connect(helper))
            {
                Assert.Same(host, helper.Controller);
                var seen = new ConcurrentQueue<object>();
                host.StateChanged += (s, e) => seen.Enqueue(e.Value);
                host.ErrorOccurred += (s, e) => seen.Enqueue(e.Value);
                host.SocketCreated += (s, e) => seen.Enqueue(("created", e.Value));
                host.SocketClosed += (s, e) => seen.Enqueue(("closed", e.Value));
                host.TrafficChanged += (s, e) => seen.Enqueue(e.Value);
                var exited = new TaskCompletionSource<int>();
                host.Exited += (s, e) => exited.TrySetResult(e.Value);

                helper.Controller.NotifyState(TunnelState.Connected);
                helper.Controller.NotifyError(TunnelError.OE_ERR_CREDENTIAL_EXPIRED);
                helper.Controller.AuditSocketCreate(FakeHelper.SockAddrV4, (byte) ProtocolType.Tcp);
                helper.Controller.AuditSocketClose(FakeHelper.SockAddrV6, (byte) ProtocolType.Udp);
                helper.Controller.AuditTraffic(new TRAFFIC_COUNTERS {RxHi = 1, RxLo = 5, TxLo = 7});

                var v4 = new SocketInfo(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 8443), SocketInfo.AnyEndPoint, ProtocolType.Tcp);
                var v6 = new SocketInfo(new IPEndPoint(IPAddress.IPv6Loopback, 53), SocketInfo.AnyEndPoint, ProtocolType.Udp);
                Assert.Equal(new object[] {OperationalState.Connected, OperationalError.OE_ERR_CREDENTIAL_EXPIRED, ("created", v4), ("closed", v6), new TrafficCounters {Rx = 4294967301, Tx = 7}}, seen);
                Assert.Equal(new Version(5, 2, 1), host.QueryVersionInfo());
                Assert.Equal("/bin/sh", host.FullImageName);
                // A connected host reported without an address list leaves the connection's server at the any address.
                helper.ConnectionInfo = new CONNECTION_INFO {Connected = new[] {new IP_ADDR_LIST {HostName = "a.example"}}};
                Assert.Equal(new IPEndPoint(IPAddress.Any, 443), new HydraConnectionInfo(host, new NetworkDeviceInfo()).ServerEndPoint);

                helper.Exit(3); // the helper ends on its own
                Assert.Equal(3, await host.Exhausted.WithTimeout(Wait));
                Assert.Equal(3, await exited.Task.WithTimeout(Wait));
                Assert.Equal(3, await host.Stop(0)); // no Quit to a helper that has gone
                Assert.DoesNotContain(helper.Calls, x => x.StartsWith("Quit"));
            }
        }

        [Fact]
        public async Task AHelperThatRejectsItsControllerFailsTheLaunch()
        {
            using (var helper = new FakeHelper {AssignControllerFailure = new InvalidCastException("no proxy")})
            {
                var failure = await Assert.ThrowsAsync<HydraException>(() => AFVpn.Connect(helper));
                Assert.IsType<InvalidCastException>(failure.InnerException);
                Assert.True(helper.Process.WaitForExit(5000)); // and the helper is terminated
            }
        }

        [Theory]
        [InlineData(null, 5, true, "5:Terminated")]
        [InlineData(TunnelError.OE_ERR_CREDENTIAL_INVALID, 5, false, "1")]
        [InlineData(null, 0, null, null)]
        public async Task AConnectionLogsTheServersTriedAndBreaksOnceOnTheFirstErrorOrNonZeroExit(TunnelError? error, int exitCode, bool? reconnect, string info)
        {
            using (var helper = new FakeHelper())
            {
                var host = await AFVpn.Connect(helper);
                var log = new VpnConnectionLog(HydraProtocol.ProtocolName, new VpnLocation("NL"));
                var cleanups = 0;
                var connection = new HydraConnection(host, new NetworkDeviceInfo {PrimaryAdapterIndex = FakeHelper.LoopbackIndex}, log, () => cleanups++);
                var broken = new ConcurrentQueue<ConnectionBrokenEventArgs>();
                connection.Broken += (s, e) => broken.Enqueue(e);
                Assert.True(SpinWait.SpinUntil(() => log.Entries.Count == 3, Wait)); // the log's first pass, at once
                Assert.Equal(new[] {("a.example", "10.0.0.1", 0, 0), ("a.example", "10.0.0.2", 1, 7), ("b.example", "0.0.0.0", 11001, 0)},
                             log.Entries.Select(x => (x.Host, x.Address.ToString(), x.State, x.Detail)));
                Assert.Equal((new IPEndPoint(IPAddress.Parse("10.0.0.1"), 443), helper.SessionId), (connection.Info.ServerEndPoint, connection.Info.SessionId));

                if (error != null)
                {
                    helper.Controller.NotifyError(error.Value);
                }

                var exited = new TaskCompletionSource<int>();
                host.Exited += (s, e) => exited.TrySetResult(e.Value);
                helper.Exit(exitCode);
                await exited.Task.WithTimeout(Wait);
                helper.Controller.NotifyError(TunnelError.OE_ERR_CONTENT_ACCESS_DENIED); // after the first: dropped

                Assert.Equal(reconnect == null ? new (bool, string)[0] : new[] {(reconnect.Value, info)}, broken.Select(x => (x.ShouldReconnect, x.Info)));
                Assert.False(log.IsComplete);
                await connection.DisposeAsync(); // ends the log's later passes early
                Assert.Equal(1, cleanups);
                Assert.True(log.IsComplete);
            }
        }
    }

    internal static class TaskTimeout
    {
        public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(timeout)));
            return await task;
        }
    }
}
