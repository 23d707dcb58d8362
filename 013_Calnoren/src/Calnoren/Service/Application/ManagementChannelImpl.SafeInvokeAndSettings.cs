/*
 * Builds this service's product identity, wires incoming notifications to the events broadcaster,
 * and exposes the general, network, advanced and user settings. Every public operation here except
 * ResetOptin goes through a SafeInvoke or SafeInvokeAsync wrapper. The wrapper runs the work and
 * logs any exception under the calling member's name. It then throws a
 * FaultException<GenericOperationFault> carrying the innermost exception's message, so callers of
 * the channel see one fault shape whatever failed. The settings methods only read or assign values
 * held in fields set up elsewhere in the class.
 */
namespace Calnoren.Service.Application
{
    using ServiceHost.Product;
    using System;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Foundation.Backend;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Debugging;
    using Foundation.Common.Extensions;
    using Foundation.Common.Security.Instance;
    using Foundation.Sdk;
    using Foundation.NotificationChannel;
    using Foundation.Premium;
    using Foundation.Common.Data.Persistence;
    using Foundation.Rpc;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Rpc.Imc;
    using Calnoren.Common.Rpc.Promotions;
    using Calnoren.Common.Wcf;
    using Calnoren.Service.Common;
    using Foundation.Composition;
    using Calnoren.Service.Configuration;
    using Calnoren.Service.Management;
    using JetBrains.Annotations;
    using NLog;

