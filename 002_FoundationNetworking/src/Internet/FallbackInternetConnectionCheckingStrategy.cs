using JetBrains.Annotations;
using Foundation.Annotations;
using NLog;

namespace Foundation.Networking.Internet
{
    /// <summary>
    ///     Represents a primary strategy to check whether the computer is connected to the internet
    ///     and a fallback DNS probe `strategy` as described at
    ///     https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/internet-access-detection-enhance-better
    /// </summary>
    internal sealed class FallbackInternetConnectionCheckingStrategy :
        IInternetConnectionCheckingStrategy
    {
        [NotNull]
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The base connection checking strategy.
        /// </summary>
        [NotNull]
        private readonly IInternetConnectionCheckingStrategy _baseStrategy;

        /// <summary>
        /// The fallback connection checking strategy.
        /// </summary>
        [NotNull]
        private readonly IInternetConnectionCheckingStrategy _fallbackStrategy;

        public FallbackInternetConnectionCheckingStrategy(
            IInternetConnectionCheckingStrategy baseStrategy,
            DnsProbeInternetConnectionCheckingStrategy fallbackStrategy)
        {
            _baseStrategy = baseStrategy.NotNull(nameof(baseStrategy));
            _fallbackStrategy = fallbackStrategy.NotNull(nameof(fallbackStrategy));
        }

        /// <inheritdoc/>
        public bool IsConnectedToInternet
        {
            get
            {
                // The DNS probe runs only when the base reports offline, so an online result costs
                // a single check.
                bool connected = _baseStrategy.IsConnectedToInternet || _fallbackStrategy.IsConnectedToInternet;
                Logger.Trace<string, bool>("{0} is {1}", nameof(IsConnectedToInternet), connected);
                return connected;
            }
        }
    }
}
