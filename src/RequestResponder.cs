/*
 * Turns APS contract commands into calls on APSControl and wraps each result as a
 * BrokerResponseTask whose data is a serialized response object. Read commands collect driver
 * values into a CapabilityList or SettingList. Write commands walk the request's settings, call
 * the matching setter and reply with error code 0. Shock-status requests poll the sensor instead:
 * they push every change through the caller's intermediate callback as an unfinished reply, then
 * end with a finished reply holding the last status.
 */
using Evritra.Modern.Contracts.APS;
using Evritra.Modern.ImController.ImClient.Models;
using APS_Core;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ThinkAPSPlugin
{
    /// <summary>
    /// Answers the plug-in's contract commands by driving APSControl. Each handler builds its own
    /// APSControl, but the driver it loads is shared between requests.
    /// </summary>
    class RequestResponder
    {
        /// <summary>
        /// The time in seconds that shock polling may go without a status change before
        /// GetShockLevel may return. The timer restarts on each change.
        /// </summary>
        private const int dwLoopTimer = 30; //sec
        /// <summary>
        /// The pause between shock polls. Task.Delay takes it as milliseconds, so there are at most
        /// about 40 polls a second.
        /// </summary>
        private const int dwPollingInterval = 25;

        /// <summary>
        /// Returns six capabilities in a fixed order. The first comes from a driver-file check. The
        /// other five are queried from the driver only when that check gives "True"; otherwise each
        /// gets "False", or "-99" for the disk count. The driver is loaded first if it is not
        /// already available.
        /// </summary>
        public async Task<BrokerResponseTask> GetCapability(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            bool fAPSInstalled = false;
            CapabilityList list = new CapabilityList();
            Capability one_capability = new Capability();

            one_capability.key = APSContractConstants.Get.szIsAPSInstalled;
            one_capability.value = GetAPSCapability();

            // bool.ToString gives exactly "True" or "False", so this flag always agrees with the
            // text just stored.
            fAPSInstalled = one_capability.value == "True";

            list.Items.Add(one_capability);

            APSControl control = null;
            bool fLoadedHere = false;
            if (fAPSInstalled)
            {
                control = new APSControl();
                if (control.IsAPSDriverLoaded() != APSColleague.APS_AVAILABLE)
                {
                    Constants.DbgWriteLine("GetCapability LoadAPSDriver");
                    control.LoadAPSDriver();
                    fLoadedHere = true;
                }
            }

            one_capability = new Capability();
            one_capability.key = APSContractConstants.Get.szSensorStatus;
            one_capability.value = (fAPSInstalled && control != null) ? GetSensorStatus(control) : "False";

            list.Items.Add(one_capability);

            one_capability = new Capability();
            one_capability.key = APSContractConstants.Get.szPenAbility;
            one_capability.value = (fAPSInstalled && control != null) ? GetPenCapability(control) : "False";

            list.Items.Add(one_capability);

            one_capability = new Capability();
            one_capability.key = APSContractConstants.Get.szTouchAbility;
            one_capability.value = (fAPSInstalled && control != null) ? GetTouchCapability(control) : "False";

            list.Items.Add(one_capability);

            one_capability = new Capability();
            one_capability.key = APSContractConstants.Get.szPSensorAbility;
            one_capability.value = (fAPSInstalled && control != null) ? GetPSensorCapability(control) : "False";

            list.Items.Add(one_capability);

            one_capability = new Capability();
            one_capability.key = APSContractConstants.Get.szNumberofHDDs;
            // The disk count is the only numeric capability. It is "-99" when the driver file was
            // not found, and GetNumberofHDD gives "-82" if the driver call throws.
            one_capability.value = (fAPSInstalled && control != null) ? GetNumberofHDD(control) : "-99";
            list.Items.Add(one_capability);

            CapabilityResponse capability_response = new CapabilityResponse();
            capability_response.List = list;

            ContractResponse response = new ContractResponse();
            response.ContractVersion = APSContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            // The whole capability list goes into Data as one serialized object, and DataType
            // names the type it was serialized from.
            response.Response.Data = Evritra.Modern.Utilities.Services.Serializer.Serialize(capability_response);
            response.Response.DataType = APSContractConstants.Get.DataTypeCapabilityResponse;

            BrokerResponseTask brokerResponse = new BrokerResponseTask();

            brokerResponse.ContractResponse = response;
            brokerResponse.IsComplete = true;
            brokerResponse.PercentageComplete = 100;

            // Unloads the driver after the query only if this call loaded it, so a driver that
            // another request is using stays loaded. fLoadedHere is set only when control exists.
            if (fLoadedHere && control.IsAPSDriverLoaded() == APSColleague.APS_AVAILABLE)
            {
                Constants.DbgWriteLine("GetCapability UnloadAPSDriver");
                control.UnloadAPSDriver();
            }
            return brokerResponse;
        }

        private string GetAPSCapability()
        {
            bool fresult = false;
            try
            {
                // Installation is judged only by whether the driver file exists at this fixed
                // path. Any exception from the check counts as not installed.
                fresult = System.IO.File.Exists("C:\\Windows\\System32\\drivers\\ApsX86.sys");
            }
            catch (Exception) { }

            return fresult.ToString();
        }
        private string GetSensorStatus(APSControl control)
        {
            // Only SENSOR_NONE and SENSOR_BROKEN report "False". Every other status, including
            // APS_DISABLE, counts as a working sensor.
            switch (control.IsAPSEnabled())
            {
                case APSColleague.SENSOR_NONE:
                case APSColleague.SENSOR_BROKEN:
                    return "False";
                default:
                    return "True";
            }
        }
        /// <summary>
        /// Any nonzero value from the driver counts as capable. The touch and proximity checks
        /// below follow the same rule.
        /// </summary>
        private string GetPenCapability(APSControl control)
        {
            if (control.GetPenCapability() == 0)
                return "False";
            return "True";
        }

        private string GetTouchCapability(APSControl control)
        {
            if (control.GetTouchCapability() == 0)
                return "False";
            return "True";

        }

        private string GetPSensorCapability(APSControl control)
        {
            if (control.GetPSensorCapability() == 0)
                return "False";
            return "True";
        }
        private string GetNumberofHDD(APSControl control)
        {
            try
            {
                // An exception from the driver is logged and turned into "-82", so the capability
                // reply is still built.
                int num_hdd = control.GetNumberofHDDs();
                return num_hdd.ToString();
            }
            catch (Exception e)
            {
                Constants.DbgWriteLine(e.ToString());
                return "-82";
            }

        }

        /// <summary>
        /// Wraps a setting list as a finished reply (IsComplete true, 100 percent) tagged with the
        /// APS response data type.
        /// </summary>
        private BrokerResponseTask CreateGetResponse(SettingList list)
        {
            APSSettingsResponse setting_response = new APSSettingsResponse();
            setting_response.List = list;

            ContractResponse response = new ContractResponse();
            response.ContractVersion = APSContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Evritra.Modern.Utilities.Services.Serializer.Serialize(setting_response);
            response.Response.DataType = APSContractConstants.Get.DataTypeAPSResponse;

            BrokerResponseTask brokerResponse = new BrokerResponseTask();
            brokerResponse.ContractResponse = response;
            brokerResponse.IsComplete = true;
            brokerResponse.PercentageComplete = 100;

            return brokerResponse;
        }

        /// <summary>
        /// Reads ten settings in a fixed order, loading the driver first if it is not available.
        /// Unlike GetCapability, it does not check the driver file and leaves the driver loaded
        /// afterwards.
        /// </summary>
        public async Task<BrokerResponseTask> GetAPSSettings(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            SettingList setting_list = new SettingList();
            APSControl control = new APSControl();

            if (control.IsAPSDriverLoaded() != APSColleague.APS_AVAILABLE)
            {
                control.LoadAPSDriver();
            }
            setting_list.Items.Add(GetAPSEnabled(control));
            setting_list.Items.Add(GetSensitivityRange(control));
            setting_list.Items.Add(GetManualSensitivitySetting(control));
            setting_list.Items.Add(GetAutoDisableSetting(control));
            setting_list.Items.Add(GetSnoozeSetting(control));
            setting_list.Items.Add(GetSnoozeTime(control));
            setting_list.Items.Add(GetPenSetting(control));
            setting_list.Items.Add(GetPenDelayTime(control));
            setting_list.Items.Add(GetTouchSetting(control));
            setting_list.Items.Add(GetPSensorSetting(control));

            return CreateGetResponse(setting_list);
        }

        /// <summary>
        /// Values use upper case ("TRUE"/"FALSE"). The setters take "True" in any case, so a value
        /// read here and sent back unchanged keeps its state.
        /// </summary>
        private Setting GetAPSEnabled(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szIsAPSEnabled;
            switch (control.IsAPSEnabled())
            {
                case APSColleague.APS_DISABLE:
                    setting.value = "FALSE";
                    break;
                case APSColleague.SENSOR_NONE:
                    setting.value = "SENSOR_NONE";
                    break;
                case APSColleague.SENSOR_BROKEN:
                    setting.value = "SENSOR_BROKEN";
                    break;
                default:
                    setting.value = "TRUE";
                    break;
            }
            Constants.DbgWriteLine("APS Enabled: " + setting.value);
            return setting;
        }
        private Setting GetSensitivityRange(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szSensitivityRange;
            // The range is reported here but SetAPSSettings has no branch for it, so callers
            // cannot change it.
            setting.value = control.GetSensitivityRange().ToString();
            return setting;
        }
        private Setting GetManualSensitivitySetting(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szSensitivitySetting;
            setting.value = control.GetSensitivityRequestLevel().ToString();
            return setting;
        }
        private Setting GetAutoDisableSetting(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szAutoDisable;
            // Only a driver value of exactly 1 reads as "TRUE"; 0 and every other value read as
            // "FALSE". The snooze, pen, touch and proximity readers use the same rule.
            if (control.GetAutoDisable() == 1) setting.value = "TRUE";
            else setting.value = "FALSE";
            Constants.DbgWriteLine("AutoDisable: " + setting.value);
            return setting;
        }
        private Setting GetSnoozeSetting(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szSnoozeSetting;
            if (control.GetSnoozeEnableDisable() == 1) setting.value = "TRUE";
            else setting.value = "FALSE";
            Constants.DbgWriteLine("Snooze: " + setting.value);
            return setting;
        }
        private Setting GetSnoozeTime(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szSnoozeTime;

            // The driver reports seconds. Only 30, 60, 120 and 180 are mapped, to minutes, so 120
            // gives "2". For any other count no value is assigned here.
            uint seconds = control.GetSnoozeTime();

            if (seconds == 30)
                setting.value = "0.5";
            else if (seconds == 60)
                setting.value = "1";
            else if (seconds == 120)
                setting.value = "2";
            else if (seconds == 180)
                setting.value = "3";

            Constants.DbgWriteLine("Snooze Time: " + seconds.ToString());
            return setting;
        }
        private Setting GetPenSetting(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szPenSetting;
            if (control.GetPenInputSetting() == 1) setting.value = "TRUE";
            else setting.value = "FALSE";
            Constants.DbgWriteLine("Pen: " + setting.value);
            return setting;
        }
        private Setting GetPenDelayTime(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szPenDelayTime;
            // Driver readings of 0, 5000 and 10000 map to "0", "5" and "10". Any other reading,
            // 15000 included, reports "15".
            uint seconds = control.GetPenDelayTime();
            if (seconds == 0) setting.value = "0";
            else if (seconds == 5000) setting.value = "5";
            else if (seconds == 10000) setting.value = "10";
            else setting.value = "15";
            Constants.DbgWriteLine("Pen Time: " + setting.value);
            return setting;
        }
        private Setting GetTouchSetting(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szTouchSetting;
            if (control.GetTouchInputSetting() == 1) setting.value = "TRUE";
            else setting.value = "FALSE";
            Constants.DbgWriteLine("Touch: " + setting.value);
            return setting;
        }
        private Setting GetPSensorSetting(APSControl control)
        {
            Setting setting = new Setting();
            setting.key = APSContractConstants.Get.szPSensorSetting;
            if (control.GetPSensorSetting() == 1) setting.value = "TRUE";
            else setting.value = "FALSE";
            Constants.DbgWriteLine("PSensor: " + setting.value);
            return setting;
        }
        /// <summary>
        /// Only snooze-time entries are acted on, and each one snoozes immediately for that many
        /// minutes, passed to the driver as seconds, so "0.5" -&gt; 30. The error code is always 0.
        /// </summary>
        public async Task<BrokerResponseTask> SendSnoozeCommand(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            int error = 0;
            APSControl control = new APSControl();
            // request.Command.Parameter holds a serialized APSSettingsRequest. Entries with any
            // other key are skipped, and no driver load is attempted first.
            APSSettingsRequest settings_request = Evritra.Modern.Utilities.Services.Serializer.Deserialize<APSSettingsRequest>(request.Command.Parameter);

            foreach (Setting setting in settings_request.List.Items)
            {
                if (setting.key == APSContractConstants.Get.szSnoozeTime)
                {
                    // Double.Parse throws on text that is not a number, so one bad entry ends the
                    // handler before its reply is built. The int cast truncates: "0.25" gives 15
                    // seconds and "0.01" gives 0.
                    SendSnoozeNowCommand((int)(Double.Parse(setting.value, CultureInfo.InvariantCulture) * 60), control);
                }
            }
            return CreateSetResponse(error);
        }
        private void SendSnoozeNowCommand(int time, APSControl control)
        {
            control.SnoozeNow(time);
        }

        /// <summary>
        /// Calls LaunchCPL on a new APSControl without loading the driver first, and always replies
        /// with error code 0.
        /// </summary>
        public async Task<BrokerResponseTask> RunCPLCommand(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            int error = 0;
            APSControl control = new APSControl();

            LaunchCPLCommand(control);

            return CreateSetResponse(error);
        }
        private void LaunchCPLCommand(APSControl control)
        {
            control.LaunchCPL();
        }

        public async Task<BrokerResponseTask> UnloadDriverDLL(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            int error = 0;

            // Unloads without first checking IsAPSDriverLoaded. The reply is error code 0 whatever
            // the unload did.
            APSControl control = new APSControl();
            control.UnloadAPSDriver();

            return CreateSetResponse(error);
        }

        /// <summary>
        /// Builds the reply for the write commands: a CommonResponse carrying the given code,
        /// serialized and marked finished at 100 percent.
        /// </summary>
        private BrokerResponseTask CreateSetResponse(int error)
        {
            CommonResponse cresponse = new CommonResponse();
            cresponse.ErrorCode = error.ToString();

            ContractResponse response = new ContractResponse();
            response.ContractVersion = APSContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Evritra.Modern.Utilities.Services.Serializer.Serialize(cresponse);
            response.Response.DataType = APSContractConstants.Get.DataTypeCommonResponse;

            BrokerResponseTask brokerResponse = new BrokerResponseTask();
            brokerResponse.ContractResponse = response;
            brokerResponse.IsComplete = true;
            brokerResponse.PercentageComplete = 100;

            return brokerResponse;
        }
        /// <summary>
        /// Applies settings in the request's list order, loading the driver first if needed. Keys
        /// must match the contract names exactly, and an unmatched key, the sensitivity range
        /// included, is ignored. A key sent twice is applied twice, so the later value is the last
        /// one passed to the driver. An exception from a parser ends the loop, and the settings
        /// applied before it stay applied.
        /// </summary>
        public async Task<BrokerResponseTask> SetAPSSettings(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            int error = 0;
            APSControl control = new APSControl();

            if (control.IsAPSDriverLoaded() != APSColleague.APS_AVAILABLE)
            {
                control.LoadAPSDriver();
            }
            APSSettingsRequest settings_request = Evritra.Modern.Utilities.Services.Serializer.Deserialize<APSSettingsRequest>(request.Command.Parameter);

            foreach (Setting setting in settings_request.List.Items)
            {
                if (setting.key == APSContractConstants.Get.szIsAPSEnabled)
                {
                    SetAPSEnable(setting.value, control);
                }
                else if (setting.key == APSContractConstants.Get.szSensitivitySetting)
                {
                    SetManualSensitivitySetting(setting.value, control);
                }
                else if (setting.key == APSContractConstants.Get.szAutoDisable)
                {
                    SetAutoDisableSetting(setting.value, control);
                }
                else if (setting.key == APSContractConstants.Get.szSnoozeSetting)
                {
                    SetSnoozeSetting(setting.value, control);
                }
                else if (setting.key == APSContractConstants.Get.szSnoozeTime)
                {
                    SetSnoozeTimeSetting(setting.value, control);
                }
                else if (setting.key == APSContractConstants.Get.szPenSetting)
                {
                    SetPenSetting(setting.value, control);
                }
                else if (setting.key == APSContractConstants.Get.szPenDelayTime)
                {
                    SetPenDelayTime(setting.value, control);
                }
                else if (setting.key == APSContractConstants.Get.szTouchSetting)
                {
                    SetTouchSetting(setting.value, control);
                }
                else if (setting.key == APSContractConstants.Get.szPSensorSetting)
                {
                    SetPSensorSetting(setting.value, control);
                }
            }

            return CreateSetResponse(error);
        }
        /// <summary>
        /// "True" in any case, such as "TRUE", enables. Any other value disables.
        /// </summary>
        private void SetAPSEnable(string blSetValue, APSControl control)
        {
            if (String.Equals(blSetValue, "True", StringComparison.OrdinalIgnoreCase))
                control.SetAPSEnableDisable(1);
            else
                control.SetAPSEnableDisable(0);
        }
        private void SetManualSensitivitySetting(string szSetValue, APSControl control)
        {
            // Int32.Parse uses the current culture and throws on text that is not a whole number,
            // for example "2.5". That exception leaves SetAPSSettings before its reply is built.
            int level = Int32.Parse(szSetValue);
            control.SetManualSensitivitySetting(level);
        }
        private void SetAutoDisableSetting(string szSetValue, APSControl control)
        {
            if (String.Equals(szSetValue, "True", StringComparison.OrdinalIgnoreCase))
                control.SetAutoDisable(1);
            else
                control.SetAutoDisable(0);
        }
        private void SetSnoozeSetting(string szSetValue, APSControl control)
        {
            if (String.Equals(szSetValue, "True", StringComparison.OrdinalIgnoreCase))
                control.SetSnoozeEnableDisable(1);
            else
                control.SetSnoozeEnableDisable(0);
        }
        /// <summary>
        /// Minutes become seconds, for example "0.5" -&gt; 30 and "3" -&gt; 180. Text that does not
        /// parse is ignored. The decimal separator is always '.', whatever the culture.
        /// </summary>
        private void SetSnoozeTimeSetting(string szSetValue, APSControl control)
        {
            double time = 0;

            if (Double.TryParse(szSetValue, CultureInfo.InvariantCulture, out time))
            {
                time = time * 60;
                control.SetSnoozeTime((int)time);
            }
        }
        private void SetPenSetting(string szSetValue, APSControl control)
        {
            if (String.Equals(szSetValue, "True", StringComparison.OrdinalIgnoreCase))
                control.SetPenInputSetting(1);
            else
                control.SetPenInputSetting(0);
        }
        private void SetPenDelayTime(string szSetValue, APSControl control)
        {

            // Values are compared exactly as text, so "5" sends 5 but " 5" or "05" falls through.
            // Every value other than "0", "5" and "10" sends 15.
            if (szSetValue == "0") control.SetPenDelayTime(0);
            else if (szSetValue == "5") control.SetPenDelayTime(5);
            else if (szSetValue == "10") control.SetPenDelayTime(10);
            else control.SetPenDelayTime(15);
        }
        private void SetTouchSetting(string szSetValue, APSControl control)
        {
            if (String.Equals(szSetValue, "True", StringComparison.OrdinalIgnoreCase))
                control.SetTouchInputSetting(1);
            else
                control.SetTouchInputSetting(0);
        }
        private void SetPSensorSetting(string szSetValue, APSControl control)
        {
            if (String.Equals(szSetValue, "True", StringComparison.OrdinalIgnoreCase))
                control.SetPSensorSetting(1);
            else
                control.SetPSensorSetting(0);
        }

        /// <summary>
        /// Pushes one shock status without ending the request. The task is marked unfinished at 0
        /// percent with the largest keep-alive, and the whole task, not just its data, is
        /// serialized before the callback gets it. A null callback means nothing is sent, and the
        /// callback's bool result is ignored.
        /// </summary>
        public void ResponceImmediately(Func<string, bool> intermediateResponseFunction, string szShockStatus)
        {
            if (intermediateResponseFunction == null)
                return;

            BrokerResponseTask ResponseTask = new BrokerResponseTask();
            ResponseTask.IsComplete = false;
            ResponseTask.PercentageComplete = 0;
            ResponseTask.KeepAliveMinutes = int.MaxValue;

            ContractResponse response = new ContractResponse();
            response.ContractVersion = APSContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Evritra.Modern.Utilities.Services.Serializer.Serialize(CreateResponceResult(szShockStatus));
            response.Response.DataType = APSContractConstants.Get.DataTypeAPSResponse;

            ResponseTask.ContractResponse = response;

            string Response = Evritra.Modern.Utilities.Services.Serializer.Serialize(ResponseTask);
            intermediateResponseFunction(Response);
        }

        /// <summary>
        /// Builds the single-entry list, keyed by the shock-status name, that both the interim and
        /// the final shock replies carry.
        /// </summary>
        public APSSettingsResponse CreateResponceResult(string szValue)
        {
            APSSettingsResponse settings = new APSSettingsResponse();
            SettingList list = new SettingList();
            Setting setting = new Setting { key = APSContractConstants.Get.szShockStatus, value = szValue };
            list.Items.Add(setting);
            settings.List = list;
            return settings;
        }

        /// <summary>
        /// The final counterpart of ResponceImmediately: it carries the same payload but is
        /// finished at 100 percent and is returned rather than sent through the callback.
        /// </summary>
        public BrokerResponseTask CreateResponseTask(string szValue)
        {
            BrokerResponseTask ResponseTask = new BrokerResponseTask();
            ResponseTask.IsComplete = true;
            ResponseTask.PercentageComplete = 100;
            ContractResponse response = new ContractResponse();
            response.ContractVersion = APSContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.DataType = APSContractConstants.Get.DataTypeAPSResponse;
            response.Response.Data = Evritra.Modern.Utilities.Services.Serializer.Serialize(CreateResponceResult(szValue));
            ResponseTask.ContractResponse = response;
            return ResponseTask;
        }

        /// <summary>
        /// Same as CreateGetResponse, except that the task is marked unfinished at 0 percent.
        /// </summary>
        private BrokerResponseTask CreateGetShockResponse(SettingList list)
        {
            APSSettingsResponse setting_response = new APSSettingsResponse();
            setting_response.List = list;

            ContractResponse response = new ContractResponse();
            response.ContractVersion = APSContractConstants.Get.ContractVersion;
            response.Response = new ResponseData();
            response.Response.Data = Evritra.Modern.Utilities.Services.Serializer.Serialize(setting_response);
            response.Response.DataType = APSContractConstants.Get.DataTypeAPSResponse;

            BrokerResponseTask brokerResponse = new BrokerResponseTask();
            brokerResponse.ContractResponse = response;
            brokerResponse.IsComplete = false;
            brokerResponse.PercentageComplete = 0;

            return brokerResponse;
        }

        /// <summary>
        /// Loads the driver if needed, waits in GetShockLevel until polling ends, and answers with
        /// the last status as a finished reply. No poll ever produces "INIT", so the first poll
        /// always counts as a change and is pushed at once.
        /// </summary>
        public async Task<BrokerResponseTask> GetShockStatus(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            APSControl control = new APSControl();

            if (control.IsAPSDriverLoaded() != APSColleague.APS_AVAILABLE)
            {
                Constants.DbgWriteLine("GetShockStatus() Load APS driver");
                control.LoadAPSDriver();
            }

            string szPrevStatus = "INIT";
            string szCurrentStatus = await GetShockLevel(intermediateResponseFunction, control, szPrevStatus, cancellationToken);
            return CreateResponseTask(szCurrentStatus);
        }

        /// <summary>
        /// Polls while the driver is available. Each status change is pushed at once and restarts
        /// the timeout. Cancelling the caller's token ends the polling.
        /// </summary>
        public async Task<string> GetShockLevel(Func<string, bool> intermediateResponseFunction, APSControl control, string szPrevShockStatus, CancellationToken cancellationToken)
        {
            // This source only times the quiet period. It is separate from the caller's
            // cancellationToken, which ends polling on its own.
            CancellationTokenSource tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(dwLoopTimer));
            CancellationToken token = tokenSource.Token;
            string szCurrentStatus;

            // Polling also stops as soon as the driver is no longer available. The last status
            // seen is then returned.
            while (!cancellationToken.IsCancellationRequested && control.IsAPSDriverLoaded() == APSColleague.APS_AVAILABLE)
            {
                // Driver states are folded into a few status words. The sensor states map to
                // "RUNNING", the head-park states to "STOPPED", and any state not listed to
                // "UNKNOWN".
                switch (control.IsAPSEnabled())
                {
                    case APSColleague.SENSOR_ZERO_G:
                    case APSColleague.SENSOR_FALLING:
                    case APSColleague.SENSOR_NORMAL:
                    case APSColleague.SENSOR_CERTAIN_SHOCK:
                    case APSColleague.SENSOR_MAYBE_SHOCK:
                        szCurrentStatus = "RUNNING";
                        break;
                    case APSColleague.HEAD_PARKED:
                    case APSColleague.HEAD_PARKED_IN_PROGRESS:
                    case APSColleague.HEAD_PARKED_FAILURE:
                        szCurrentStatus = "STOPPED";
                        break;
                    case APSColleague.APS_DISABLE:
                        szCurrentStatus = "DISABLE";
                        break;
                    case APSColleague.SENSOR_NONE:
                    case APSColleague.SENSOR_BROKEN:
                        szCurrentStatus = "SENSOR_BROKEN";
                        break;
                    case APSColleague.SENSOR_STATUS_CANCELVEHICLEVIBRATION:
                        szCurrentStatus = "CANCELVEHICLEVIBRATION";
                        break;
                    case APSColleague.SENSOR_STATUS_SNOOZE:
                        szCurrentStatus = "SNOOZE";
                        break;
                    default:
                        szCurrentStatus = "UNKNOWN";
                        break;
                }

                Constants.DbgWriteLine("Current shock stauts " + szCurrentStatus);

                if (szPrevShockStatus != szCurrentStatus)
                {
                    Constants.DbgWriteLine("Shock state is changed: " + szPrevShockStatus + " -> " + szCurrentStatus);
                    // The old source is disposed and a fresh 30-second one takes its place. A
                    // status that keeps changing therefore never times out, while a steady one
                    // ends polling after about 30 seconds.
                    tokenSource.Dispose();
                    tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(dwLoopTimer));
                    token = tokenSource.Token;
                    szPrevShockStatus = szCurrentStatus;
                    ResponceImmediately(intermediateResponseFunction, szCurrentStatus);
                }

                // On timeout the method returns only while the driver is still available.
                // Otherwise the loop condition ends polling at the next check. The token stays
                // cancelled once timed out, so this branch is entered on every pass after that.
                if (token.IsCancellationRequested)
                {
                    Constants.DbgWriteLine("CancellationRequested.");
                    if (control.IsAPSDriverLoaded() == APSColleague.APS_AVAILABLE)
                    {
                        tokenSource.Dispose();
                        return szPrevShockStatus;
                    }
                }
                // The delay observes neither token, so a cancellation is noticed up to one
                // interval late.
                await Task.Delay(dwPollingInterval);
            }

            Constants.DbgWriteLine("GetShockLevel EXIT");
            tokenSource.Dispose();
            return szPrevShockStatus;
        }
    }

    /// <summary>
    /// Debug.WriteLine is conditional on DEBUG, so these trace lines produce output only when this
    /// assembly is built with DEBUG defined.
    /// </summary>
    public class Constants
    {
        public static void DbgWriteLine(string szOutput)
        {
            System.Diagnostics.Debug.WriteLine(szOutput);
        }
    }
}
