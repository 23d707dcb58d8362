/*
 * Adds typed wrappers over a channel's query calls. Both the blocking and the async form pass the
 * untyped Response through AsTyped, which casts it to the caller's expected type.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Foundation.Annotations;

namespace Foundation.Rpc.Client
{
    public static partial class CommandQueryChannelExtensions
    {
        public static TResponse Request<TResponse>(this ICommandQueryChannel channel, Query request)
            where TResponse : Response
        {
            Check.NotNull(channel, nameof(channel));
            return AsTyped<TResponse>(channel.SendQuery(request));
        }

        public static async Task<TResponse> RequestAsync<TResponse>(this ICommandQueryChannel channel, Query request) where TResponse : Response
        {
            Check.NotNull(channel, nameof(channel));
            // The await is not bound to the caller's synchronization context, and the cast runs
            // once the response arrives.
            return AsTyped<TResponse>(await channel.SendQueryAsync(request).ConfigureAwait(false));
        }

        /// <summary>
        /// The response as TResponse; a null response stays null, a response of another type throws.
        /// </summary>
        private static TResponse AsTyped<TResponse>(Response response)
            where TResponse : Response
        {
            // Null passes through as null, and so does any subclass of TResponse; a base Response
            // received where a subclass was expected fails the check.
            if (response == null || response is TResponse)
            {
                return (TResponse) response;
            }

            // The message names both full type names, the actual one first, so the mismatch can be
            // read from logs.
            throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "The service answered {0} where {1} was expected.",
                                                         response.GetType().FullName, typeof(TResponse).FullName));
        }
    }
}
