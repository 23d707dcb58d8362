namespace Calnoren.Common.Support.Zendesk
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Calnoren.Common.Support.Review;

    /// <summary>The help centre. Written with the support jobs.</summary>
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
