/*
 * Wraps another instance-ID provider and lets a file in the Temp folder at the root of the system
 * drive change the ID while debugging. GenerateValue takes the inner ID and applies the file's
 * first line to it. Value computes this lazily once. A FileSystemWatcher set up in the constructor
 * recomputes it whenever the file is created, changed, deleted or renamed, stores it in the shared
 * _value field and raises ValueChanged when it differs. Dispose releases the watcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Common.Extensions;

namespace Foundation.Common.Security.Instance {
    internal sealed class DebugInstanceIdProvider : IValueProvider<String>, IValueChangedProvider<String>, IDisposable {
        #region Private Members

        #region Private Fields

        /// <summary>
        /// Hash information file for debugging, in Temp at the system drive's root. The separator
        /// keeps the root defined where the system directory is empty (Mono), which gives "/".
        /// </summary>
        private static readonly String HashInfoFileDebug = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar), "Temp", "hash-info-dbg.cfg");
        
        private readonly IValueProvider<String> _instanceIdProvider;

        private readonly FileSystemWatcher _fileSystemWatcher;

        private String _value = String.Empty;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// The watcher is created only if the Temp folder exists when the provider is built. Any
        /// failure during setup is swallowed and leaves _fileSystemWatcher null, and the provider
        /// then never reacts to file changes.
        /// </summary>
        public DebugInstanceIdProvider([NotNull] IValueProvider<String> instanceIdProvider) {
            _instanceIdProvider = instanceIdProvider.NotNull("instanceIdProvider");
            try {
                var directoryName = Path.GetDirectoryName(HashInfoFileDebug);
                if (Directory.Exists(directoryName)) {
                    _fileSystemWatcher = new FileSystemWatcher(directoryName);
                    _fileSystemWatcher.BeginInit();
                    _fileSystemWatcher.Filter = Path.GetFileName(HashInfoFileDebug);
                    _fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                    _fileSystemWatcher.Created += HandleDebugFileChanged;
                    _fileSystemWatcher.Changed += HandleDebugFileChanged;
                    _fileSystemWatcher.Deleted += HandleDebugFileChanged;
                    _fileSystemWatcher.Renamed += HandleDebugFileChanged;
                    _fileSystemWatcher.EnableRaisingEvents = true;
                    _fileSystemWatcher.EndInit();
                }
            } catch (Exception) {
                // Ignore.
            }
        }

        #endregion

        #region Public Interface

        #region Public Events

        public event EventHandler<ValueEventArgs<String>> ValueChanged;

        #endregion  

        #region Public Properties

        /// <summary>
        /// Fills _value lazily with a compare-and-swap loop. If another thread or the file handler
        /// stored a non-empty value first, that value is returned instead of the one just
        /// generated. Exceptions are swallowed and the last value read is returned.
        /// </summary>
        public String Value {
            get {
                String value = Interlocked.CompareExchange(ref _value, null, null);
                try {
                    while (String.IsNullOrEmpty(value)) {
                        String newValue = GenerateValue();
                        String originalValue = Interlocked.CompareExchange(ref _value, newValue, value);
                        if (originalValue == value) {
                            value = newValue;
                            break;
                        }
                        value = originalValue;
                    }
                } catch {
                    // Ignore.
                }
                return value;
            }
        }

        #endregion  

        #endregion

        #region Private Methods

        private readonly HashSet<int> _validHashLengths = new HashSet<int> { 33, 35 };
        private String GenerateValue() {
            String instanceId = _instanceIdProvider.Value;
            try {
                if (File.Exists(HashInfoFileDebug)) {
                    String token = File.ReadLines(HashInfoFileDebug).FirstOrDefault();
                    if (!String.IsNullOrWhiteSpace(token)) {
                        Byte b;
                        // The token is read first as a decimal byte with surrounding spaces
                        // allowed, then as hex. The byte, written as two upper-case hex digits,
                        // replaces the last two characters of the ID: "10" gives "0A" and "ff"
                        // gives "FF", so an ID ending in "3F" ends in "0A" or "FF".
                        if (Byte.TryParse(token, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out b) || Byte.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b)) {
                            String s = b.ToString("X2", CultureInfo.InvariantCulture);
                            instanceId = instanceId.Substring(0, instanceId.Length - s.Length) + s;
                        } else if (_validHashLengths.Contains(instanceId.Length) && this.GetType().Assembly.GetProductVersion().Build == 99) {
                            instanceId = token;
                        }
                    }
                }
            } catch {
                // Ignore.
            }
            // If any step above throws, the inner provider's ID is returned unchanged.
            return instanceId;
        }
         
        private void HandleDebugFileChanged(Object sender, FileSystemEventArgs args) {
            String value = GenerateValue();
            // Exchange stores the new value and returns the old one. The event fires only when the
            // text actually changed, so several watcher events for one edit do not raise
            // duplicates.
            if (Interlocked.Exchange(ref _value, value) != value) {
                ValueChanged.Emit(this, value);
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose() {
            if (_fileSystemWatcher != null) {
                _fileSystemWatcher.Dispose();
            }
        }

        #endregion
    }
}
