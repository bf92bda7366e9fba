// Stand-in for the APS contract: its names and keys, and the data types that travel in its
// requests and responses. The real contract ships with the host program only.
using System.Collections.Generic;

namespace Evritra.Modern.Contracts.APS
{
    public static class APSContractConstants
    {
        public static class Get
        {
            public const string ContractName = "Evritra.APS";
            public const string ContractVersion = "1.0";

            public const string CommandNameGetCapabilities = "Get-Capabilities";
            public const string CommandNameGetAPSSettings = "Get-APSSettings";
            public const string CommandNameSetAPSSettings = "Set-APSSettings";
            public const string CommandNameSendSnoozeCommand = "Send-SnoozeCommand";
            public const string CommandNameLaunchCPLCommand = "Launch-CPLCommand";
            public const string CommandNameGetShockStatus = "Get-ShockStatus";
            public const string CommandNameUnloadDriverDLL = "Unload-DriverDLL";

            public const string DataTypeCapabilityResponse = "CapabilityResponse";
            public const string DataTypeAPSResponse = "APSSettingsResponse";
            public const string DataTypeCommonResponse = "CommonResponse";

            public const string szIsAPSInstalled = "IsAPSInstalled";
            public const string szSensorStatus = "SensorStatus";
            public const string szPenAbility = "PenAbility";
            public const string szTouchAbility = "TouchAbility";
            public const string szPSensorAbility = "PSensorAbility";
            public const string szNumberofHDDs = "NumberofHDDs";

            public const string szIsAPSEnabled = "IsAPSEnabled";
            public const string szSensitivityRange = "SensitivityRange";
            public const string szSensitivitySetting = "SensitivitySetting";
            public const string szAutoDisable = "AutoDisable";
            public const string szSnoozeSetting = "SnoozeSetting";
            public const string szSnoozeTime = "SnoozeTime";
            public const string szPenSetting = "PenSetting";
            public const string szPenDelayTime = "PenDelayTime";
            public const string szTouchSetting = "TouchSetting";
            public const string szPSensorSetting = "PSensorSetting";
            public const string szShockStatus = "ShockStatus";
        }
    }

    public class Capability
    {
        public string key;
        public string value;
    }

    public class CapabilityList
    {
        public List<Capability> Items = new List<Capability>();
    }

    public class CapabilityResponse
    {
        public CapabilityList List;
    }

    public class Setting
    {
        public string key;
        public string value;
    }

    public class SettingList
    {
        public List<Setting> Items = new List<Setting>();
    }

    public class APSSettingsRequest
    {
        public SettingList List;
    }

    public class APSSettingsResponse
    {
        public SettingList List;
    }

    public class CommonResponse
    {
        public string ErrorCode;
    }
}
