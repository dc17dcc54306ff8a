// Working replacement for System.Management's WMI registry change events, which Mono does not implement and
// whose Windows service can't be had here. Only the members HpdHelper calls. A watcher on a
// RegistryValueChangeEvent query polls that value through Microsoft.Win32 from Start() to Stop() and raises
// EventArrived each time it differs from the value last read. Mono keeps one entry per key name for all open
// handles, so closing one handle breaks the others: each poll, and the EventArrived handlers, run under
// lock (typeof(RegistryKey)), which a writer on another thread of the same process takes too.
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Carries no event data in this stub, unlike System.Management, whose NewEvent property holds
    /// the WMI event.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; }
    }

    public class ManagementEventWatcher
    {
        private const int POLL_INTERVAL_MS = 150;
        private readonly RegistryHive _hive;
        private readonly string _keyPath;
        private readonly string _valueName;
        private ManualResetEvent _stopped;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            string Part(string name) => Regex.Match(query.QueryString, name + @"\s*=\s*'([^']*)'").Groups[1].Value;
            // HKEY_LOCAL_MACHINE -> LocalMachine; WQL doubles each backslash, and a trailing one names the same key.
            _hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), Part("Hive").Substring("HKEY_".Length).Replace("_", ""), true);
            _keyPath = Part("KeyPath").Replace(@"\\", @"\").TrimEnd('\\');
            _valueName = Part("ValueName");
        }

        public void Start()
        {
            ManualResetEvent stopped = _stopped = new ManualResetEvent(false);
            object last = ReadValue();
            new Thread(() =>
            {
                while (!stopped.WaitOne(POLL_INTERVAL_MS))
                {
                    lock (typeof(RegistryKey))
                    {
                        object value = ReadValue();
                        if (!Equals(value, last))
                        {
                            last = value;
                            EventArrived?.Invoke(this, new EventArrivedEventArgs());
                        }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _stopped?.Set();
        }

        private object ReadValue()
        {
            lock (typeof(RegistryKey))
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(_hive, RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey(_keyPath))
            {
                return key?.GetValue(_valueName);
            }
        }
    }
}