    public partial class ManagementChannelImpl
        : IManagementChannel,
            IDisposable,
            IAsyncDisposable
    {
        /// <summary>
        /// Returns the IANA name of the machine's local time zone, or an empty string when the
        /// Windows ID has no IANA equivalent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetTimeZone()
        {
            var timeZoneInfo = TimeZoneInfo.Local;

            string ianaTimeZone;
            // TZConvert maps the Windows zone ID to its IANA name, for example "Pacific Standard
            // Time" to "America/Los_Angeles".
            if(TimeZoneConverter.TZConvert.TryWindowsToIana(timeZoneInfo.Id, out ianaTimeZone))
            {
                return ianaTimeZone;
            }

            // An unmapped zone is only logged as a warning and does not throw, so callers must
            // treat an empty string as an unknown zone.
            Logger.Warn(CultureInfo.InvariantCulture, "Unable to map IanaTimeZone from Windows timezone \"{0}\".", timeZoneInfo.Id);
            
            return string.Empty;
        }

        /// <summary>
        /// Describes the running product from values in the system data container. The ClientTag
        /// valuable defaults to an empty string when nothing is stored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IProductInstance CreateProductInstance(IDataContainer systemDataContainer)
        {
            var clientTag = systemDataContainer.CreateValuable<string>("ClientTag", string.Empty);
            // The same client-tag provider feeds both Tag and, through CreateChannelProvider,
            // Channel, so the channel is always derived from the stored tag.
            var channel = CreateChannelProvider(clientTag);
            // Display name, release and version are all taken from this class's own assembly, so
            // they follow whatever that assembly declares.
            var assembly = typeof(ManagementChannelImpl).Assembly;
            // MainModule may be null, and the image name then falls back to an empty string. The
            // device hash uses the V3 instance-id scheme with a version provider built from the
            // same container. The service-discovery channel is a fixed empty value.
            return new NativeProductInstance()
            {
                FullImageName = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty,
                DisplayName = assembly.GetProductName(),
                PrimaryCanonicalName = "calnoren",
                AlternativeCanonicalNames = ImmutableArray.Create("calnoren", "calvelix-windows-app"),
                Brand = "calnoren",
                DeviceHash = InstanceIdFactory.CreateValueProvider(
                    InstanceIds.V3,
                    InstanceIdVersionFactory.CreateVersionProvider(systemDataContainer),
                    true),
                PackageId = "win32nt",
                Tag = clientTag,
                Channel = channel,
                ServiceDiscoveryChannel = ValueProvider.Create(string.Empty),
                Release = assembly.GetProductRelease(),
                Version = assembly.GetProductVersion(),
            };
        }

        /// <summary>
        /// Produces the channel value provider from a client-tag provider, letting a quirk setting
        /// be combined with it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IValueProvider<string> CreateChannelProvider(IValueProvider<string> clientTagProvider)
        {
            // The tag is projected through ClientTagToServiceTag, so the channel is computed from
            // the provider rather than from a copied string.
            IValueProvider<string> channelVariantValueProvider = clientTagProvider.Project(TracingIdFactory.ClientTagToServiceTag);
            var quirkValueProvider = Quirks.Instance.Get<string>(Quirk.ManagementChannelVariant);
            // The quirk provider is passed to Coalesce ahead of the projected tag.
            return ValueProvider.Coalesce(quirkValueProvider, channelVariantValueProvider);
        }

        /// <summary>
        /// Clears the quick-locations setting on the first run after an update, but only for users
        /// who are not premium.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryMigrateQuickLocations()
        {
            // Both conditions are needed. A premium user's list, or any run that is not the first
            // after an update, leaves the stored value untouched. This depends on _userStatus
            // already being set when the method runs.
            if(FirstRunService.IsFirstUpdate && !_userStatus.IsPremium)
            {
                // Overwrites the stored value with the literal text "[]" rather than removing it.
                _quickLocations.Value = "[]";
            }
        }

        /// <summary>
        /// Returns the active promotions as an array, turning any failure into a fault.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<Promotion[]> GetPromotions()
        {
            // ToArray runs inside the wrapper, so an error raised while the result is being
            // enumerated is also caught, logged and reported as a fault, not only an error from
            // the service call itself.
            return await SafeInvokeAsync(
                async () => (await _promotionsService.GetActivePromotionsAsync()).ToArray());
        }


        /// <summary>
        /// Subscribes to the marketing-message and general notification services taken from the
        /// registry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeNotificationChannel(IServiceRegistry serviceRegistry)
        {
            var imcService = serviceRegistry.GetInstance<INotificationChannelService<MarketingMessage>>();
            var mainService = serviceRegistry.GetInstance<INotificationChannelService<NotificationMetadata>>();

            // Each call adds another handler. Calling this twice would forward every notification
            // to the broadcaster twice.
            imcService.NotificationReceived += HandleMarketingNotificationReceived;
            mainService.NotificationReceived += HandleNotificationReceived;
        }


        /// <summary>
        /// Forwards only the notification payload to the broadcaster; the sender is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleNotificationReceived([NotNull]object sender, ValueEventArgs<NotificationMetadata> args)
        {
            _eventsBroadcaster.OnNotification(args.Value);
        }

        /// <summary>
        /// Same forwarding as HandleNotificationReceived, for marketing messages.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleMarketingNotificationReceived([NotNull]object sender, ValueEventArgs<MarketingMessage> args)
        {
            _eventsBroadcaster.OnMarketingMessage(args.Value);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<double> GetServerLoad()
        {
            return await SafeInvokeAsync(
                async () =>
                {
                    await Task.Run(() => {});
                    return 0.0;
                });
        }


        /// <summary>
        /// Core asynchronous wrapper for operations that return a value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TResult>(
            Func<Task<TResult>> action,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                // Awaiting inside the try catches both an exception thrown synchronously by the
                // delegate and one stored in a faulted task.
                return await action();
            }
            catch(Exception ex)
            {
                // CallerMemberName fills caller with the public method that called the wrapper. A
                // call from inside GetPromotions's lambda still logs and reports as
                // "GetPromotions".
                Logger.Error(ex, "Operation {0} failed.", caller);

                // GetBaseException walks InnerException to the innermost exception. For example,
                // an AggregateException wrapping an IOException "disk full" yields just "disk
                // full". The outer exception types and stack are kept only in the log entry.
                var message = ex.GetBaseException().Message;
                // Callers never see the original exception type, only the fault built from the
                // operation name and this message.
                throw CreateFaultException(caller, message);
            }
        }

