/*
 * Exposes the help-centre operations of the management channel by passing each call to
 * _helpService. Article and section lookups run through SafeInvokeAsync and are turned into
 * arrays, while votes, reviews and ticket requests are awaited directly. Virtual locations are
 * flattened into one list of codes, which falls back to the product-setting default if anything
 * throws.
 */
namespace Calnoren.Service.Application
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Common.Vpn;
    using Foundation.Firewall;
    using Foundation.Rpc;
    using Foundation.ServiceDiscovery;
    using Foundation.Update;
    using Foundation.Vpn;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;
    using Calnoren.Common.Wcf;
    using Newtonsoft.Json;
    using Section = Calnoren.Common.Support.Zendesk.Section;

    public partial class ManagementChannelImpl : Calnoren.Common.Rpc.IManagementChannel
    {
        public async Task<Article[]> SafeGetArticlesBy(long sectionId, string locale)
        {
            // The array is built inside the delegate, so the sequence is enumerated within the
            // SafeInvokeAsync wrapper.
            return await SafeInvokeAsync(async () => (await this._helpService.GetArticlesBy(sectionId, locale)).ToArray());
        }

        public async Task<Section[]> SafeGetSections(string locale)
        {
            return await SafeInvokeAsync(async () => (await this._helpService.GetSections(locale)).ToArray());
        }

        public async Task<Vote> Vote(Vote vote)
        {
            // Not wrapped in SafeInvokeAsync, so exceptions from the help service reach the
            // caller; the same holds for the next two methods.
            return await this._helpService.Vote(vote);
        }

        public async Task<SubmitReviewResponse> SubmitReview(Review review)
        {
            return await this._helpService.SubmitReview(review);
        }

        public async Task<TicketRequest> RequestZendeskTicket(TicketRequest ticketRequest)
        {
            return await this._helpService.RequestZendeskTicket(ticketRequest);
        }

        public async Task<string[]> QueryVirtualLocationCodes()
        {
            try
            {
                // Each location adds its own code followed by its children's codes, so a location
                // "A" with children "A1" and "A2" yields A, A1, A2; duplicates are kept.
                return (await QueryVirtualLocations()).SelectMany(s => new[] { s.Code }.Concat(s.Children)).ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "QueryVirtualLocationCodes() failed, return only default virtual location from product setting");
                // Any exception, including one raised while enumerating, yields a one-element
                // array.
                return new[] { this._productSettings.DefaultVirtualLocationCode };
            }
        }
    }
}
