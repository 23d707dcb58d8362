/*
 * Composition module that publishes the notification server host as a value provider and registers
 * the open generic notification service, so each requested INotificationChannelService<T> resolves
 * to NotificationChannelService<T>.
 */
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Common.Debugging;
using Foundation.Composition;
using JetBrains.Annotations;

namespace Foundation.NotificationChannel {
  public sealed class NotificationChannelModule : ICompositionModule {
    private const string NotificationServer = "100.64.250.1";
    private readonly IValueProviderRegistrar _valueProviderRegistrar;

    public NotificationChannelModule(IValueProviderRegistrar valueProviderRegistrar) {
      Check.NotNull(valueProviderRegistrar, nameof(valueProviderRegistrar));

      _valueProviderRegistrar = valueProviderRegistrar;
    }

    public void Register([NotNull] ICompositionRegistrar registrar) {
      registrar = Check.NotNull(registrar, nameof(registrar));

      // Publishes the server address under "HostProvider", the fixed one unless the quirk
      // notification-channel/host names another. NotificationChannelService reads that key to build
      // its endpoint.
      _valueProviderRegistrar.Register<string>("HostProvider", ValueProvider.Create(Quirks.Instance["notification-channel"].Get<string>("host").Value ?? NotificationServer));
      
      // Registered as an open generic singleton, so each closed message type gets its own service
      // instance and, with it, its own IsTrafficDiverted handling.
      registrar.RegisterSingleton(
          typeof(INotificationChannelService<>),
          typeof(NotificationChannelService<>));
    }
  }
}
