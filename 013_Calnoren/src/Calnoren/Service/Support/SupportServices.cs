namespace Calnoren.Common.Support.Zendesk
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Calnoren.Common.Support.Review;

    /// <summary>The help centre.</summary>
    public interface IHelpService
    {
        Task<IEnumerable<Section>> GetSections(string locale);

        Task<IEnumerable<Article>> GetArticlesBy(long sectionId, string locale);

        Task<Vote> Vote(Vote vote);

        Task<SubmitReviewResponse> SubmitReview(Review review);

        Task<TicketRequest> RequestZendeskTicket(TicketRequest ticketRequest);
    }

    public interface ITicketService
    {
    }

}

namespace Calnoren.Common.Support.Review
{
    public interface IReviewService
    {
    }
}

namespace Calnoren.Service.Support
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using Foundation.Common.Debugging;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The help centre over the help desk's web API, at the quirk support/help-centre/url: its sections
    /// and articles per locale, votes on articles, tickets and reviews. A refused request (a status
    /// other than 2xx) throws HttpRequestException.
    /// </summary>
    internal sealed class HelpService : IHelpService
    {
        /// <summary>The help desk's base URL: the code names none.</summary>
        public const string DefaultUrl = "https://help-centre.example/";

        private static readonly HttpClient Client = new HttpClient();

        private static Uri BaseAddress => new Uri((Quirks.Instance["support"]["help-centre"].Get<string>("url").Value ?? DefaultUrl).TrimEnd('/') + "/");

        public async Task<IEnumerable<Section>> GetSections(string locale)
        {
            var answer = await SendAsync(HttpMethod.Get, $"api/v2/help_center/{Uri.EscapeDataString(locale)}/sections", null).ConfigureAwait(false);
            return answer["sections"].Select(x => new Section {Id = (long) x["id"], Name = (string) x["name"]}).ToList();
        }

        public async Task<IEnumerable<Article>> GetArticlesBy(long sectionId, string locale)
        {
            var answer = await SendAsync(HttpMethod.Get, $"api/v2/help_center/{Uri.EscapeDataString(locale)}/sections/{sectionId}/articles", null).ConfigureAwait(false);
            return answer["articles"].Select(x => new Article {Id = (long) x["id"], Title = (string) x["title"], Body = (string) x["body"], VoteSum = (int) x["vote_sum"]}).ToList();
        }

        public async Task<Vote> Vote(Vote vote)
        {
            var answer = (await SendAsync(HttpMethod.Post, $"api/v2/help_center/articles/{vote.ArticleId}/votes", new JObject {["vote"] = new JObject {["value"] = vote.Value}}).ConfigureAwait(false))["vote"];
            return new Vote {Id = (long) answer["id"], ArticleId = (long) answer["article_id"], Value = (int) answer["value"]};
        }

        public async Task<SubmitReviewResponse> SubmitReview(Review review)
        {
            var answer = (await SendAsync(HttpMethod.Post, "api/v2/reviews", new JObject {["review"] = new JObject {["rating"] = review.Rating, ["comment"] = review.Comment}}).ConfigureAwait(false))["review"];
            return new SubmitReviewResponse {Success = true, Id = (long) answer["id"]};
        }

        public async Task<TicketRequest> RequestZendeskTicket(TicketRequest ticketRequest)
        {
            var request = new JObject {["subject"] = ticketRequest.Subject, ["comment"] = new JObject {["body"] = ticketRequest.Description}, ["requester"] = new JObject {["email"] = ticketRequest.Email}};
            var answer = (await SendAsync(HttpMethod.Post, "api/v2/requests", new JObject {["request"] = request}).ConfigureAwait(false))["request"];
            return new TicketRequest {Id = (long) answer["id"], Subject = (string) answer["subject"], Description = (string) answer["description"], Email = (string) answer["requester_email"], Status = (string) answer["status"]};
        }

        private static async Task<JObject> SendAsync(HttpMethod method, string path, JObject body)
        {
            using (var request = new HttpRequestMessage(method, new Uri(BaseAddress, path)))
            {
                request.Content = body == null ? null : new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
        }
    }
}

namespace Calnoren.Service.Configuration
{
    using System;
    using System.Collections.Generic;

    /// <summary>A configurable property of a part of the service.</summary>
    public sealed class ConfigurableProperty
    {
        public ConfigurableProperty(Type scope, string name, object defaultValue, bool isSensitive)
        {
            Scope = scope;
            Name = name;
            DefaultValue = defaultValue;
            IsSensitive = isSensitive;
        }

        public Type Scope { get; }

        public string Name { get; }

        public object DefaultValue { get; }

        public bool IsSensitive { get; }
    }

    public interface IConfigurationManager
    {
        IEnumerable<ConfigurableProperty> GetAllProperties(bool sensitiveOnly);

        void SetPropertyValue(Type scope, string name, object value);
    }

    public interface IDiagnostics
    {
    }

    /// <summary>The service's diagnostics data.</summary>
    public sealed class DiagnosticsData : IDiagnostics
    {
    }
}

namespace Calnoren.Service.Application
{
    using System;
    using Foundation.Common;
    using Calnoren.Common.Rpc;

    /// <summary>The application's configuration from the backend, and the trial it reports.</summary>
    public interface IAppConfigService
    {
        event EventHandler<ValueEventArgs<TrialwareStatus>> TrialwareStatusChanged;
    }

    internal sealed class AppConfigService : IAppConfigService
    {
        public event EventHandler<ValueEventArgs<TrialwareStatus>> TrialwareStatusChanged;
    }
}
