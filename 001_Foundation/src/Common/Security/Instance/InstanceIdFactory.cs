/*
 * Builds an instance-ID provider from a prefix and a version provider. When debug is true it wraps
 * that provider in DebugInstanceIdProvider, so a debug file can change the ID.
 */
using System;
using Foundation.Annotations;
using Foundation.Common.Data;

namespace Foundation.Common.Security.Instance {
    public static class InstanceIdFactory {
        #region Public Interface

        #region Factory Methods

        public static IValueProvider<String> CreateValueProvider(String prefix, [NotNull] IValueProvider<Byte> versionProvider, Boolean debug) {
            IValueProvider<String> instanceIdProvider = new InstanceIdProvider(versionProvider, prefix);
            if (debug) {
                instanceIdProvider = new DebugInstanceIdProvider(instanceIdProvider);
            }
            return instanceIdProvider;
        }

        #endregion

        #endregion
    }

}
