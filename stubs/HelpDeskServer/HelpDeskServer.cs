// Stand-in for the help-desk API the service's help centre talks to (HelpService). It keeps in
// memory the help centre's sections and articles per locale, the votes on articles, the support
// tickets with their comments and the product reviews, and answers from them:
//   GET  /api/v2/help_center/LOCALE/sections              {"sections":[{"id","name","locale"}]}
//   GET  /api/v2/help_center/LOCALE/sections/ID/articles  {"articles":[{"id","section_id","title","body","vote_sum","vote_count"}]} (404: no such section)
//   POST /api/v2/help_center/articles/ID/votes  {"vote":{"value":1|-1}}  → {"vote":{"id","article_id","value"}} (404: no such article, 400: other value)
//   POST /api/v2/requests  {"request":{"subject","comment":{"body"},"requester":{"email"}}}  → {"request":{"id","subject","description","status","requester_email"}} (422: no subject or comment)
//   POST /api/v2/reviews   {"review":{"rating":1..5,"comment"}}  → {"review":{"id","rating","comment"}} (422: rating outside 1..5)
// Its own data: a section "Getting started" with one article, in "en-us". Listens on 127.0.0.1;
// `mono HelpDeskServer.exe [port]` starts it by hand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.HelpDesk
{
    public sealed class HelpDeskServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _sync = new object();
        private readonly List<JObject> _sections = new List<JObject>();
        private readonly List<JObject> _articles = new List<JObject>();
        private long _lastId;

        private HelpDeskServer(int port)
        {
            Port = port == 0 ? FreePort() : port;
            var section = AddSection("en-us", "Getting started");
            AddArticle(section, "Connecting for the first time", "Choose a location and press Connect.");
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public int Port { get; }

        /// <summary>The base URL the client is given, as the quirk "support"/"help-centre"/"url".</summary>
        public Uri BaseAddress => new Uri($"http://127.0.0.1:{Port}/");

        public List<JObject> Votes { get; } = new List<JObject>();

        public List<JObject> Tickets { get; } = new List<JObject>();

        /// <summary>The tickets' comments: the first of each is its description.</summary>
        public List<JObject> Comments { get; } = new List<JObject>();

        public List<JObject> Reviews { get; } = new List<JObject>();

        public static HelpDeskServer Start(int port = 0) => new HelpDeskServer(port);

        public long AddSection(string locale, string name)
        {
            lock (_sync)
            {
                var section = new JObject {["id"] = ++_lastId, ["name"] = name, ["locale"] = locale};
                _sections.Add(section);
                return (long) section["id"];
            }
        }

        public long AddArticle(long sectionId, string title, string body)
        {
            lock (_sync)
            {
                var article = new JObject {["id"] = ++_lastId, ["section_id"] = sectionId, ["title"] = title, ["body"] = body, ["vote_sum"] = 0, ["vote_count"] = 0};
                _articles.Add(article);
                return (long) article["id"];
            }
        }

        public void Dispose() => _listener.Close();

        private (int Status, JObject Answer) Answer(string method, string path, JObject body)
        {
            Match match;
            lock (_sync)
            {
                if (method == "GET" && (match = Regex.Match(path, @"^/api/v2/help_center/([^/]+)/sections$")).Success)
                {
                    return (200, new JObject {["sections"] = new JArray(_sections.Where(x => (string) x["locale"] == match.Groups[1].Value.ToLowerInvariant()))});
                }

                if (method == "GET" && (match = Regex.Match(path, @"^/api/v2/help_center/([^/]+)/sections/(\d+)/articles$")).Success)
                {
                    var section = long.Parse(match.Groups[2].Value);
                    return _sections.Any(x => (long) x["id"] == section && (string) x["locale"] == match.Groups[1].Value.ToLowerInvariant())
                        ? (200, new JObject {["articles"] = new JArray(_articles.Where(x => (long) x["section_id"] == section))})
                        : (404, Error("RecordNotFound"));
                }

                if (method == "POST" && (match = Regex.Match(path, @"^/api/v2/help_center/articles/(\d+)/votes$")).Success)
                {
                    var article = _articles.FirstOrDefault(x => (long) x["id"] == long.Parse(match.Groups[1].Value));
                    var value = (int?) body?["vote"]?["value"];
                    if (article == null || (value != 1 && value != -1))
                    {
                        return article == null ? (404, Error("RecordNotFound")) : (400, Error("InvalidValue"));
                    }

                    article["vote_sum"] = (int) article["vote_sum"] + value;
                    article["vote_count"] = (int) article["vote_count"] + 1;
                    var vote = new JObject {["id"] = ++_lastId, ["article_id"] = article["id"], ["value"] = value};
                    Votes.Add(vote);
                    return (201, new JObject {["vote"] = vote});
                }

                if (method == "POST" && path == "/api/v2/requests")
                {
                    var subject = (string) body?["request"]?["subject"];
                    var comment = (string) body?["request"]?["comment"]?["body"];
                    if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(comment))
                    {
                        return (422, Error("RecordInvalid"));
                    }

                    var ticket = new JObject {["id"] = ++_lastId, ["subject"] = subject, ["description"] = comment, ["status"] = "new", ["requester_email"] = body["request"]["requester"]?["email"]};
                    Tickets.Add(ticket);
                    Comments.Add(new JObject {["id"] = ++_lastId, ["request_id"] = ticket["id"], ["body"] = comment});
                    return (201, new JObject {["request"] = ticket});
                }

                if (method == "POST" && path == "/api/v2/reviews")
                {
                    var rating = (int?) body?["review"]?["rating"];
                    if (rating == null || rating < 1 || rating > 5)
                    {
                        return (422, Error("RecordInvalid"));
                    }

                    var review = new JObject {["id"] = ++_lastId, ["rating"] = rating, ["comment"] = body["review"]["comment"]};
                    Reviews.Add(review);
                    return (201, new JObject {["review"] = review});
                }
            }

            return (404, Error("InvalidEndpoint"));
        }

        private static JObject Error(string error) => new JObject {["error"] = error};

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

                using (var response = context.Response)
                {
                    string text;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        text = reader.ReadToEnd();
                    }

                    (int Status, JObject Answer) answer;
                    try
                    {
                        answer = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text));
                    }
                    catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is OverflowException || ex is InvalidCastException || ex is ArgumentException)
                    {
                        answer = (400, Error("BadRequest"));
                    }

                    response.StatusCode = answer.Status;
                    response.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(answer.Answer.ToString(Formatting.None));
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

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
                Console.WriteLine($"Help-desk stand-in on {server.BaseAddress}; Enter stops it.");
                if (Console.ReadLine() == null)
                {
                    // No input (in the background or from a script): serve until stopped.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
