using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Composition;
using Foundation.Rpc;
using Foundation.Rpc.Client;
using Foundation.Rpc.Client.Faults;
using Xunit;

namespace Tests.Foundation004
{
    // A contract of the tests' own, made of a base contract as a product's contract derives from IChannel.
    [ServiceContract]
    public interface IEchoContract
    {
        [OperationContract] string Echo(string text);
    }

    // Offered on a simplex endpoint too: Mono's duplex WCF client cannot read a declared fault (the call times out).
    [ServiceContract]
    public interface ITestFaultContract : IChannel
    {
        [OperationContract, FaultContract(typeof(GenericOperationFault))] void Fail(int code);
    }

    [ServiceContract(CallbackContract = typeof(ICallbackChannel))]
    public interface ITestService : IEchoContract, ITestFaultContract
    {
        [OperationContract] void Publish(string text);
    }

    [DataContract]
    public sealed class TestCallback : Callback
    {
        [DataMember] public string Text { get; set; }
    }

    [DataContract]
    public sealed class TestFaultDetail
    {
        [DataMember] public int Code { get; set; }
    }

    [FaultException(typeof(TestFaultDetail))]
    public sealed class TestFaultException : ServiceFaultException
    {
        public TestFaultException(TestFaultDetail detail) : base("code " + detail.Code) => Code = detail.Code;
        public int Code { get; }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class TestService : ITestService
    {
        private readonly List<ICallbackChannel> _subscribers = new List<ICallbackChannel>();

        // A caller on the simplex endpoint has none.
        private static ICallbackChannel Caller =>
            OperationContext.Current.Channel is IDuplexContextChannel ? OperationContext.Current.GetCallbackChannel<ICallbackChannel>() : null;

        public void SubscribeToEvents()
        {
            lock (_subscribers) if (Caller != null) _subscribers.Add(Caller);
        }

        public void UnsubscribeFromEvents()
        {
            lock (_subscribers) _subscribers.Remove(Caller);
        }

        public string Echo(string text) => "echo:" + text;

        public void Fail(int code)
        {
            var fault = new GenericOperationFault {Operation = "Fail", Message = "failed", Details = code == 0 ? null : new TestFaultDetail {Code = code}};
            throw new FaultException<GenericOperationFault>(fault, fault.ToString());
        }

        public void Publish(string text)
        {
            lock (_subscribers) _subscribers.ForEach(x => x.SendCallback(new TestCallback {Text = text}));
        }
    }

    public sealed class TestEndpoint
    {
        public TestEndpoint(int port) => Address = new Uri($"net.tcp://127.0.0.1:{port}/test");

        public Uri Address { get; }

        // Mono's net.tcp listeners share no port.
        public Uri Simplex { get; } = new Uri($"net.tcp://127.0.0.1:{FreePort()}/test");

        // A call on a channel whose service went away fails after SendTimeout.
        public static NetTcpBinding Binding() => new NetTcpBinding(SecurityMode.None) {SendTimeout = TimeSpan.FromSeconds(10)};

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public ServiceHost Host()
        {
            var host = new ServiceHost(new TestService());
            host.AddServiceEndpoint(typeof(ITestService), Binding(), Address);
            host.AddServiceEndpoint(typeof(ITestFaultContract), Binding(), Simplex);
            host.Open();
            return host;
        }
    }

    public sealed class TestChannelFactory : IChannelFactory
    {
        private readonly TestEndpoint _endpoint;

        public TestChannelFactory(TestEndpoint endpoint) => _endpoint = endpoint;

        public IChannel Create(ICallbackChannel callbackInstance) =>
            new DuplexChannelFactory<ITestService>(new InstanceContext(callbackInstance), TestEndpoint.Binding(), new EndpointAddress(_endpoint.Address)).CreateChannel();

        public Type GetChannelType() => typeof(ITestService);
    }

    public sealed class SimplexChannelFactory : IChannelFactory
    {
        private readonly TestEndpoint _endpoint;

        public SimplexChannelFactory(TestEndpoint endpoint) => _endpoint = endpoint;

        public IChannel Create(ICallbackChannel callbackInstance) =>
            new ChannelFactory<ITestFaultContract>(TestEndpoint.Binding(), new EndpointAddress(_endpoint.Simplex)).CreateChannel();

