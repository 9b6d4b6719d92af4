// Stand-in for the registry monitor, which waits on the Windows registry's change notification:
// this one polls the named key's values and raises RegChanged when they change.
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace RegistryUtils
{
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8
    }

    public class RegistryMonitor
    {
        private const int pollIntervalInMS = 500;
        private readonly string keyName;
        private Timer timer;
        private string values;

        /// <summary>
        /// The key's full name, such as "HKEY_CURRENT_USER\Software\...".
        /// </summary>
        public RegistryMonitor(string keyName)
        {
            this.keyName = keyName;
        }

        public event EventHandler RegChanged;

        /// <summary>
        /// This stub never reads the filter: it compares only value names and values. The registry
        /// monitor class hands the filter to the Windows change notification.
        /// </summary>
        public RegChangeNotifyFilter RegChangeNotifyFilter { get; set; }

        public bool IsMonitoring
        {
            get { return timer != null; }
        }

        public void Start()
        {
            values = ReadValues();
            timer = new Timer(Poll, null, pollIntervalInMS, pollIntervalInMS);
        }

        public void Stop()
        {
            if (timer != null) timer.Dispose();
            timer = null;
        }

        private void Poll(object state)
        {
            string now = ReadValues();
            if (now == values) return;
            values = now;
            if (RegChanged != null) RegChanged(this, EventArgs.Empty);
        }

        private string ReadValues()
        {
            int split = keyName.IndexOf('\\');
            RegistryKey hive = keyName.StartsWith("HKEY_LOCAL_MACHINE") ? Registry.LocalMachine : Registry.CurrentUser;
            using (RegistryKey key = hive.OpenSubKey(keyName.Substring(split + 1)))
                return (key == null) ? string.Empty : string.Join("\n", key.GetValueNames().Select(name => name + "=" + key.GetValue(name)));
        }
    }
}
