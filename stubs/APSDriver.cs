// Plain stand-in for the APS driver library and its shock sensor, a device that this machine does
// not have. There is one device per process, so the state is static and every APSControl sees it.
// The sensor never reports a shock: it is normal, disabled or snoozing.
using System;

namespace APS_Core
{
    public static class APSColleague
    {
        public const int APS_AVAILABLE = 1;
        public const int APS_DISABLE = 2;
        public const int SENSOR_NONE = 3;
        public const int SENSOR_BROKEN = 4;
        public const int SENSOR_NORMAL = 5;
        public const int SENSOR_ZERO_G = 6;
        public const int SENSOR_FALLING = 7;
        public const int SENSOR_CERTAIN_SHOCK = 8;
        public const int SENSOR_MAYBE_SHOCK = 9;
        public const int HEAD_PARKED = 10;
        public const int HEAD_PARKED_IN_PROGRESS = 11;
        public const int HEAD_PARKED_FAILURE = 12;
        public const int SENSOR_STATUS_CANCELVEHICLEVIBRATION = 13;
        public const int SENSOR_STATUS_SNOOZE = 14;
    }

    public class APSControl
    {
        private static bool loaded;
        private static bool enabled = true;
        private static DateTime snoozeEnd = DateTime.MinValue;
        private static int sensitivityLevel = 4;
        private static int autoDisable = 1;
        private static int snoozeEnabled = 1;
        private static uint snoozeSeconds = 60;
        private static int penInput = 1;
        private static uint penDelayMilliseconds = 5000;
        private static int touchInput = 1;
        private static int pSensor = 0;

        public void LoadAPSDriver() { loaded = true; }
        public void UnloadAPSDriver() { loaded = false; }
        public int IsAPSDriverLoaded() { return loaded ? APSColleague.APS_AVAILABLE : 0; }

        public int IsAPSEnabled()
        {
            if (!enabled)
                return APSColleague.APS_DISABLE;
            return DateTime.UtcNow < snoozeEnd ? APSColleague.SENSOR_STATUS_SNOOZE : APSColleague.SENSOR_NORMAL;
        }

        public void SetAPSEnableDisable(int value)
        {
            enabled = value != 0;
            snoozeEnd = DateTime.MinValue;
        }

        public void SnoozeNow(int seconds) { snoozeEnd = DateTime.UtcNow.AddSeconds(seconds); }

        public int GetSensitivityRange() { return 9; }
        public int GetPenCapability() { return 1; }
        public int GetTouchCapability() { return 1; }
        public int GetPSensorCapability() { return 0; }
        public int GetNumberofHDDs() { return 1; }

        public int GetSensitivityRequestLevel() { return sensitivityLevel; }
        public void SetManualSensitivitySetting(int level) { sensitivityLevel = level; }
        public int GetAutoDisable() { return autoDisable; }
        public void SetAutoDisable(int value) { autoDisable = value; }
        public int GetSnoozeEnableDisable() { return snoozeEnabled; }
        public void SetSnoozeEnableDisable(int value) { snoozeEnabled = value; }
        public uint GetSnoozeTime() { return snoozeSeconds; }
        public void SetSnoozeTime(int seconds) { snoozeSeconds = (uint)seconds; }
        public int GetPenInputSetting() { return penInput; }
        public void SetPenInputSetting(int value) { penInput = value; }
        public uint GetPenDelayTime() { return penDelayMilliseconds; }
        public void SetPenDelayTime(int seconds) { penDelayMilliseconds = (uint)seconds * 1000; }
        public int GetTouchInputSetting() { return touchInput; }
        public void SetTouchInputSetting(int value) { touchInput = value; }
        public int GetPSensorSetting() { return pSensor; }
        public void SetPSensorSetting(int value) { pSensor = value; }

        public void LaunchCPL() { Console.WriteLine("APS control panel opened."); }
    }
}