        /// <summary>
        /// Overloads with explicit arguments pass the values to the delegate, so a caller can use a
        /// non-capturing lambda. Catch, log and fault behaviour match the single-delegate version.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TResult>(
            Func<TArg1, Task<TResult>> action,
            TArg1 arg1,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                return await action(arg1);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TArg2, TResult>(
            Func<TArg1, TArg2, Task<TResult>> action,
            TArg1 arg1,
            TArg2 arg2,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                return await action(arg1, arg2);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TArg2, TArg3, TResult>(
            Func<TArg1, TArg2, TArg3, Task<TResult>> action,
            TArg1 arg1,
            TArg2 arg2,
            TArg3 arg3,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                return await action(arg1, arg2, arg3);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        /// <summary>
        /// Version for asynchronous operations with no result. A completed task means success, and
        /// any failure surfaces as the same fault.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync(
            Func<Task> action,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                await action();
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1>(
            Func<TArg1, Task> action,
            TArg1 arg1,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                await action(arg1);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1, TArg2>(
            Func<TArg1, TArg2, Task> action,
            TArg1 arg1,
            TArg2 arg2,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                await action(arg1, arg2);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        // Like the overloads above, logging a failure at the level given rather than as an error.
        private static Task<TResult> SafeInvokeAsync<TResult>(Func<Task<TResult>> action, ExceptionLogLevel logLevel, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // Forwards unchanged; all level-aware overloads share InvokeLoggedAsync.
            return InvokeLoggedAsync(action, logLevel, caller);
        }

        private static Task SafeInvokeAsync<TArg1>(Func<TArg1, Task> action, TArg1 arg1, ExceptionLogLevel logLevel, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // The void action is adapted to a Task<bool> returning true, so one generic helper
            // covers both shapes. The true result is never read; the caller receives it typed as a
            // plain Task.
            return InvokeLoggedAsync(async () => { await action(arg1); return true; }, logLevel, caller);
        }

        private static Task SafeInvokeAsync<TArg1, TArg2>(Func<TArg1, TArg2, Task> action, TArg1 arg1, TArg2 arg2, ExceptionLogLevel logLevel, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            return InvokeLoggedAsync(async () => { await action(arg1, arg2); return true; }, logLevel, caller);
        }

        /// <summary>
        /// Shared body of the level-aware overloads. The fault thrown is the same as elsewhere;
        /// only the log level differs.
        /// </summary>
        private static async Task<TResult> InvokeLoggedAsync<TResult>(Func<Task<TResult>> action, ExceptionLogLevel logLevel, string caller)
        {
            try
            {
                return await action();
            }
            catch(Exception ex)
            {
                // Only ExceptionLogLevel.Debug logs at debug. Every other value, including any
                // added later to the enum, logs as an error.
                Logger.Log(logLevel == ExceptionLogLevel.Debug ? NLog.LogLevel.Debug : NLog.LogLevel.Error, ex, "Operation {0} failed.", caller);
                throw CreateFaultException(caller, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Three-argument version for asynchronous operations with no result, with the same catch,
        /// log and fault behaviour.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1, TArg2, TArg3>(
            Func<TArg1, TArg2, TArg3, Task> action,
            TArg1 arg1,
            TArg2 arg2,
            TArg3 arg3,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                await action(arg1, arg2, arg3);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        /// <summary>
        /// Synchronous counterpart of SafeInvokeAsync. Only exceptions thrown while the delegate
        /// runs are caught, so a task returned through TResult is not observed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TResult>(
            Func<TResult> action,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                return action();
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        /// <summary>
        /// Argument-passing overloads mirror the asynchronous ones: arguments go straight to the
        /// delegate, and the fault handling is identical.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TResult>(
            Func<TArg1, TResult> action,
            TArg1 arg1,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                return action(arg1);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TArg2, TResult>(
            Func<TArg1, TArg2, TResult> action,
            TArg1 arg1,
            TArg2 arg2,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                return action(arg1, arg2);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TArg2, TArg3, TResult>(
            Func<TArg1, TArg2, TArg3, TResult> action,
            TArg1 arg1,
            TArg2 arg2,
            TArg3 arg3,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                return action(arg1, arg2, arg3);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        /// <summary>
        /// Version for synchronous work with no result. Settings setters and
        /// UpdateAdvancedConfiguration use it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke(
            Action action,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                action();
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1>(
            Action<TArg1> action,
            TArg1 arg1,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                action(arg1);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1, TArg2>(
            Action<TArg1, TArg2> action,
            TArg1 arg1,
            TArg2 arg2,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                action(arg1, arg2);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1, TArg2, TArg3>(
            Action<TArg1, TArg2, TArg3> action,
            TArg1 arg1,
            TArg2 arg2,
            TArg3 arg3,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            try
            {
                action(arg1, arg2, arg3);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Operation {0} failed.", caller);

                var message = ex.GetBaseException().Message;
                throw CreateFaultException(caller, message);
            }
        }
        
        /// <summary>
        /// Returns rather than throws the exception, so each wrapper's own throw statement stays
        /// the throw site.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static FaultException<GenericOperationFault> CreateFaultException(string operation, string problem)
        {
            var fault = new GenericOperationFault { Operation = operation, Message = problem };
            // The fault's ToString() becomes the exception's reason text. The operation name and
            // message also travel as structured fault detail.
            return new FaultException<GenericOperationFault>(fault, fault.ToString());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GeneralSettingsData GetGeneralSettings()
        {
            // Reads the current value of the general-settings field. A failure in the getter
            // reaches the caller as a fault named GetGeneralSettings.
            return SafeInvoke<GeneralSettingsData>(
                () => _generalSettings.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGeneralSettings(GeneralSettingsData settings)
        {

            // Assigns the given object as is, with no null check here. Whatever the valuable does
            // with null decides the outcome.
            SafeInvoke(
                () => _generalSettings.Value = settings);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkSettingsData GetNetworkSettings()
        {
            // Same pattern as GetGeneralSettings, for the network-settings field.
            return SafeInvoke<NetworkSettingsData>(
                () => _networkSettings.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNetworkSettings(NetworkSettingsData settings)
        {

            // Same pattern as SetGeneralSettings. Any exception from the assignment becomes a
            // fault named SetNetworkSettings.
            SafeInvoke(
                () => _networkSettings.Value = settings);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigurablePropertyMetadata[] GetAdvancedConfiguration()
        {
            // The metadata array comes straight from GetSensitiveProperties, which runs inside the
            // wrapper.
            return SafeInvoke<ConfigurablePropertyMetadata[]>(
                () => GetSensitiveProperties());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAdvancedConfiguration(ConfigurablePropertyMetadata[] properties)
        {
            // Properties are applied one at a time, in array order. If one fails, those before it
            // stay applied, the rest are skipped, and the whole call reports a single fault. A
            // null array also ends as a fault, because the foreach throws.
            SafeInvoke(
                () =>
                {
                    // The scopes are the types GetAdvancedConfiguration named.
                    foreach (var property in properties)
                    {
                        // The scope string is looked up in _typeCache to find the type whose
                        // property is set. A scope that lookup does not resolve stops the loop at
                        // that entry.
                        _configurationManager.SetPropertyValue(_typeCache[property.Scope], property.Name, property.Value);
                    }
                });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public KeyedValueMetadata[] QueryUserSettings(Guid[] keys)
        {
            // The keys go unchanged to the user settings manager, and its result is returned as
            // is.
            return SafeInvoke<KeyedValueMetadata[]>(
                () => _userSettingsManager.Query(keys));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUserSettings(KeyedValueMetadata[] settings)
        {
            // The whole array is handed over in one call, so how partial failures are handled is
            // left to the user settings manager.
            SafeInvoke(
                () => _userSettingsManager.Update(settings));
        }


        /// <summary>
        /// Sets the skip-post-install opt-in flag to false when that setting exists; otherwise it
        /// does nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetOptin()
        {
            IValuable<Bool> valuable;
            // TryGetValuable returns false when no valuable is present, and no value is written
            // then. The method is not wrapped in SafeInvoke, so any exception reaches the caller
            // as raised rather than as a GenericOperationFault.
            if(_skipPostInstallOptIn.TryGetValuable(out valuable))
            {
                valuable.Value = false;
            }
        }
    }
}
