// Stand-in for the product's backend that the service's BackendClient posts to: POST /v1/OPERATION
// with a JSON body, the caller's device in X-Device-Id and a signed-in user's token as a bearer
// token; an error is answered {"error": message}. It keeps accounts, sessions, subscriptions,
// referrals, bundle flags, tracked events and per-user traffic in memory and computes each answer
// from the request. Sign-in is a plain stand-in: the users come from users.json beside it or from a
// test's AddUser. Its billing answers unpaid: a payment (or an accepted upsell) is refused and the
// subscription stays free; only a test's own SetPaid makes a user paid.
// Listens on 127.0.0.1; `mono BackendServer.exe [port]` starts it by hand.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Backend
{
    public sealed class BackendServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _passwords = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, DateTime> _paidUntil = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _referrers = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, bool> _bundleFlags = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentQueue<(string Subject, JObject Event)> _events = new ConcurrentQueue<(string, JObject)>();
        private readonly ConcurrentQueue<(string Login, JObject Row)> _traffic = new ConcurrentQueue<(string, JObject)>();
        private readonly ConcurrentDictionary<string, int> _counts = new ConcurrentDictionary<string, int>();

        private BackendServer(int port)
        {
            Port = port == 0 ? FreePort() : port;
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        public Uri BaseAddress => new Uri($"http://127.0.0.1:{Port}/");

        /// <summary>Before each sign-in is answered; a test holds sign-ins here.</summary>
        public Func<Task> BeforeSignIn { get; set; } = () => Task.CompletedTask;

        public static BackendServer Start(int port = 0) => new BackendServer(port);

        public void AddUser(string login, string password) => _passwords[login] = password;

        /// <summary>The users of a JSON file {"login": "password", …}.</summary>
        public void AddUsers(string path)
        {
            foreach (var user in JObject.Parse(File.ReadAllText(path)).Properties())
            {
                AddUser(user.Name, (string) user.Value);
            }
        }

        /// <summary>A test's own call: the user's Premium package is paid until then.</summary>
        public void SetPaid(string login, DateTime untilUtc) => _paidUntil[login] = untilUtc;

        public void AddTraffic(string login, string country, string service, string protocol, long quantity, DateTime dateUtc)
        {
            _traffic.Enqueue((login, JObject.FromObject(new {country, service, protocol, quantity, date = dateUtc})));
        }

        /// <summary>The events tracked by the user or, when anonymous, by "device:ID".</summary>
        public JObject[] EventsOf(string subject) => _events.Where(x => x.Subject == subject).Select(x => x.Event).ToArray();

        /// <summary>How many times the operation was asked for.</summary>
        public int CountOf(string operation) => _counts.TryGetValue("/v1/" + operation, out var count) ? count : 0;

        public bool? BundleFlagOf(string subject) => _bundleFlags.TryGetValue(subject, out var display) ? display : (bool?) null;

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => AnswerAsync(context));
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                var status = 200;
                object answer;
                try
                {
                    var request = context.Request;
                    _counts.AddOrUpdate(request.Url.AbsolutePath, 1, (_, count) => count + 1);
                    var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    var token = request.Headers["Authorization"]?.Replace("Bearer ", "");
                    var login = token != null && _sessions.TryGetValue(token, out var user) ? user : null;
                    var subject = login ?? "device:" + request.Headers["X-Device-Id"];
                    (status, answer) = request.HttpMethod != "POST" ? (405, Error("Only POST is answered."))
                        : await Answer(request.Url.AbsolutePath, body, token, login, subject);
                }
                catch (JsonException e)
                {
                    (status, answer) = (400, Error(e.Message));
                }

                response.StatusCode = status;
                response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private async Task<(int, object)> Answer(string path, JObject body, string token, string login, string subject)
        {
            switch (path)
            {
                case "/v1/signin":
                    await BeforeSignIn();
                    var name = (string) body["login"];
                    if (name == null || !_passwords.TryGetValue(name, out var password) || password != (string) body["password"])
                    {
                        return (401, Error("Wrong login or password."));
                    }

                    var newToken = Guid.NewGuid().ToString("N");
                    _sessions[newToken] = name;
                    return (200, new {token = newToken, subscription = Subscription(name)});
                case "/v1/signout":
                    if (token != null)
                    {
                        _sessions.TryRemove(token, out _);
                    }

                    return (200, Subscription(null));
                case "/v1/subscription":
                    return (200, Subscription(login));
                case "/v1/subscription-configuration":
                    return (200, new { });
                case "/v1/payment":
                    return (402, Error($"Payment for plan '{(string) body["plan"]}' refused: billing is not available."));
                case "/v1/upsell":
                    return (bool?) body["accept"] == true ? (402, Error("Upsell purchase refused: billing is not available.")) : (200, new { });
                case "/v1/referrer":
                    return (200, new {referrer = _referrers.TryGetValue(subject, out var referrer) ? referrer : null});
                case "/v1/referrer/set":
                    var set = (string) body["referrer"];
                    if (string.IsNullOrEmpty(set) || string.Equals(set, login, StringComparison.OrdinalIgnoreCase))
                    {
                        return (400, Error("A referrer must be another user."));
                    }

                    return (200, new {referrer = _referrers[subject] = set});
                case "/v1/bundle-flag":
                    return (200, new {display = _bundleFlags[subject] = (bool) body["display"]});
                case "/v1/events":
                    var events = body["events"]?.OfType<JObject>().ToArray() ?? new JObject[0];
                    foreach (var e in events)
                    {
                        _events.Enqueue((subject, e));
                    }

                    return (200, new {count = events.Length});
                case "/v1/traffic":
                    var since = DateTime.UtcNow.AddHours(-24);
                    return (200, _traffic.Where(x => login != null && string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase) && (DateTime) x.Row["date"] >= since).Select(x => x.Row).ToArray());
                default:
                    return (404, Error("No such operation."));
            }
        }

        /// <summary>Anonymous without a user; else free, or paid with the Premium package while a test's SetPaid lasts.</summary>
        private object Subscription(string login)
        {
            var paid = login != null && _paidUntil.TryGetValue(login, out var until) && until > DateTime.UtcNow;
            return new
            {
                accessType = paid ? "Paid" : "Free",
                isAnonymous = login == null,
                packages = paid ? new object[] {new {id = "Premium", expiresUtc = _paidUntil[login]}} : new object[0]
            };
        }

        private static object Error(string message) => new {error = message};

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Main(string[] args)
        {
            using (var server = Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                var users = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json");
                if (File.Exists(users))
                {
                    server.AddUsers(users);
                }

                Console.WriteLine($"Backend stand-in on {server.BaseAddress}; Enter stops it.");
                if (Console.ReadLine() == null)
                {
                    // No input (in the background or from a script): serve until stopped.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
