using System.Threading.Tasks;
using Foundation.Annotations;

namespace Foundation.Rpc.Client
{
    public static partial class CommandQueryChannelExtensions
    {
        /// <summary>
        /// Sends a query and converts the response to TResponse through AsTyped; a null channel is
        /// rejected before anything is sent.
        /// </summary>
        public static TResponse Request<TResponse>(this ICommandQueryChannel channel, Query request)
            where TResponse : Response
        {
            Check.NotNull(channel, nameof(channel));
            return AsTyped<TResponse>(channel.SendQuery(request));
        }

        /// <summary>
        /// Same as Request, but awaits the query without the caller's context.
        /// </summary>
        public static async Task<TResponse> RequestAsync<TResponse>(this ICommandQueryChannel channel, Query request) where TResponse : Response
        {
            Check.NotNull(channel, nameof(channel));
            return AsTyped<TResponse>(await channel.SendQueryAsync(request).ConfigureAwait(false));
        }
    }
}
