using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Composition;
using Foundation.NotificationChannel;
using Stubs.Notification;
using Xunit;

namespace Tests.NotificationChannel
{
    [DataContract]
    public sealed class GreetingMessage : MessageBase
    {
        public override int MessageType => 7;

        [DataMember(Name = "text")]
        public string Text { get; set; }
    }

    [Collection("Quirks")]
    public sealed class NotificationChannelTests
    {
        // Beyond the channel's 5-second delay before each connect.
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void MessageOfTheSubscribedTypeArrivesAndOfAnotherTypeDoesNot()
        {
            using (var rig = new Rig())
            {
                rig.Divert(true);
                rig.Server.Send(8, new {text = "other"});
                rig.Server.Send(7, new {text = "hello"});
                Assert.Equal("hello", rig.Next());
                Assert.Null(rig.Next(TimeSpan.FromMilliseconds(300)));

                // A frame whose header arrives in two pieces is read whole, on the same connection.
                var body = Encoding.UTF8.GetBytes("{\"message_type\":7,\"message\":{\"text\":\"split\"}}");
                var frame = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)).Concat(body).ToArray();
                rig.Server.SendRaw(frame.Take(2).ToArray());
                Thread.Sleep(300);
                rig.Server.SendRaw(frame.Skip(2).ToArray());
                Assert.Equal("split", rig.Next());
                Assert.Equal(1, rig.Server.AcceptedCount);
            }
        }

        [Fact]
        public void ChannelStartsWhenTrafficIsDivertedAndStopsWhenNot()
        {
            using (var rig = new Rig())
            {
                Thread.Sleep(300);
                Assert.Equal(0, rig.Server.AcceptedCount);

                rig.Divert(true);
                rig.Server.Send(7, new {text = "first"});
                Assert.Equal("first", rig.Next());

                rig.Divert(false);
                Assert.True(SpinWait.SpinUntil(() => rig.Server.ConnectedCount == 0, Wait));
                Assert.Equal(0, rig.Server.Send(7, new {text = "lost"}));
                // Stopping releases the service's subscription to the channel of its message type.
                var typed = NotificationChannelFactory<GreetingMessage>.GetOrCreate(NotificationChannelFactory.GetOrCreate(rig.Server.EndPoint, Wait));
                Assert.Empty((ICollection) typeof(ObservableBase<GreetingMessage>).GetProperty("Observers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(typed));

                rig.Divert(true);
                Assert.True(rig.Server.WaitForAccepted(2, Wait));
                rig.Server.Send(7, new {text = "again"});
                Assert.Equal("again", rig.Next());
            }
        }

        [Fact]
        public void DroppedConnectionIsReestablished()
        {
            using (var rig = new Rig())
            {
                rig.Divert(true);
                rig.Server.DropConnections();
                Assert.True(rig.Server.WaitForAccepted(2, Wait));
                rig.Server.Send(7, new {text = "back"});
                Assert.Equal("back", rig.Next());
            }
        }

        [Fact]
        public void RefusedConnectionIsRetried()
        {
            using (var rig = new Rig())
            {
                rig.Server.StopListening();
                rig.Diverted.Set(true);
                Thread.Sleep(5500); // the first connect, after the channel's delay, is refused
                rig.Server.ResumeListening();
                Assert.True(rig.Server.WaitForAccepted(1, Wait));
                rig.Server.Send(7, new {text = "late"});
                Assert.Equal("late", rig.Next());
            }
        }

        [Fact]
        public void MalformedFramesAreDroppedWithoutKillingTheChannel()
        {
            using (var rig = new Rig())
            {
                rig.Divert(true);
                rig.Server.SendFrame("not json");
                rig.Server.SendFrame("{\"message\":{\"text\":\"untyped\"}}");
                rig.Server.Send(7, "not an object");
                rig.Server.Send(7, new {text = "fine"});
                Assert.Equal("fine", rig.Next());
                Assert.Null(rig.Next(TimeSpan.FromMilliseconds(300)));
                Assert.Equal(1, rig.Server.AcceptedCount);

                // A zero-length frame breaks the framing: the client reconnects.
                rig.Server.SendRaw(new byte[4]);
                Assert.True(rig.Server.WaitForAccepted(2, Wait));
                rig.Server.Send(7, new {text = "still"});
                Assert.Equal("still", rig.Next());
            }
        }

        [Fact]
        public void KeepAliveIsAWellFormedFrame()
        {
            using (var server = NotificationServer.Start())
            using (var channel = new NotificationTcpChannel(server.EndPoint, TimeSpan.FromMilliseconds(200)))
            {
                channel.StartReceiving();
                Assert.True(SpinWait.SpinUntil(() => server.KeepAliveCount >= 2, Wait));
                Assert.Equal(0, server.BadFrameCount);
            }
        }

        /// <summary>
        /// NotificationChannelModule composed as the service composes it, pointed at the stand-in
        /// server through the quirks, with the catalog value IsTrafficDiverted in the test's hands.
        /// </summary>
        private sealed class Rig : IDisposable
        {
            private readonly BlockingCollection<string> _received = new BlockingCollection<string>();
            private readonly IDisposable _quirks;
            private readonly IDisposable _registry;

            public Rig()
            {
                _quirks = QuirksFile.Set($"{{\"notification-channel\":{{\"host\":\"127.0.0.1\",\"port\":{Server.Port}}}}}");
                var catalog = new ValueProviderCatalog();
                catalog.Register("IsTrafficDiverted", Diverted);
                var registry = Compositor.Create(nameof(NotificationChannelTests))
                                         .AddModule(ServiceModule.Create(r => r.RegisterInstance<IValueProviderCatalog>(catalog)))
                                         .AddModule(new NotificationChannelModule(catalog))
                                         .Build();
                _registry = (IDisposable) registry;
                registry.GetInstance<INotificationChannelService<GreetingMessage>>().NotificationReceived += (sender, e) => _received.Add(e.Value.Text);
            }

            public NotificationServer Server { get; } = NotificationServer.Start();

            public DivertedValue Diverted { get; } = new DivertedValue();

            /// <summary>Sets the value; on true, waits until the client has connected.</summary>
            public void Divert(bool value)
            {
                var accepted = Server.AcceptedCount;
                Diverted.Set(value);
                Assert.True(!value || Server.WaitForAccepted(accepted + 1, Wait));
            }

            public string Next(TimeSpan? wait = null) => _received.TryTake(out var text, wait ?? Wait) ? text : null;

            public void Dispose()
            {
                _registry.Dispose();
                Server.Dispose();
                _quirks.Dispose();
            }
        }

        private sealed class DivertedValue : IValueProvider<Bool>, IValueChangedProvider<Bool>
        {
            public event EventHandler<ValueEventArgs<Bool>> ValueChanged;

            public Bool Value { get; private set; } = Bool.False;

            public void Set(bool value)
            {
                Value = value;
                ValueChanged.Emit(this, Value);
            }
        }
    }
}
