/*
 * Holds the SensorService registry paths, the three state value names and the product-name suffix
 * that HpdHelper uses to read and watch the sensor state and to choose between its two registry
 * readers.
 */
namespace DataCollection
{
    class Constants
    {
        public const string SENSORSERVICE_REG_PATH = @"SYSTEM\ControlSet001\Services\SensorService";
        public const string HPDSTATE_REG_PATH = @"SYSTEM\ControlSet001\Services\SensorService\State";
        public const string STATE_REG_KEY_NAME = "State";
        public const string ISDIMENABLED_REG_VALUE_NAME = "IsDimEnabled";
        public const string ISLOCKENABLED_REG_VALUE_NAME = "IsLockEnabled";
        public const string ISWAKEENABLED_REG_VALUE_NAME = "IsWakeEnabled";
        public const string NEW_MODEL_Q_GEN_BASE = "263Q";
    }
}
