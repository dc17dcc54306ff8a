// Stand-in for the Windows device API (Windows.Devices.Enumeration, Windows.Devices.Sensors), which does not
// exist off Windows; a device is not rebuilt. Only the members HpdHelper calls. The attached human presence
// sensors are the device ids listed, ';'-separated, in the environment variable HUMAN_PRESENCE_SENSORS.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Sensors;

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        public string Id { get; private set; }

        public static Task<DeviceInformationCollection> FindAllAsync(string selector)
        {
            // Any other selector finds nothing in this stub; Windows returns the devices it
            // matches.
            string ids = selector == HumanPresenceSensor.GetDeviceSelector() ? Environment.GetEnvironmentVariable("HUMAN_PRESENCE_SENSORS") : null;
            return Task.FromResult(new DeviceInformationCollection(
                (ids ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(id => new DeviceInformation { Id = id })));
        }
    }

    public class DeviceInformationCollection : List<DeviceInformation>
    {
        public DeviceInformationCollection(IEnumerable<DeviceInformation> devices) : base(devices)
        {
        }
    }
}

namespace Windows.Devices.Sensors
{
    public class HumanPresenceSensor
    {
        public static string GetDeviceSelector()
        {
            return "HumanPresenceSensor";
        }

        public static Task<HumanPresenceSensor> FromIdAsync(string id)
        {
            return Task.FromResult(new HumanPresenceSensor());
        }
    }
}