        public Type GetChannelType() => typeof(ITestFaultContract);
    }

    // An in-process channel, which behaves as a WCF CommunicationObject does.
    public sealed class FakeChannelFactory : IChannelFactory
    {
        public List<FakeChannel> Created { get; } = new List<FakeChannel>();

        public IChannel Create(ICallbackChannel callbackInstance)
        {
            Created.Add(new FakeChannel());
            return Created[Created.Count - 1];
        }

        public Type GetChannelType() => typeof(ITestService);
    }

    public sealed class FakeChannel : ITestService, ICommunicationObject
    {
        private readonly TestService _service = new TestService();

        public CommunicationState State { get; private set; }
        public event EventHandler Closed, Closing, Faulted, Opened, Opening;

        public void Fault()
        {
            State = CommunicationState.Faulted;
            Faulted?.Invoke(this, EventArgs.Empty);
        }

        public void Abort()
        {
            if (State != CommunicationState.Closed)
            {
                State = CommunicationState.Closed;
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Open(TimeSpan timeout) => State = CommunicationState.Opened;
        public void Close(TimeSpan timeout) => Abort();
        public void SubscribeToEvents() { }
        public void UnsubscribeFromEvents() { }
        public string Echo(string text) => _service.Echo(text);
        public void Fail(int code) => _service.Fail(code);
        public void Publish(string text) { }
        public void Open() => Open(TimeSpan.Zero);
        public void Close() => Abort();
        // Not used by the client.
        public IAsyncResult BeginClose(AsyncCallback c, object s) => throw new NotSupportedException();
        public IAsyncResult BeginClose(TimeSpan t, AsyncCallback c, object s) => throw new NotSupportedException();
        public void EndClose(IAsyncResult r) => throw new NotSupportedException();
        public IAsyncResult BeginOpen(AsyncCallback c, object s) => throw new NotSupportedException();
        public IAsyncResult BeginOpen(TimeSpan t, AsyncCallback c, object s) => throw new NotSupportedException();
        public void EndOpen(IAsyncResult r) => throw new NotSupportedException();
    }

    public sealed class TestRpcClientModule : RpcClientModule
    {
        private readonly Type _channelFactoryType;

        public TestRpcClientModule(Type channelFactoryType) => _channelFactoryType = channelFactoryType;

        protected override Type ServiceManagementType => typeof(ITestService);
        protected override Type ChannelFactoryType => _channelFactoryType;
        protected override Type CallbackChannelType => typeof(CallbackObservable);
    }

    public sealed class RpcClientTests : IDisposable
    {
        private readonly TestEndpoint _endpoint = new TestEndpoint(TestEndpoint.FreePort());
        private readonly IServiceRegistry _registry;
        private readonly ITestService _proxy;
        private ServiceHost _host;

        public RpcClientTests() : this(typeof(TestChannelFactory))
        {
        }

        private RpcClientTests(Type channelFactoryType)
        {
            _registry = Compositor.Create("rpc-client")
                                  .AddModule(ServiceModule.Create(r => r.RegisterInstance(_endpoint)))
                                  .AddModule(new TestRpcClientModule(channelFactoryType))
                                  .Build();
            _proxy = _registry.GetInstance<ITestService>();
        }

        public void Dispose()
        {
            ((IDisposable) _registry).Dispose();
            _host?.Close();
        }

        private static Func<(int Establish, int Drop)> CountEvents(IServiceCommunication communication)
        {
            var counts = new int[2];
            communication.Establish += (s, e) => Interlocked.Increment(ref counts[0]);
            communication.Drop += (s, e) => Interlocked.Increment(ref counts[1]);
            return () => (Volatile.Read(ref counts[0]), Volatile.Read(ref counts[1]));
        }

        [Fact]
        public void ACallRoundTripsThroughTheProxy()
        {
            _host = _endpoint.Host();
            Assert.Equal("echo:hi", _proxy.Echo("hi"));
            Assert.True(_registry.GetInstance<IServiceCommunication>().IsEstablished);
        }

        [Fact]
        public void AFaultArrivesAsTheExceptionMappedToItsDetail()
        {
            using var simplex = new RpcClientTests(typeof(SimplexChannelFactory));
            simplex._host = simplex._endpoint.Host();
            var counts = CountEvents(simplex._registry.GetInstance<IServiceCommunication>());
            Assert.Equal(7, Assert.Throws<TestFaultException>(() => simplex._proxy.Fail(7)).Code);
            // Without details nothing maps, and the fault stays a ServiceFaultException.
            Assert.IsType<ServiceFaultException>(Assert.ThrowsAny<ServiceFaultException>(() => simplex._proxy.Fail(0)));
            // A fault is not a lost channel.
            Assert.True(SpinWait.SpinUntil(() => counts().Establish == 1, 5000));
            Assert.Equal((1, 0), counts());
        }

        [Fact]
        public async Task ACallbackReachesASubscriber()
        {
            _host = _endpoint.Host();
            var received = new TaskCompletionSource<string>();
            using (_registry.GetInstance<ICallbackObservable>().GetObservable<TestCallback>().Subscribe(new Observer<TestCallback>(x => received.TrySetResult(x.Text))))
            {
                _proxy.Publish("news");
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
                Assert.Equal("news", received.Task.Result);
            }
        }

        [Fact]
        public void AfterTheServiceRestartsTheNextCallReestablishesTheChannel()
        {
            var counts = CountEvents(_registry.GetInstance<IServiceCommunication>());
            _host = _endpoint.Host();
            Assert.Equal("echo:1", _proxy.Echo("1"));
            Assert.True(SpinWait.SpinUntil(() => counts().Establish == 1, 5000));

            _host.Close();
            _host = _endpoint.Host();
            // Mono's channel does not fault when the service goes: it learns of the loss from a
            // failing call, after which the channel is dropped.
            if (!SpinWait.SpinUntil(() => counts().Drop == 1, 1000))
            {
                Assert.Throws<ServiceUnavailableException>(() => _proxy.Echo("lost"));
            }

            Assert.Equal("echo:2", _proxy.Echo("2"));
            Assert.True(SpinWait.SpinUntil(() => counts().Establish == 2, 5000));
            Thread.Sleep(200);
            Assert.Equal((2, 1), counts());
        }

        [Fact]
        public void AFaultedChannelIsDroppedOnceAndReplacedOnTheNextCall()
        {
            using var fake = new RpcClientTests(typeof(FakeChannelFactory));
            var counts = CountEvents(fake._registry.GetInstance<IServiceCommunication>());
            fake._proxy.Echo("1");
            var factory = (FakeChannelFactory) fake._registry.GetInstance<IChannelFactory>();
            factory.Created[0].Fault();
            Assert.False(fake._registry.GetInstance<IServiceCommunication>().IsEstablished);
            fake._proxy.Echo("2");
            Assert.True(SpinWait.SpinUntil(() => counts().Establish == 2, 5000));
            Assert.Equal((2, 1), counts());
            Assert.Equal(2, factory.Created.Count);
        }

        [Fact]
        public void ACallWithNoServiceGivesServiceUnavailable()
        {
            Assert.Throws<ServiceUnavailableException>(() => _proxy.Echo("anyone"));
            Assert.False(_registry.GetInstance<IServiceCommunication>().IsEstablished);
        }

        [Fact]
        public async Task TypedQueriesCheckTheResponseType()
        {
            var channel = new QueryChannel();
            Assert.Same(channel.Answer, channel.Request<Response>(new Query()));
            Assert.Same(channel.Answer, await channel.RequestAsync<Response>(new Query()));
            await Assert.ThrowsAsync<InvalidCastException>(() => channel.RequestAsync<OtherResponse>(new Query()));
        }

        private sealed class OtherResponse : Response { }

        private sealed class QueryChannel : ICommandQueryChannel
        {
            public Response Answer { get; } = new Response();
            public Response SendQuery(Query query) => Answer;
            public Task<Response> SendQueryAsync(Query query) => Task.FromResult(Answer);
        }

        private sealed class Observer<T> : IObserver<T>
        {
            private readonly Action<T> _onNext;
            public Observer(Action<T> onNext) => _onNext = onNext;
            public void OnNext(T value) => _onNext(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
