/*
 * Reports whether a human presence sensor exists and reads three integer flags (dim, lock, wake)
 * from the SensorService State registry key, returning them as a tuple. Initialize must run first,
 * because it does the device search whose result IsHpdSupported checks. GetHpdSensorState picks
 * one of two registry readers by comparing the end of the product name with a fixed suffix, and
 * the two readers differ in how they report missing data. RegisterHpdStateChanged starts three WMI
 * registry watchers whose events all re-read the full state and pass it to one stored callback,
 * until UnRegisterHpdStateChanged stops them. Every method catches and logs its own exceptions
 * instead of throwing them.
 */
using Logging;
using Microsoft.Win32;
using CALTETIXDataCollectionLib.Utils;
using System;
using System.Management;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Sensors;

namespace DataCollection
{
    public class HpdHelper
    {
        /// <summary>
        /// Marker that the new-model reader returns for a value or key that does not exist, so
        /// callers can tell "absent" (-1) apart from a stored 0.
        /// </summary>
        private static readonly int _default_hpd_state = -1;
        /// <summary>
        /// Single shared instance; the constructor is private, so the sensor, the watchers and the
        /// callback are all process-wide state.
        /// </summary>
        private static readonly HpdHelper _instance = new HpdHelper();
        public static HpdHelper Instance => _instance;

        private HumanPresenceSensor _sensor;
        private ManagementEventWatcher _hpdstate_dim_watcher;
        private ManagementEventWatcher _hpdstate_lock_watcher;
        private ManagementEventWatcher _hpdstate_wake_watcher;

        /// <summary>
        /// Callback given the re-read (dim, lock, wake) tuple each time a watched registry value
        /// changes; null means no callback.
        /// </summary>
        private Action<(int, int, int)> _hpd_statechange_action;

        private HpdHelper()
        {
        }

