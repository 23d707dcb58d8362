/*
 * Reads a byte from a named value under a subkey of the 32-bit view of the local machine registry
 * and keeps it within 1 to 4. The registry is read again on each access of Value. No registry or
 * conversion error reaches the caller; the default is used instead.
 */
using Foundation.Annotations;
using Foundation.Common.Data;
using Microsoft.Win32;
using System;
using System.Globalization;

namespace Foundation.Installer.Common
{
    internal class InstanceIdVersionProvider : IValueProvider<byte>
    {
        public InstanceIdVersionProvider([NotNull] string subkeyName, [NotNull] string keyName)
        {
            SubkeyName = Check.NotNull(subkeyName, nameof(subkeyName));
            KeyName = Check.NotNull(keyName, nameof(keyName));
        }

        public byte Value
        {
            get
            {
                // Stays 4 when the subkey is missing or when opening, reading or converting
                // throws. For example, a stored 300 overflows the byte conversion and 4 is
                // returned.
                var value = (byte)4;
                try
                {
                    using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    using var updateInfo = local.OpenSubKey(SubkeyName);
                    if (updateInfo != null)
                    {
                        // A subkey without the named value gives 1.
                        value = Convert.ToByte(updateInfo.GetValue(KeyName, (byte)1), CultureInfo.InvariantCulture);
                    }
                }
                catch
                {
                }
                // Clamps a stored 0 up to 1 and a stored 7 down to 4.
                if (value < 1)
                {
                    value = 1;
                }
                else if (value > 4)
                {
                    value = 4;
                }
                return value;
            }
        }

        private string SubkeyName { get; }

        private string KeyName { get; }
    }
}
