extern alias service;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using service::Calnoren.Common.Rpc;
using service::Calnoren.Common.Rpc.Imc;
using service::Calnoren.Common.Wcf;
using Foundation.Common;
using Foundation.Common.Networking;
using service::Foundation.Common.Rpc.Subscription;
using Foundation.Rpc;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using service::ServiceHost;
using Stubs.Backend;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The service's backend jobs through a WCF client on the started service, with the backend
    /// stand-in on a free port as the quirk backend / url. A fault's detail is checked in-process
    /// (host.Channel): under Mono a duplex net.tcp caller gets only the generic fault.
    /// </summary>
    [Collection("Quirks")]
    public sealed class BackendJobTests : IDisposable
    {
        private const string ServiceKey = @"SOFTWARE\Calnoren";
        private const string Login = "user@example.org";
        private const string Password = "secret";
        private readonly System.Collections.Generic.List<ICommunicationObject> _clients = new System.Collections.Generic.List<ICommunicationObject>();
        private readonly BackendServer _backend = BackendServer.Start();
        private readonly string _address;
        private IDisposable _quirks;

        public BackendJobTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            _backend.AddUser(Login, Password);
            _address = ManagementClient.FreeAddress();
            _quirks = SetQuirks(_backend.BaseAddress.ToString());
        }

        public void Dispose()
        {
            // An open duplex client keeps a thread of the pool receiving under Mono.
            _clients.ForEach(x => x.Abort());
            _quirks.Dispose();
            _backend.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        }

        [Fact]
        public async Task SignInAndSignOutChangeTheSubscriptionTheClientIsTold()
        {
            using (ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();

                var signedIn = await channel.SignIn(new SignInInfo {Login = Login, Password = Password});
                Assert.False(signedIn.IsAnonymous);
                Assert.Equal(AccessType.Free, signedIn.AccessType);
                Assert.False((await events.NextSubscription()).IsAnonymous);

                Assert.True((await channel.SignOut()).IsAnonymous);
                Assert.True((await events.NextSubscription()).IsAnonymous);
                Assert.True((await channel.QuerySubscriptionStatus(false)).IsAnonymous);
            }
        }

        [Fact]
        public async Task AWrongPasswordIsRefused()
        {
            using (var host = ManagementHost.Start())
            {
                var fault = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.SignIn(new SignInInfo {Login = Login, Password = "wrong"}));
                Assert.Equal("Wrong login or password.", fault.Detail.Message);
                Assert.True((await host.Channel.QuerySubscriptionStatus(true)).IsAnonymous);

                // Over WCF the refusal answers at once, and the same channel goes on answering.
                var channel = Connect(new Events());
                await Assert.ThrowsAnyAsync<FaultException>(() => channel.SignIn(new SignInInfo {Login = Login, Password = "wrong"}));
                Assert.Equal(host.Channel.GetVersion(), channel.GetVersion());
                Assert.Equal(AccessType.Free, (await channel.SignIn(new SignInInfo {Login = Login, Password = Password})).AccessType);
            }
        }

        [Fact]
        public async Task WithoutInternetTheSignInFaultSaysSo()
        {
            _quirks.Dispose();
            _quirks = SetQuirks("http://backend.invalid/");
            using (var host = ManagementHost.Start())
            {
                var fault = await Assert.ThrowsAsync<FaultException<NoInternetOperationFault>>(() => host.Channel.SignIn(new SignInInfo {Login = Login, Password = Password}));
                Assert.Equal(FaultMessages.SIGN_IN_STR, fault.Detail.Operation);
            }
        }

        [Fact]
        public async Task ASecondSignInWhileOneRunsIsRefused()
        {
            var arrived = new TaskCompletionSource<bool>();
            var release = new TaskCompletionSource<bool>();
            _backend.BeforeSignIn = () =>
            {
                arrived.TrySetResult(true);
                return release.Task;
            };
            using (var host = ManagementHost.Start())
            {
                var first = host.Channel.SignIn(new SignInInfo {Login = Login, Password = Password});
                Assert.True(await Task.WhenAny(arrived.Task, Task.Delay(10000)) == arrived.Task);

                var fault = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.SignIn(new SignInInfo {Login = Login, Password = Password}));
                Assert.Equal(FaultMessages.SIGN_IN_ALREADY_IN_PROGRESS, fault.Detail.Message);

                release.SetResult(true);
                Assert.False((await first).IsAnonymous);
            }
        }

        [Fact]
        public async Task APaidSubscriptionIsQueriedToldAndGatesOnPaid()
        {
            using (ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();
                await channel.SignIn(new SignInInfo {Login = Login, Password = Password});
                await events.NextSubscription();
                var until = DateTime.UtcNow.AddDays(30);
                _backend.SetPaid(Login, until);

                Assert.Equal(AccessType.Free, (await channel.QuerySubscriptionStatus(false)).AccessType);
                var paid = await channel.QuerySubscription(true);
                Assert.Equal(AccessType.Paid, paid.AccessType);
                Assert.Equal(AccessType.Paid, (await events.NextSubscription()).AccessType);
                Assert.False(paid.FindPackage(PackageId.Premium).HasExpired);
                Assert.Equal(AccessType.Paid, (await channel.QuerySubscriptionStatus(false)).AccessType);
                Assert.True(await Eventually(() => Equals(1, Registry.LocalMachine.OpenSubKey(ServiceKey + @"\TelroLix.VPN.Service")?.GetValue("PaidOnly"))));
            }
        }

        [Fact]
        public async Task TheReferrerIsSetAndQueried()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                await channel.SignIn(new SignInInfo {Login = Login, Password = Password});
                Assert.Null((await channel.QueryReferrer()).Referrer);

                Assert.Equal("friend@example.org", (await channel.SetReferrer("friend@example.org")).Referrer);
                Assert.Equal("friend@example.org", (await channel.QueryReferrer()).Referrer);
            }
        }

        [Fact]
        public async Task APaymentIsRefusedAndTheSubscriptionStaysFree()
        {
            using (var host = ManagementHost.Start())
            {
                var channel = Connect(new Events());
                await channel.SignIn(new SignInInfo {Login = Login, Password = Password});
                Assert.NotNull(await channel.QuerySubscriptionConfiguration(true));

                var fault = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.SubmitPayment("premium-yearly", new PaymentDetails()));
                Assert.Contains("refused", fault.Detail.Message);
                await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.SubmitUpsellDecision(new UpsellProduct(), true));
                Assert.NotNull(await channel.SubmitUpsellDecision(new UpsellProduct(), false));
                Assert.Equal(AccessType.Free, (await channel.QuerySubscriptionStatus(true)).AccessType);
            }
        }

        [Fact]
        public async Task TheBundleStateIsReadFromTheTagAndItsFlagSetAtTheBackend()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                Assert.Equal(0u, (await channel.GetBundleState()).Flags);

                Assert.True(await channel.SetBundleState(BundleState.Display));
                Assert.True(_backend.BundleFlagOf("device:" + channel.GetDeviceHash()));
            }
        }

        [Fact]
        public async Task ATrackedEventReachesTheBackend()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                await channel.TrackEvent("ButtonClicked", "{\"button\":\"connect\"}");

                var device = "device:" + channel.GetDeviceHash();
                Assert.True(await Eventually(() => _backend.EventsOf(device).Any(x => (string) x["Name"] == "ButtonClicked" && (string) x["Properties"]["button"] == "connect")));
            }
        }

        [Fact]
        public async Task TheBandwidthOfTheLastDayComesFromTheUsersTraffic()
        {
            _backend.AddTraffic(Login, null, null, "Unknown", 100, DateTime.UtcNow.AddHours(-1));
            _backend.AddTraffic(Login, "DE", null, "Tcp", 200, DateTime.UtcNow.AddHours(-2));
            _backend.AddTraffic(Login, null, "video", "Udp", 300, DateTime.UtcNow.AddHours(-3));
            _backend.AddTraffic(Login, "FR", null, "Unknown", 400, DateTime.UtcNow.AddHours(-30));
            _backend.AddTraffic("other@example.org", "DE", null, "Unknown", 500, DateTime.UtcNow);
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                await channel.SignIn(new SignInInfo {Login = Login, Password = Password});

                var items = (await channel.QueryBandwidthFor24Hours()).Bandwidth;
                Assert.Equal(new[] {"Market:100", "Country:200", "Service:300", "Internet:200", "Gaming:300"}, items.Select(x => x.Category + ":" + x.Value));
            }
        }

        [Fact]
        public async Task AtStartTheTrackerSendsTheAppStartAndInstallerEventsAndStoredCredentialsSignIn()
        {
            var installed = "Installed" + Guid.NewGuid().ToString("N");
            var installerEvents = Path.Combine(new service::Calnoren.Service.VPN.Helper.PathCatalogImpl().ApplicationCommonDataPath, "PendingEvents", "InstallerEvents");
            Directory.CreateDirectory(Path.GetDirectoryName(installerEvents));
            File.WriteAllText(installerEvents, Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"type\":\"" + installed + "\",\"data\":{\"step\":\"done\"}}")) + "\n");
            using (var key = Registry.LocalMachine.CreateSubKey(ServiceKey + @"\TelroLix.VPN.Service"))
            {
                key.SetValue("CredentialsPreferences", new JObject {["Login"] = Login, ["Password"] = Password}.ToString());
            }

            using (var host = ManagementHost.Start())
            {
                Assert.True(await Eventually(() => !Task.Run(() => host.Channel.QuerySubscriptionStatus(false)).Result.IsAnonymous));
                Assert.Equal("", Registry.LocalMachine.OpenSubKey(ServiceKey + @"\TelroLix.VPN.Service").GetValue("CredentialsPreferences"));
                Assert.True(_backend.CountOf("subscription") > 0);
                Assert.True(await Eventually(() => !File.Exists(installerEvents), 30));
                // A service of an earlier test, still in its start's delay, may have taken the file:
                // its events stay pending until a flush, as a tracked event's.
                var events = Enumerable.Empty<JObject>();
                Assert.True(await Eventually(() =>
                {
                    Task.Run(() => host.Channel.TrackEvent("Flushed", "{}")).Wait();
                    return (events = _backend.EventsOf("device:" + host.Channel.GetDeviceHash()).Concat(_backend.EventsOf(Login))).Any(x => (string) x["Name"] == installed);
                }), string.Join(", ", events.Select(x => x["Name"])));
                Assert.Contains(events, x => (string) x["Name"] == "IAppStartEvent");
            }
        }

        private static async Task<bool> Eventually(Func<bool> holds, int seconds = 10)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(100))
            {
                if (holds())
                {
                    return true;
                }
            }

            return holds();
        }

        private IDisposable SetQuirks(string backendUrl) => QuirksFile.Set(new JObject
        {
            ["service"] = new JObject {["address"] = _address},
            ["service-discovery"] = new JObject {["endpoints"] = new JArray("http://127.0.0.1:9/v1/sdapi")},
            ["backend"] = new JObject {["url"] = backendUrl}
        }.ToString());

        private IManagementChannel Connect(IManagementEvents events) => ManagementClient.Connect(_address, events, _clients.Add);

        private sealed class Events : ManagementEvents
        {
            private readonly System.Collections.Concurrent.BlockingCollection<SubscriptionStatus> _subscriptions = new System.Collections.Concurrent.BlockingCollection<SubscriptionStatus>();

            public Task<SubscriptionStatus> NextSubscription() => Task.Run(() => _subscriptions.TryTake(out var status, 10000) ? status : throw new TimeoutException("No subscription change arrived."));

            public override void OnSubscriptionChanged(SubscriptionStatus status) => _subscriptions.Add(status);
        }
    }
}