        /// <summary>
        /// Blocks the caller until the sensor search finishes, so IsHpdSupported gives the final
        /// answer once this returns. A failure inside FindSensor is logged there and leaves the
        /// sensor null. An exception from the wait arrives wrapped in an AggregateException and is
        /// logged here.
        /// </summary>
        public void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Information, "Initialize begin");
            try
            {
                Task.Run(() => _sensor = FindSensor().Result).Wait();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, "Initialize end");
        }

        /// <summary>
        /// Returns true only when an earlier Initialize found a sensor. Before Initialize, or when
        /// no device matched, it returns false.
        /// </summary>
        public bool IsHpdSupported()
        {
            Logger.Log(Logger.LogSeverity.Information, "IsHpdSupported begin");
            bool supported = false;
            try
            {
                if (_sensor != null)
                {
                    supported = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "IsHpdSupported has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, $"IsHpdSupported end, supported: {supported}");
            return supported;
        }

        public void RegisterHpdStateChanged(Action<(int, int, int)> action)
        {
            Logger.Log(Logger.LogSeverity.Information, "RegisterHpdStateChanged begin");
            try
            {
                // The action is stored before the null check, so passing null clears any earlier
                // callback and starts no watchers.
                _hpd_statechange_action = action;
                if (action == null)
                {
                    Logger.Log(Logger.LogSeverity.Warning, "RegisterHpdStateChanged action is null, return");
                    return;
                }

                // One watcher per value name, all on the same handler. Each doubled backslash in
                // the C# literal reaches WQL as an escaped backslash in the key path. If a later
                // watcher fails to start, the watchers already started stay running and stored in
                // their fields, so UnRegisterHpdStateChanged still stops them.
                WqlEventQuery query = new WqlEventQuery(
                    $"SELECT * FROM RegistryValueChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='SYSTEM\\\\ControlSet001\\\\Services\\\\SensorService\\\\State\\\\' AND ValueName='{Constants.ISDIMENABLED_REG_VALUE_NAME}'");
                _hpdstate_dim_watcher = new ManagementEventWatcher(query);
                _hpdstate_dim_watcher.EventArrived += RegChangedHandleEvent;
                _hpdstate_dim_watcher.Start();

                query = new WqlEventQuery(
                    $"SELECT * FROM RegistryValueChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='SYSTEM\\\\ControlSet001\\\\Services\\\\SensorService\\\\State\\\\' AND ValueName='{Constants.ISLOCKENABLED_REG_VALUE_NAME}'");
                _hpdstate_lock_watcher = new ManagementEventWatcher(query);
                _hpdstate_lock_watcher.EventArrived += RegChangedHandleEvent;
                _hpdstate_lock_watcher.Start();

                query = new WqlEventQuery(
                    $"SELECT * FROM RegistryValueChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='SYSTEM\\\\ControlSet001\\\\Services\\\\SensorService\\\\State\\\\' AND ValueName='{Constants.ISWAKEENABLED_REG_VALUE_NAME}'");
                _hpdstate_wake_watcher = new ManagementEventWatcher(query);
                _hpdstate_wake_watcher.EventArrived += RegChangedHandleEvent;
                _hpdstate_wake_watcher.Start();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RegisterHpdStateChanged has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, "RegisterHpdStateChanged end");
        }

        /// <summary>
        /// Detaches the handler, stops each watcher and clears its field, so a second call does
        /// nothing. The stored callback is kept, so a later RegisterHpdStateChanged replaces it.
        /// </summary>
        public void UnRegisterHpdStateChanged()
        {
            Logger.Log(Logger.LogSeverity.Information, "RegisterHpdStateChanged begin");
            try
            {
                if (_hpdstate_dim_watcher != null)
                {
                    _hpdstate_dim_watcher.EventArrived -= RegChangedHandleEvent;
                    _hpdstate_dim_watcher.Stop();
                    _hpdstate_dim_watcher = null;
                }
                if (_hpdstate_lock_watcher != null)
                {
                    _hpdstate_lock_watcher.EventArrived -= RegChangedHandleEvent;
                    _hpdstate_lock_watcher.Stop();
                    _hpdstate_lock_watcher = null;
                }
                if (_hpdstate_wake_watcher != null)
                {
                    _hpdstate_wake_watcher.EventArrived -= RegChangedHandleEvent;
                    _hpdstate_wake_watcher.Stop();
                    _hpdstate_wake_watcher = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RegisterHpdStateChanged has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, "RegisterHpdStateChanged end");
        }

        public (int, int, int) GetHpdSensorState()
        {
            Logger.Log(Logger.LogSeverity.Information, "GetHpdSensorState begin");
            (int dimEnabled, int lockEnabled, int wakeEnabled) returnValue = (0, 0, 0);

            try
            {
                string productName = ProductUtils.GetProductName();
                // Compares the last four characters of the product name (the length of
                // NEW_MODEL_Q_GEN_BASE) with that constant using a culture-sensitive string
                // comparison. For example, a name ending in "263Q" compares equal and a name
                // ending in "264Q" compares greater, and both choose the new-model reader. A name
                // ending in "262Q" chooses the old one. A null name, or one shorter than four
                // characters, throws, and the catch returns (0, 0, 0).
                bool isNewQGen = string.Compare(productName.Substring(productName.Length - Constants.NEW_MODEL_Q_GEN_BASE.Length), Constants.NEW_MODEL_Q_GEN_BASE) >= 0;
                Logger.Log(Logger.LogSeverity.Information, $"GetHpdSensorState isNewQGen={isNewQGen}");

                returnValue = isNewQGen ? GetHpdSensorStateForNewModel() : GetHpdSensorStateForOldModel();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetHpdSensorState has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, $"GetHpdSensorState end, {returnValue}");

            return returnValue;
        }

        /// <summary>
        /// Reads each value only after checking that it exists. A missing value gives -1, a value
        /// with empty text stays 0, and a missing State key gives (-1, -1, -1). Example:
        /// IsDimEnabled = 1, IsLockEnabled absent and IsWakeEnabled = 0 gives (1, -1, 0). If
        /// int.Parse throws partway through, the fields already set are kept and the rest stay 0.
        /// </summary>
        public (int dimEnabled, int lockEnabled, int wakeEnabled) GetHpdSensorStateForNewModel()
        {
            Logger.Log(Logger.LogSeverity.Information, "GetHpdSensorStateForNewModel begin");
            (int dimEnabled, int lockEnabled, int wakeEnabled) returnValue = (0, 0, 0);
            try
            {
                if (RegistryUtils.IsRegKeyExisting(
                    RegistryHive.LocalMachine,
                    Constants.SENSORSERVICE_REG_PATH,
                    Constants.STATE_REG_KEY_NAME
                    ))
                {
                    if (RegistryUtils.IsRegValueExisting(
                        RegistryHive.LocalMachine,
                        Constants.HPDSTATE_REG_PATH,
                        Constants.ISDIMENABLED_REG_VALUE_NAME
                        ))
                    {
                        // The registry value is converted to text and then parsed, so a DWORD such
                        // as 1 becomes "1" and then 1. Text that is not an integer throws
                        // FormatException and is caught below.
                        string dimEnabledStr = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, Constants.HPDSTATE_REG_PATH, Constants.ISDIMENABLED_REG_VALUE_NAME)?.ToString();
                        if (!string.IsNullOrEmpty(dimEnabledStr))
                        {
                            returnValue.dimEnabled = int.Parse(dimEnabledStr);
                        }
                    }
                    else
                    {
                        returnValue.dimEnabled = _default_hpd_state;
                    }
                    if (RegistryUtils.IsRegValueExisting(
                        RegistryHive.LocalMachine,
                        Constants.HPDSTATE_REG_PATH,
                        Constants.ISLOCKENABLED_REG_VALUE_NAME
                        ))
                    {
                        string lockEnabledStr = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, Constants.HPDSTATE_REG_PATH, Constants.ISLOCKENABLED_REG_VALUE_NAME)?.ToString();
                        if (!string.IsNullOrEmpty(lockEnabledStr))
                        {
                            returnValue.lockEnabled = int.Parse(lockEnabledStr);
                        }
                    }
                    else
                    {
                        returnValue.lockEnabled = _default_hpd_state;
                    }
                    if (RegistryUtils.IsRegValueExisting(
                        RegistryHive.LocalMachine,
                        Constants.HPDSTATE_REG_PATH,
                        Constants.ISWAKEENABLED_REG_VALUE_NAME
                        ))
                    {
                        string wakeEnabledStr = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, Constants.HPDSTATE_REG_PATH, Constants.ISWAKEENABLED_REG_VALUE_NAME)?.ToString();
                        if (!string.IsNullOrEmpty(wakeEnabledStr))
                        {
                            returnValue.wakeEnabled = int.Parse(wakeEnabledStr);
                        }
                    }
                    else
                    {
                        returnValue.wakeEnabled = _default_hpd_state;
                    }
                }
                else
                {
                    // Returns straight away, so the end-of-method log line is skipped on this
                    // path.
                    return (_default_hpd_state, _default_hpd_state, _default_hpd_state);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetHpdSensorStateForNewModel has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, $"GetHpdSensorStateForNewModel end, {returnValue}");
            return returnValue;
        }

        /// <summary>
        /// Unlike the new-model reader, this one makes no per-value existence check and has no -1
        /// marker. A State key that fails the existence check gives (0, 0, 0), and any value whose
        /// text comes back null or empty also stays 0, so "absent" and "0" look the same here.
        /// </summary>
        public (int dimEnabled, int lockEnabled, int wakeEnabled) GetHpdSensorStateForOldModel()
        {
            Logger.Log(Logger.LogSeverity.Information, "GetHpdSensorStateForOldModel begin");
            (int dimEnabled, int lockEnabled, int wakeEnabled) returnValue = (0, 0, 0);
            try
            {
                if (RegistryUtils.IsRegKeyExisting(
                    RegistryHive.LocalMachine,
                    Constants.SENSORSERVICE_REG_PATH,
                    Constants.STATE_REG_KEY_NAME
                    ))
                {
                    string dimEnabledStr = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, Constants.HPDSTATE_REG_PATH, Constants.ISDIMENABLED_REG_VALUE_NAME)?.ToString();
                    if (!string.IsNullOrEmpty(dimEnabledStr))
                    {
                        returnValue.dimEnabled = int.Parse(dimEnabledStr);
                    }
                    string lockEnabledStr = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, Constants.HPDSTATE_REG_PATH, Constants.ISLOCKENABLED_REG_VALUE_NAME)?.ToString();
                    if (!string.IsNullOrEmpty(lockEnabledStr))
                    {
                        returnValue.lockEnabled = int.Parse(lockEnabledStr);
                    }
                    string wakeEnabledStr = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, Constants.HPDSTATE_REG_PATH, Constants.ISWAKEENABLED_REG_VALUE_NAME)?.ToString();
                    if (!string.IsNullOrEmpty(wakeEnabledStr))
                    {
                        returnValue.wakeEnabled = int.Parse(wakeEnabledStr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetHpdSensorStateForOldModel has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, $"GetHpdSensorStateForOldModel end, {returnValue}");
            return returnValue;
        }

        private async Task<HumanPresenceSensor> FindSensor()
        {
            Logger.Log(Logger.LogSeverity.Information, "FindSensor begin");
            HumanPresenceSensor sensor = null;
            try
            {
                // Lists every device that matches the presence-sensor selector and opens each in
                // turn.
                DeviceInformationCollection deviceCollection = await DeviceInformation.FindAllAsync(HumanPresenceSensor.GetDeviceSelector());
                foreach (DeviceInformation deviceInformation in deviceCollection)
                {
                    // Each iteration overwrites the variable, so the last device opened wins. No
                    // matching device leaves null. If opening a device throws, the sensor from the
                    // previous iteration (or null) is returned.
                    sensor = await HumanPresenceSensor.FromIdAsync(deviceInformation.Id);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "FindSensor has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, "FindSensor end");
            return sensor;
        }

        /// <summary>
        /// Ignores which value changed and re-reads all three through GetHpdSensorState, so the
        /// callback always receives a full, current tuple. That means the model check and the
        /// registry reads run again on every event.
        /// </summary>
        private void RegChangedHandleEvent(object sender, EventArrivedEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Information, "RegChangedHandleEvent begin");
            try
            {
                // A null callback is skipped. An exception thrown by the callback is caught and
                // logged here rather than passed into the watcher's event dispatch.
                _hpd_statechange_action?.Invoke(GetHpdSensorState());
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RegChangedHandleEvent has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Information, "RegChangedHandleEvent end");
        }
    }
}
