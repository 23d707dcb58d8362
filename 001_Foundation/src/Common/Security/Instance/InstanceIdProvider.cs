using System;
using System.Security.Cryptography;
using System.Text;
using Foundation.Annotations;
using Foundation.Common.Data;
using Microsoft.Win32;

namespace Foundation.Common.Security.Instance {
    /// <summary>
    /// The device's instance id: the prefix, then the upper-case hex MD5 of the id version and the
    /// machine's identity (the OS installation's machine GUID, or the machine name where there is
    /// none). The id is computed once.
    /// </summary>
    internal sealed class InstanceIdProvider : IValueProvider<String> {
        private const String MachineGuidKey = @"SOFTWARE\Microsoft\Cryptography";

        private readonly Lazy<String> _value;

        public InstanceIdProvider([NotNull] IValueProvider<Byte> versionProvider, String prefix) {
            Check.NotNull(versionProvider, nameof(versionProvider));
            _value = new Lazy<String>(() => Generate(versionProvider.Value, prefix ?? String.Empty));
        }

        public String Value => _value.Value;

        private static String Generate(Byte version, String prefix) {
            Byte[] hash;
            using (var md5 = MD5.Create()) {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(version + ":" + ReadMachineIdentity()));
            }
            var builder = new StringBuilder(prefix, prefix.Length + hash.Length * 2);
            foreach (var b in hash) {
                builder.Append(b.ToString("X2"));
            }
            return builder.ToString();
        }

        private static String ReadMachineIdentity() {
            try {
                using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = local.OpenSubKey(MachineGuidKey);
                if (key?.GetValue("MachineGuid") is String guid && guid.Length > 0) {
                    return guid;
                }
            } catch {
                // The machine name below is the fallback.
            }
            return Environment.MachineName;
        }
    }
}
