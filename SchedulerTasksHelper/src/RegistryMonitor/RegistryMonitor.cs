using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using NLog;

namespace RegistryMonitor
{
    /// <summary>
    /// Watches one key and everything below it, and raises RegChanged when a subkey is added or
    /// deleted or a value is added, changed or deleted. The key is read about once a second on a
    /// background thread, since Mono's registry gives no change notification. A key that does not
    /// exist yet counts as empty. No RegChanged comes after Dispose.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        private static readonly Logger Log = LogManager.GetLogger("schedulerLog");
        private const int POLL_INTERVAL_MS = 1000;

        private readonly RegistryHive _hive;
        private readonly string _subKey;
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private Thread _thread;

        public event EventHandler RegChanged;

        public RegistryMonitor(RegistryHive hive, string subKey)
        {
            _hive = hive;
            _subKey = subKey;
        }

        /// <summary>
        /// The first reading is taken here, so every change after Start is reported.
        /// </summary>
        public void Start()
        {
            if (_thread != null)
            {
                return;
            }
            Dictionary<string, string> reading = ReadKey();
            _thread = new Thread(() => Poll(reading));
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Dispose()
        {
            _stopEvent.Set();
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
        }

        private void Poll(Dictionary<string, string> last)
        {
            while (!_stopEvent.WaitOne(POLL_INTERVAL_MS))
            {
                Dictionary<string, string> current = ReadKey();
                RegChangeNotifyFilter changes = 0;
                foreach (var entry in current.Where(e => !last.ContainsKey(e.Key) || last[e.Key] != e.Value)
                    .Concat(last.Where(e => !current.ContainsKey(e.Key))))
                {
                    changes |= entry.Value == null ? RegChangeNotifyFilter.Key : RegChangeNotifyFilter.Value;
                }
                last = current;
                EventHandler handler = RegChanged;
                if (changes != 0 && handler != null && !_stopEvent.WaitOne(0))
                {
                    Log.Debug("RegistryMonitor {0} changed: {1}", _subKey, changes);
                    handler(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Every subkey below the key, by its path with a null entry, and every value, by its key
        /// path and name with its kind and data.
        /// </summary>
        private Dictionary<string, string> ReadKey()
        {
            var reading = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(_hive,
                    System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (RegistryKey key = baseKey.OpenSubKey(_subKey))
                {
                    ReadKey(key, "", reading);
                }
            }
            catch (Exception ex)
            {
                Log.Error("RegistryMonitor read Error. keyPath: " + _subKey + " - Details " + ex.Message);
            }
            return reading;
        }

        private static void ReadKey(RegistryKey key, string path, Dictionary<string, string> reading)
        {
            if (key == null)
            {
                return;
            }
            foreach (string name in key.GetValueNames())
            {
                object value = key.GetValue(name);
                Array array = value as Array;
                reading[path + "\0" + name] = key.GetValueKind(name) + ":" +
                    (array != null ? string.Join(",", array.Cast<object>()) : Convert.ToString(value));
            }
            foreach (string subKeyName in key.GetSubKeyNames())
            {
                reading[path + "\\" + subKeyName] = null;
                using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                {
                    ReadKey(subKey, path + "\\" + subKeyName, reading);
                }
            }
        }
    }
}
