/*
 * Tests the HpdHelper singleton against a registry kept in a fresh temporary folder. Each registry
 * test first rewrites the product name and State values, then checks the (dim, lock, wake) triple
 * or the callbacks raised when a value changes. Sensor support is driven by the
 * HUMAN_PRESENCE_SENSORS variable read at Initialize. Every registry write takes the lock that the
 * polling watcher holds, so a poll never reads a half-written state.
 */
using DataCollection;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO;
using Xunit;

namespace HpdHelperTests
{
    // One class, so one collection: the tests share the singleton, the registry folder and the environment,
    // and xunit runs them one after another.
    public class HpdHelperTests
    {
        /// <summary>
        /// Key holding the three flags, whose names ValueNames lists in the same dim, lock, wake
        /// order as the state triple.
        /// </summary>
        private const string STATE_PATH = @"SYSTEM\ControlSet001\Services\SensorService\State";
        private static readonly string[] ValueNames = { "IsDimEnabled", "IsLockEnabled", "IsWakeEnabled" };

        static HpdHelperTests()
        {
            // Mono keeps the registry under this folder; it is read at the first registry access.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        // Writes a product name and the State values (null: missing; no values: no State key).
        // Under the lock that the registry watchers of stubs/Management.cs poll under.
        private static void WriteRegistry(string productName, params object[] values)
        {
            lock (typeof(RegistryKey))
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                // Both trees are cleared first so no value from an earlier test survives; false
                // means no exception when a tree is already missing.
                machine.DeleteSubKeyTree("HARDWARE", false);
                machine.DeleteSubKeyTree("SYSTEM", false);
                if (productName != null)
                {
                    using (RegistryKey bios = machine.CreateSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                    {
                        bios.SetValue("SystemProductName", productName);
                    }
                }
                // An empty values array leaves no State key at all, which the 263Q theory case
                // expects to read as (-1, -1, -1).
                if (values.Length == 0)
                {
                    return;
                }
                using (RegistryKey state = machine.CreateSubKey(STATE_PATH))
                {
                    for (int i = 0; i < ValueNames.Length; i++)
                    {
                        // A null entry skips its value, so it is missing from the key rather than
                        // stored as zero.
                        if (values[i] != null)
                        {
                            state.SetValue(ValueNames[i], values[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the key writable, so WriteRegistry must have created State beforehand or state is
        /// null.
        /// </summary>
        private static void SetLockEnabled(int value)
        {
            lock (typeof(RegistryKey))
            using (RegistryKey state = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(STATE_PATH, true))
            {
                state.SetValue("IsLockEnabled", value);
            }
        }

        [Fact]
        public void GetHpdSensorStateReadsTheNewModelsValues()
        {
            // Values are written dim, lock, wake, and the triple comes back in that order.
            WriteRegistry("Laptop 263Q", 1, 0, 1);
            Assert.Equal((1, 0, 1), HpdHelper.Instance.GetHpdSensorState());
        }

        /// <summary>
        /// Expected triples: on 264Q the missing lock reads -1; on 262Q the missing dim and wake
        /// read 0; any name other than these models, or no name, gives zeros whatever the values.
        /// </summary>
        [Theory]
        [InlineData("Laptop 264Q", new object[] { 1, null, 0 }, 1, -1, 0)]
        [InlineData("Laptop 263Q", new object[0], -1, -1, -1)]
        [InlineData("Laptop 262Q", new object[] { null, 1, null }, 0, 1, 0)]
        [InlineData("63Q", new object[] { 1, 1, 1 }, 0, 0, 0)]
        [InlineData(null, new object[] { 1, 1, 1 }, 0, 0, 0)]
        public void GetHpdSensorStateFollowsTheModelsRules(string productName, object[] values, int dimEnabled, int lockEnabled, int wakeEnabled)
        {
            WriteRegistry(productName, values);
            Assert.Equal((dimEnabled, lockEnabled, wakeEnabled), HpdHelper.Instance.GetHpdSensorState());
        }

        [Fact]
        public void IsHpdSupportedWhenASensorIsFound()
        {
            // Support follows the last Initialize: one sensor id gives true, and clearing the
            // variable and initializing again gives false.
            Environment.SetEnvironmentVariable("HUMAN_PRESENCE_SENSORS", "hpd0");
            HpdHelper.Instance.Initialize();
            Assert.True(HpdHelper.Instance.IsHpdSupported());

            Environment.SetEnvironmentVariable("HUMAN_PRESENCE_SENSORS", null);
            HpdHelper.Instance.Initialize();
            Assert.False(HpdHelper.Instance.IsHpdSupported());
        }

        [Fact]
        public void RegisteredCallbackReceivesEachNewStateUntilUnregistered()
        {
            WriteRegistry("Laptop 263Q", 1, 0, 1);
            // A blocking collection lets the test wait, with a timeout, for callbacks raised on
            // the watcher's thread.
            var states = new BlockingCollection<(int, int, int)>();
            HpdHelper.Instance.RegisterHpdStateChanged(states.Add);

            // Lock going from 0 to 1 should give one callback carrying the whole new state, (1, 1,
            // 1); five seconds spans many polls.
            SetLockEnabled(1);
            Assert.True(states.TryTake(out (int, int, int) state, 5000));
            Assert.Equal((1, 1, 1), state);

            HpdHelper.Instance.UnRegisterHpdStateChanged();
            SetLockEnabled(0);
            // After unregistering, a further change must produce nothing within one second.
            Assert.False(states.TryTake(out state, 1000));
        }

        [Fact]
        public void RegisteringNullLeavesNoCallbackToCall()
        {
            WriteRegistry("Laptop 263Q", 1, 0, 1);
            var states = new BlockingCollection<(int, int, int)>();
            HpdHelper.Instance.RegisterHpdStateChanged(states.Add);
            // Registering null replaces the earlier callback, so the next change reaches no
            // callback and raises nothing.
            HpdHelper.Instance.RegisterHpdStateChanged(null);

            SetLockEnabled(1);
            Assert.False(states.TryTake(out _, 1000));
            // Unregistering here stops the watcher from reporting changes during later tests.
            HpdHelper.Instance.UnRegisterHpdStateChanged();
        }
    }
}
