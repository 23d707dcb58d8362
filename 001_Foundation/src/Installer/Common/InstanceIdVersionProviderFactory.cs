/*
 * Gives other assemblies the internal registry-backed provider as an IValueProvider<byte>, with a
 * new instance for each call.
 */
using Foundation.Annotations;
using Foundation.Common.Data;

namespace Foundation.Installer.Common
{
    public static class InstanceIdVersionProviderFactory
    {
        public static IValueProvider<byte> Create([NotNull] string subkeyName, [NotNull] string keyName)
        {
            return new InstanceIdVersionProvider(subkeyName, keyName);
        }
    }
}
