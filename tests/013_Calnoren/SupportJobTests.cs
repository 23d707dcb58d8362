extern alias service;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Networking;
using Foundation.Composition;
using Foundation.Rpc;
using Foundation.ServiceDiscovery;
using Foundation.Vpn;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using service::Calnoren.Common.Rpc;
using service::Calnoren.Common.Rpc.Imc;
using service::Calnoren.Common.Support;
using service::Calnoren.Common.Support.Review;
using service::Calnoren.Common.Support.Zendesk;
using service::Foundation.Common.Rpc.Subscription;
using service::ServiceHost;
using Stubs.HelpDesk;
using Stubs.Notification;
using Stubs.ServiceDiscovery;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The support and marketing jobs of the started service (ManagementHost.Start) through a WCF client,
    /// with the help-desk, service-discovery and notification stand-ins running. A fault's detail is
    /// checked in-process (host.Channel): under Mono a duplex net.tcp caller gets only the generic fault.
    /// </summary>
    [Collection("Quirks")]
    public sealed class SupportJobTests : IDisposable
    {
        private const string ServiceKey = @"SOFTWARE\Calnoren";
        // Long enough for a loaded machine, where the thread pool may take seconds to run queued work.
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly System.Collections.Generic.List<ICommunicationObject> _clients = new System.Collections.Generic.List<ICommunicationObject>();
        private readonly HelpDeskServer _helpDesk = HelpDeskServer.Start();
        private readonly ServiceDiscoveryServer _discovery = ServiceDiscoveryServer.Start();
        private readonly NotificationServer _notifications = NotificationServer.Start();
        private readonly IDisposable _quirks;
        private readonly string _address;

        public SupportJobTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            _address = ManagementClient.FreeAddress();
            _quirks = QuirksFile.Set(new JObject
            {
                ["service"] = new JObject {["address"] = _address},
                ["service-discovery"] = new JObject {["endpoints"] = new JArray(_discovery.BaseAddress.ToString())},
                ["support"] = new JObject {["help-centre"] = new JObject {["url"] = _helpDesk.BaseAddress.ToString()}},
                ["notification-channel"] = new JObject {["host"] = "127.0.0.1", ["port"] = _notifications.Port}
            }.ToString());
        }

        public void Dispose()
        {
            // An open duplex client keeps a thread of the pool receiving under Mono.
            _clients.ForEach(x => x.Abort());
            _quirks.Dispose();
            _helpDesk.Dispose();
            _discovery.Dispose();
            _notifications.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        }

        [Fact]
        public async Task TheHelpCentresSectionsAreTheHelpDesksForTheLocale()
        {
            var section = _helpDesk.AddSection("de-de", "Erste Schritte");
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                Assert.Equal("Erste Schritte", (await channel.GetSections("de-DE")).Single().Name);
                Assert.Equal(section, (await channel.SafeGetSections("de-de")).Single().Id);
                Assert.Equal("Getting started", (await channel.GetSections("en-us")).Single().Name);
                Assert.Empty(await channel.SafeGetSections("fr-fr"));
            }
        }

        [Fact]
        public async Task ASectionsArticlesAreTheHelpDesks()
        {
            var section = _helpDesk.AddSection("en-us", "Troubleshooting");
            var article = _helpDesk.AddArticle(section, "No connection", "Check the network.");
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                Assert.Equal("Check the network.", (await channel.GetArticles(section, "en-us")).Single().Body);
                Assert.Equal(article, (await channel.SafeGetArticlesBy(section, "en-us")).Single().Id);
            }
        }

        [Fact]
        public async Task VotesAreCountedOnTheirArticle()
        {
            var section = _helpDesk.AddSection("en-us", "Troubleshooting");
            var article = _helpDesk.AddArticle(section, "No connection", "Check the network.");
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                var up = await channel.CreateVote(new Vote {ArticleId = article, Value = 1});
                var down = await channel.Vote(new Vote {ArticleId = article, Value = -1});
                await channel.Vote(new Vote {ArticleId = article, Value = 1});

                Assert.Equal(new[] {article, article}, new[] {up.ArticleId, down.ArticleId});
                Assert.Equal(-1, down.Value);
                Assert.Equal(1, (await channel.GetArticles(section, "en-us")).Single().VoteSum);
                Assert.Equal(3, _helpDesk.Votes.Count);
            }
        }

        [Fact]
        public async Task ATicketIsOpenedWithItsDescriptionAsFirstComment()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                var ticket = await channel.CreateTicketRequest(new TicketRequest {Subject = "Cannot connect", Description = "Connect fails at once.", Email = "user@example.org"});
                var second = await channel.RequestZendeskTicket(new TicketRequest {Subject = "Slow", Description = "Downloads are slow."});

                Assert.Equal("new", ticket.Status);
                Assert.Equal("user@example.org", ticket.Email);
                Assert.NotEqual(ticket.Id, second.Id);
                Assert.Equal(new[] {"Connect fails at once.", "Downloads are slow."}, _helpDesk.Comments.Select(x => (string) x["body"]));
            }
        }

        [Fact]
        public void ACommentIsRefusedWithTheOperationsFault()
        {
            using (var host = ManagementHost.Start())
            {
                var fault = Assert.Throws<FaultException<GenericOperationFault>>(() => { _ = host.Channel.CreateComment(new ArticleComment {Body = "Thanks"}); });
                Assert.Equal("CreateComment()", fault.Detail.Operation);
                Assert.Equal("NotImplemented", fault.Detail.Message);
            }
        }

        [Fact]
        public async Task AReviewIsKeptByTheHelpDesk()
        {
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                var rating = await channel.SubmitRating(new Review {Rating = 5, Comment = "Fast"});
                var review = await channel.SubmitReview(new Review {Rating = 2});

                Assert.True(rating.Success && review.Success);
                Assert.Equal(new[] {rating.Id, review.Id}, _helpDesk.Reviews.Select(x => (long) x["id"]));
                Assert.Equal("Fast", (string) _helpDesk.Reviews[0]["comment"]);
            }
        }

        [Fact]
        public async Task TheSafeHelpCentreJobsFaultWhereTheOthersPassTheHelpDesksRefusalOn()
        {
            using (var host = ManagementHost.Start())
            {
                var fault = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.GetArticles(12345, "en-us"));
                Assert.Equal(nameof(IManagementChannel.SafeGetArticlesBy), fault.Detail.Operation);
                Assert.Contains("404", fault.Detail.Message);
                await Assert.ThrowsAsync<HttpRequestException>(() => host.Channel.CreateVote(new Vote {ArticleId = 12345, Value = 1}));
                await Assert.ThrowsAsync<HttpRequestException>(() => host.Channel.CreateTicketRequest(new TicketRequest {Subject = "No description"}));
                await Assert.ThrowsAsync<HttpRequestException>(() => host.Channel.SubmitRating(new Review {Rating = 6}));
                Assert.Empty(_helpDesk.Votes.Concat(_helpDesk.Tickets).Concat(_helpDesk.Reviews));

                _helpDesk.Dispose();
                fault = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.GetSections("en-us"));
                Assert.Equal(nameof(IManagementChannel.SafeGetSections), fault.Detail.Operation);
            }
        }

        [Fact]
        public async Task PromotionsAreTheRunningOnesOfServiceDiscovery()
        {
            var now = DateTimeOffset.UtcNow;
            _discovery.Publish("", "promotions", new JObject
            {
                ["promotions"] = new JArray(Offer("spring", 20, now.AddDays(-1), now.AddDays(1)), Offer("summer", 45.5, now.AddDays(-2), now.AddDays(5)),
                                            Offer("over", 90, now.AddDays(-9), now.AddDays(-1)), Offer("later", 80, now.AddDays(1), now.AddDays(9)))
            });
            using (ManagementHost.Start())
            {
                var channel = Connect(new Events());
                Assert.Equal(new[] {"spring", "summer"}, (await channel.GetPromotions()).Select(x => x.Id));
                Assert.Equal(new[] {"spring", "summer"}, (await channel.GetPromotionsAsync()).Select(x => x.Id));
                Assert.Equal(45.5, await channel.GetTopMoneySavingAmountAsync());
            }
        }

        [Fact]
        public async Task PromotionsOfAnotherFormFaultExceptThroughGetPromotionsAsync()
        {
            _discovery.Publish("", "promotions", new JObject {["promotions"] = "none"});
            using (var host = ManagementHost.Start())
            {
                var fault = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.GetPromotions());
                Assert.Equal(nameof(IManagementChannel.GetPromotions), fault.Detail.Operation);
                fault = await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => host.Channel.GetTopMoneySavingAmountAsync());
                Assert.Equal(nameof(IManagementChannel.GetTopMoneySavingAmountAsync), fault.Detail.Operation);
                await Assert.ThrowsAsync<ServiceDiscoveryException>(() => host.Channel.GetPromotionsAsync());
            }
        }

        [Fact]
        public async Task ForAPaidOnlyUserAnUnpaidSubscriptionRequestsAnUpsellOnceUntilConfirmed()
        {
            new DataContainerCatalog(new RegistryDataContainerFactory()).SystemDataContainer.Open("TelroLix.VPN.Service").TryWrite("PaidOnly", true);
            using (var host = ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();
                // The backend (sign-in, subscription) sets the subscription: here the test does.
                var subscription = Field<Valuable<SubscriptionStatus>>(host.Channel, "_subscriptionProvider");

                subscription.Value = Subscription(null);
                Assert.Equal(UpsellRequest.ConnectionsView, Next(events.Upsells));
                subscription.Value = Subscription(DateTime.UtcNow.AddDays(-1));
                subscription.Value = Subscription(DateTime.UtcNow.AddDays(30));
                subscription.Value = SubscriptionStatus.Undefined;
                Assert.Equal(UpsellRequest.DownloadView, Next(events.Upsells));

                await channel.ConfirmUpsellRequest(UpsellRequest.ConnectionsView);
                subscription.Value = Subscription(null);
                Assert.Equal(UpsellRequest.ConnectionsView, Next(events.Upsells));
            }
        }

        [Fact]
        public async Task WithoutThePaidOnlyFlagNoUpsellIsRequested()
        {
            using (var host = ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();
                Field<Valuable<SubscriptionStatus>>(host.Channel, "_subscriptionProvider").Value = Subscription(null);
                await channel.ConfirmUpsellRequest(UpsellRequest.ConnectionsView);
                Assert.False(events.Upsells.TryTake(out _, TimeSpan.FromSeconds(1)));
            }
        }

        [Fact]
        public void MessagesTypedIntoTheNotificationServerReachTheClientWhileTrafficIsDiverted()
        {
            using (var host = ManagementHost.Start())
            {
                var events = new Events();
                var channel = Connect(events);
                channel.SubscribeToEvents();
                // The VPN layer's value, set as its connection manager sets it when a tunnel is up.
                Field<IServiceRegistry>(host.Channel, "_serviceRegistry").GetInstance<TrafficDivertedValue>().Set(true);
                // The channel connects 5 s after its start.
                Assert.True(_notifications.WaitForAccepted(1, Wait));

                Assert.True(Deliver(2, "Half price this week", events), "marketing message");
                Assert.True(Deliver(1, "A new version is out", events), "notification");
            }
        }

        /// <summary>Sends the message until it reaches the client: the two message services subscribe to the connection one after the other.</summary>
        private bool Deliver(int messageType, string text, Events events)
        {
            for (var deadline = DateTime.UtcNow + Wait; DateTime.UtcNow < deadline;)
            {
                _notifications.Send(messageType, new JObject {["text"] = text});
                if (events.Messages.TryTake(out var message, TimeSpan.FromMilliseconds(500)) && message == messageType + " " + text)
                {
                    return true;
                }
            }

            return false;
        }

        private static JObject Offer(string id, double saving, DateTimeOffset start, DateTimeOffset end) =>
            new JObject {["id"] = id, ["title"] = id, ["money_saving_amount"] = saving, ["start"] = start, ["end"] = end};

        private static SubscriptionStatus Subscription(DateTime? premiumExpires) => new SubscriptionStatus
        {
            AccessType = premiumExpires == null ? AccessType.Free : AccessType.Paid,
            Packages = premiumExpires == null ? new SubscriptionPackage[0] : new[] {new SubscriptionPackage {Id = PackageId.Premium, ExpiresUtc = premiumExpires.Value}}
        };

        private static T Field<T>(object instance, string name) => (T) instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(instance);

        private static T Next<T>(BlockingCollection<T> items) => items.TryTake(out var item, Wait) ? item : default;

        private IManagementChannel Connect(IManagementEvents events) => ManagementClient.Connect(_address, events, _clients.Add);

        private sealed class Events : ManagementEvents
        {
            public BlockingCollection<UpsellRequest> Upsells { get; } = new BlockingCollection<UpsellRequest>();

            public BlockingCollection<string> Messages { get; } = new BlockingCollection<string>();

            public override void OnUpsellRequested(UpsellRequest request) => Upsells.Add(request);
            public override void OnNotification(NotificationMetadata notification) => Messages.Add("1 " + notification.Text);
            public override void OnMarketingMessage(MarketingMessage message) => Messages.Add("2 " + message.Text);
        }
    }
}
