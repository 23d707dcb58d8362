/*
 * Shared ndt7 constants, plus URL selection from a located server.
 */
using System;
using System.Collections.Generic;

namespace Foundation.Speedtest.Mlab.Api
{
    internal static class NdtParameters
    {
        public const string WebSocketSubProtocol = "net.measurementlab.ndt.v7";

        public const int MinMessageSize = 1024;
        public const int MaxMessageSize = 16777216;
        public const int InitialMessageSize = 8192;

        /// <summary>
        /// Tries the keys in order and throws if none of them is present.
        /// </summary>
        public static Uri SelectUri(NdtServer server, IEnumerable<string> keys)
        {
            static string TrimAccessToken(string url)
            {
                var idx = url.IndexOf('?');

                return idx > 0
                    ? url.Substring(0, idx)
                    : url;
            }

            foreach (var key in keys)
            {
                if (server.Urls.TryGetValue(key, out string? url))
                {
                    return new Uri(TrimAccessToken(url));
                }
            }

            throw new SpeedtestException("No mathcing URL found");
        }
    }
}
