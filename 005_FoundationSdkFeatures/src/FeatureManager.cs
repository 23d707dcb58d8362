using System;
using System.Collections.Generic;
using System.Linq;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Debugging;
using Foundation.Composition;
using Foundation.Sdk.Features.Fluent;
using Foundation.Sdk.Features.Toggling;

namespace Foundation.Sdk.Features.Toggling
{
    /// <summary>Starts a toggle: FeatureToggle.Enable(key).When(condition).</summary>
    public static class FeatureToggle
    {
        public static IFeatureToggleBuilder Enable([NotNull] FeatureKey featureKey) => new Builder(Check.NotNull(featureKey, nameof(featureKey)));

        private sealed class Builder : IFeatureToggleBuilder, IFeatureToggle
        {
            public Builder(FeatureKey featureKey)
            {
                FeatureKey = featureKey;
            }

            public FeatureKey FeatureKey { get; }

            public IFeatureCondition Condition { get; private set; }

            public IFeatureToggle When(FeatureAvailability availability)
            {
                Condition = Check.NotNull(availability, nameof(availability)).Condition;
                return this;
            }
        }
    }

    /// <summary>The conditions a toggle is enabled under.</summary>
    public static class ConditionFactory
    {
        public static FeatureAvailability Always() => new FeatureAvailability(new AlwaysCondition());

        public static FeatureAvailability FeatureAvailable([NotNull] FeatureKey featureKey) => new FeatureAvailability(new FeatureAvailableCondition(Check.NotNull(featureKey, nameof(featureKey))));

        public static FeatureAvailability QuirkIsTrue([NotNull] string key) => new FeatureAvailability(new QuirkIsTrueCondition(Check.NotEmpty(key, nameof(key))));

        /// <summary>The value under HKLM\subkey is a true number or text.</summary>
        public static FeatureAvailability RegistryKeyIsTrue([NotNull] string subkey, [NotNull] string valueName) => new FeatureAvailability(new RegistryKeyIsTrueCondition(subkey, valueName));

        public static FeatureAvailability ChannelIs([NotNull] string channel) => new FeatureAvailability(new ChannelIsCondition(Check.NotNull(channel, nameof(channel))));
    }

    public sealed class AlwaysCondition : IFeatureCondition
    {
    }

    public sealed class FeatureAvailableCondition : IFeatureCondition
    {
        public FeatureAvailableCondition(FeatureKey featureKey)
        {
            FeatureKey = featureKey;
        }

        public FeatureKey FeatureKey { get; }
    }

    public sealed class QuirkIsTrueCondition : IFeatureCondition
    {
        public QuirkIsTrueCondition(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public sealed class RegistryKeyIsTrueCondition : IFeatureCondition
    {
        public RegistryKeyIsTrueCondition(string subkey, string valueName)
        {
            Subkey = subkey;
            ValueName = valueName;
        }

        public string Subkey { get; }

        public string ValueName { get; }
    }

    /// <summary>Holds when the product's channel is the one named; its resolver is the product's.</summary>
    public sealed class ChannelIsCondition : IFeatureCondition
    {
        public ChannelIsCondition(string channel)
        {
            Channel = channel;
        }

        public string Channel { get; }
    }

    /// <summary>Resolves the conditions that need nothing but themselves, the quirks and the registry.</summary>
    internal sealed class CommonConditionResolver : IFeatureConditionResolver
    {
        public bool CanProcess(IFeatureCondition condition) => condition is AlwaysCondition || condition is QuirkIsTrueCondition || condition is RegistryKeyIsTrueCondition;

        public bool Resolve(IFeatureCondition condition)
        {
            switch (condition)
            {
                case AlwaysCondition _:
                    return true;
                case QuirkIsTrueCondition quirk:
                    return Quirks.Instance.Get<Bool>(quirk.Key).Value ?? false;
                case RegistryKeyIsTrueCondition registry:
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registry.Subkey))
                    {
                        var value = key?.GetValue(registry.ValueName);
                        return value is int number ? number != 0 : value is string text && (text == "1" || bool.TryParse(text, out var flag) && flag);
                    }
                default:
                    throw new ArgumentException($"{condition} is not a common condition.", nameof(condition));
            }
        }
    }
}

namespace Foundation.Sdk.Features
{
    /// <summary>
    /// A feature is enabled when a toggle of the catalogs enables it and its condition holds; a
    /// feature no toggle names is disabled. FeatureChanged is raised when a resolver's conditions change.
    /// </summary>
    internal sealed class FeatureManager : IFeatureManager, IFeatureExistence, IDisposable
    {
        private readonly IFeatureToggle[] _toggles;
        private readonly IFeatureConditionResolver[] _resolvers;

        public FeatureManager(IEnumerable<IFeatureToggleCatalog> catalogs, IEnumerable<IFeatureConditionResolver> resolvers)
        {
            _toggles = catalogs.SelectMany(x => x.GetFeatureToggles()).ToArray();
            _resolvers = resolvers.Concat(new IFeatureConditionResolver[] {new CommonConditionResolver()}).ToArray();
            foreach (var notifier in _resolvers.OfType<INotifyFeatureConditionsChanged>())
            {
                notifier.ConditionsChanged += OnConditionsChanged;
            }
        }

        public event EventHandler<FeatureChangedEventArgs> FeatureChanged;

        public bool IsFeatureExist(FeatureKey featureKey) => _toggles.Any(x => x.FeatureKey.Equals(featureKey));

        public bool IsFeatureEnabled(FeatureKey featureKey)
        {
            Check.NotNull(featureKey, nameof(featureKey));
            return _toggles.Where(x => x.FeatureKey.Equals(featureKey)).Any(x => x.Condition == null || Resolve(x.Condition));
        }

        public void Dispose()
        {
            foreach (var notifier in _resolvers.OfType<INotifyFeatureConditionsChanged>())
            {
                notifier.ConditionsChanged -= OnConditionsChanged;
            }
        }

        private bool Resolve(IFeatureCondition condition)
        {
            switch (condition)
            {
                case NotCondition not:
                    return !Resolve(not.Operand);
                case AndCondition and:
                    return Resolve(and.Left) && Resolve(and.Right);
                case FeatureAvailableCondition available:
                    return IsFeatureEnabled(available.FeatureKey);
                default:
                    var resolver = _resolvers.FirstOrDefault(x => x.CanProcess(condition)) ??
                                   throw new NotSupportedException($"No resolver processes the condition {condition.GetType().Name}.");
                    return resolver.Resolve(condition);
            }
        }

        private void OnConditionsChanged(object sender, EventArgs e) => FeatureChanged?.Invoke(this, new FeatureChangedEventArgs());
    }

    /// <summary>The feature manager over the toggle catalogs and condition resolvers registered in the container.</summary>
    public sealed class FeaturesModule : ICompositionModule
    {
        public void Register([NotNull] ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));
            registrar.RegisterSingleton(new[] {typeof(IFeatureManager), typeof(IFeatureExistence)}, typeof(FeatureManager));
        }
    }
}
