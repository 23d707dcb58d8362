/*
 * Asks the Network List Manager COM object whether the machine has internet connectivity. The
 * query is tried up to three times when the COM call throws. A COMException or
 * InvalidCastException is logged and the loop tries again; if every attempt throws, the property
 * returns false instead of an exception. The COM object is created once in the constructor and
 * released in Dispose.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Foundation.Annotations;
using JetBrains.Annotations;
using NETWORKLIST;
using NLog;

namespace Foundation.Networking.Internet
{
    /// <summary>
    ///     Checks internet connectivity by querying the Network Location Awareness service.
    /// </summary>
    internal sealed class NetworkAwarenessServiceInternetConnectionCheckingStrategy :
        IInternetConnectionCheckingStrategy, IDisposable
    {
        [NotNull]
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This is the total number of attempts, not extra retries: 3 means at most three calls to
        /// the COM object.
        /// </summary>
        private const int RetryCount = 3;

        [NotNull]
        private readonly INetworkListManager _networkListManager;

        public NetworkAwarenessServiceInternetConnectionCheckingStrategy()
        {
            _networkListManager = new NetworkListManagerClass();
        }

        /// <inheritdoc/>
        public bool IsConnectedToInternet
        {
            get
            {
                for (int i = 0; i < RetryCount; i++)
                {
                    try
                    {
                        // The first call that does not throw returns at once, whether it gives
                        // true or false; only an exception leads to another attempt.
                        return _networkListManager.IsConnectedToInternet;
                    }
                    catch (COMException ex)
                    {
                        // Sometimes this COM interop fails.
                        // A retry will cure that issue
                        Logger.Error(ex);
                    }
                    catch (InvalidCastException ex)
                    {
                        // The property name in the message sets registration failures apart from
                        // the COM errors logged above.
                        Logger.Error(
                            ex,
                            CultureInfo.InvariantCulture,
                            "{0}: COM registration failure.",
                            nameof(IsConnectedToInternet));
                    }
                }

                return false;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Only a runtime-callable wrapper is released; if the field holds a plain managed
            // object, nothing happens.
            if (Marshal.IsComObject(_networkListManager)) Marshal.ReleaseComObject(_networkListManager);
        }
    }
}
