using APS_Core;
using Evritra.Modern.Contracts.APS;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ThinkAPSPlugin;
using Xunit;
using G = Evritra.Modern.Contracts.APS.APSContractConstants.Get;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThinkAPSPlugin.Tests
{
    // The driver stand-in keeps one device per process, so each test sets the state it needs.
    public class PluginEntryTests
    {
        /// <summary>
        /// Tests create and delete this file to decide whether Get-Capabilities finds the driver
        /// installed, which changes every capability it reports.
        /// </summary>
        private const string DriverFile = "C:\\Windows\\System32\\drivers\\ApsX86.sys";

        /// <summary>
        /// xUnit builds a new instance for each test, so this list starts empty in every test.
        /// </summary>
        private readonly List<string> _intermediate = new List<string>();

        /// <summary>
        /// keyValues alternate key and value, so Send(cmd, "SnoozeTime", "2") sends one Setting
        /// SnoozeTime=2, and an odd count throws IndexOutOfRangeException at i + 1. With no pairs,
        /// Parameter stays null. Each call uses a new PluginEntry and a new unset event, so only
        /// the driver's static state links calls. A null plugin result gives null.
        /// </summary>
        private BrokerResponseTask Send(string command, params string[] keyValues)
        {
            string parameter = null;
            if (keyValues.Length > 0)
            {
                SettingList list = new SettingList();
                for (int i = 0; i < keyValues.Length; i += 2)
                    list.Items.Add(new Setting { key = keyValues[i], value = keyValues[i + 1] });
                parameter = Serializer.Serialize(new APSSettingsRequest { List = list });
            }
            ContractRequest request = new ContractRequest { ContractName = G.ContractName, Command = new ContractCommandRequest { Name = command, Parameter = parameter } };
            string response = new PluginEntry().HandleAppRequest(Serializer.Serialize(request), xml => { _intermediate.Add(xml); return true; }, new ManualResetEvent(false));
            return response == null ? null : Serializer.Deserialize<BrokerResponseTask>(response);
        }

        /// <summary>
        /// Chooses the payload type by DataType. Any type other than CapabilityResponse,
        /// CommonResponse included, is read as an APSSettingsResponse. The result keeps response
        /// order, so the asserts also check key order.
        /// </summary>
        private static string[] Pairs(BrokerResponseTask task)
        {
            string data = task.ContractResponse.Response.Data;
            if (task.ContractResponse.Response.DataType == G.DataTypeCapabilityResponse)
                return Serializer.Deserialize<CapabilityResponse>(data).List.Items.Select(item => item.key + "=" + item.value).ToArray();
            return Serializer.Deserialize<APSSettingsResponse>(data).List.Items.Select(item => item.key + "=" + item.value).ToArray();
        }

        private static string ErrorCode(BrokerResponseTask task)
        {
            return Serializer.Deserialize<CommonResponse>(task.ContractResponse.Response.Data).ErrorCode;
        }

        /// <summary>
        /// A fresh APSControl sees the same static state as the instances the plugin uses.
        /// </summary>
        private static bool DriverLoaded()
        {
            return new APSControl().IsAPSDriverLoaded() == APSColleague.APS_AVAILABLE;
        }

        [Fact]
        public void GetCapabilitiesWithoutDriverFileGivesFallbacks()
        {
            // File.Delete does not throw when the file is absent. Without the file, every flag
            // falls back to False and the HDD count to -99.
            File.Delete(DriverFile);
            BrokerResponseTask task = Send(G.CommandNameGetCapabilities);
            Assert.True(task.IsComplete);
            Assert.Equal(new[] { "IsAPSInstalled=False", "SensorStatus=False", "PenAbility=False", "TouchAbility=False", "PSensorAbility=False", "NumberofHDDs=-99" }, Pairs(task));
        }

        [Fact]
        public void GetCapabilitiesWithDriverFileReadsDeviceAndUnloadsOnlyDriverItLoaded()
        {
            // Unloading first means the first Get-Capabilities finds the driver unloaded and must
            // load it itself.
            Send(G.CommandNameUnloadDriverDLL);
            File.WriteAllText(DriverFile, "");
            try
            {
                BrokerResponseTask task = Send(G.CommandNameGetCapabilities);
                Assert.Equal(new[] { "IsAPSInstalled=True", "SensorStatus=True", "PenAbility=True", "TouchAbility=True", "PSensorAbility=False", "NumberofHDDs=1" }, Pairs(task));
                // Get-Capabilities unloaded the driver it had loaded to read the device.
                Assert.False(DriverLoaded());

                // Get-Settings leaves the driver loaded, and the following Get-Capabilities must
                // not unload a driver it found already loaded.
                Send(G.CommandNameGetAPSSettings);
                Send(G.CommandNameGetCapabilities);
                Assert.True(DriverLoaded());
            }
            finally
            {
                File.Delete(DriverFile);
            }
        }

        [Fact]
        public void GetAPSSettingsListsTenKeysInOrder()
        {
            string[] keys = Pairs(Send(G.CommandNameGetAPSSettings)).Select(pair => pair.Split('=')[0]).ToArray();
            Assert.Equal(new[] { "IsAPSEnabled", "SensitivityRange", "SensitivitySetting", "AutoDisable", "SnoozeSetting", "SnoozeTime", "PenSetting", "PenDelayTime", "TouchSetting", "PSensorSetting" }, keys);
        }

        [Fact]
        public void SetAPSSettingsChangesWhatGetAPSSettingsReports()
        {
            BrokerResponseTask task = Send(G.CommandNameSetAPSSettings, G.szIsAPSEnabled, "True", G.szSensitivitySetting, "6", G.szAutoDisable, "False",
                G.szSnoozeTime, "2", G.szPenSetting, "True", G.szPenDelayTime, "10", G.szTouchSetting, "False");
            Assert.Equal("0", ErrorCode(task));
            // A snooze time that is not a number must not throw and must leave SnoozeTime at 2,
            // unlike the bad sensitivity level below.
            Send(G.CommandNameSetAPSSettings, G.szSnoozeTime, "soon");
            Assert.Equal(new[] { "IsAPSEnabled=TRUE", "SensitivityRange=9", "SensitivitySetting=6", "AutoDisable=FALSE", "SnoozeSetting=TRUE",
                "SnoozeTime=2", "PenSetting=TRUE", "PenDelayTime=10", "TouchSetting=FALSE", "PSensorSetting=FALSE" }, Pairs(Send(G.CommandNameGetAPSSettings)));
        }

        [Fact]
        public void SetAPSSettingsTakesBackWhatGetAPSSettingsReportsAndStopsAtBadLevel()
        {
            Send(G.CommandNameSetAPSSettings, G.szIsAPSEnabled, "True", G.szAutoDisable, "True", G.szSnoozeSetting, "True", G.szSnoozeTime, "0.5",
                G.szPenSetting, "True", G.szTouchSetting, "True");
            string[] reported = Pairs(Send(G.CommandNameGetAPSSettings));
            // Flattens each "key=value" into a key and a value, feeding everything back, the
            // upper-case TRUE/FALSE and SensitivityRange included. The report must come back
            // unchanged.
            Send(G.CommandNameSetAPSSettings, reported.SelectMany(pair => pair.Split('=')).ToArray());
            Assert.Equal(reported, Pairs(Send(G.CommandNameGetAPSSettings)));

            // APS disabled here, so the next assert can show that the later IsAPSEnabled=True in
            // the failing request was never applied.
            Send(G.CommandNameSetAPSSettings, G.szIsAPSEnabled, "False");

            // Settings are applied in list order. "high" throws FormatException out of
            // HandleAppRequest before IsAPSEnabled is reached.
            Assert.Throws<FormatException>(() => Send(G.CommandNameSetAPSSettings, G.szSensitivitySetting, "high", G.szIsAPSEnabled, "True"));
            Assert.Equal("IsAPSEnabled=FALSE", Pairs(Send(G.CommandNameGetAPSSettings))[0]);
        }

        [Fact]
        public void HandlersTraceWhatTheDriverReports()
        {
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            // Removed in finally so the listener does not keep capturing in later tests.
            Trace.Listeners.Add(listener);
            try
            {
                Send(G.CommandNameSetAPSSettings, G.szIsAPSEnabled, "True");
                Send(G.CommandNameGetAPSSettings);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("APS Enabled: TRUE", trace.ToString());
        }

        [Fact]
        public void LaunchCPLCommandOpensControlPanel()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal("0", ErrorCode(Send(G.CommandNameLaunchCPLCommand)));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("control panel opened", output.ToString());
        }

        [Fact]
        public void UnloadDriverDLLUnloadsDriver()
        {
            // Loads the driver first, so the unload has something to change.
            Send(G.CommandNameGetAPSSettings);
            Assert.Equal("0", ErrorCode(Send(G.CommandNameUnloadDriverDLL)));
            Assert.False(DriverLoaded());
        }

        [Fact]
        public void UnregisteredCommandIsNotRouted()
        {
            Assert.Null(Send("Get-Nothing"));
        }

        [Fact]
        public void GetShockStatusStreamsChangesThenSnooze()
        {
            Send(G.CommandNameSetAPSSettings, G.szIsAPSEnabled, "True");

            // The final response is complete and carries RUNNING. Exactly one intermediate push,
            // not complete, carries the same status.
            BrokerResponseTask task = Send(G.CommandNameGetShockStatus);
            Assert.True(task.IsComplete);
            Assert.Equal(new[] { "ShockStatus=RUNNING" }, Pairs(task));
            BrokerResponseTask pushed = Serializer.Deserialize<BrokerResponseTask>(Assert.Single(_intermediate));
            Assert.False(pushed.IsComplete);
            Assert.Equal(new[] { "ShockStatus=RUNNING" }, Pairs(pushed));

            // Cleared so Assert.Single sees only pushes from the next request.
            _intermediate.Clear();
            Assert.Equal("0", ErrorCode(Send(G.CommandNameSendSnoozeCommand, G.szSnoozeTime, "1.5")));
            Assert.Equal(new[] { "ShockStatus=SNOOZE" }, Pairs(Send(G.CommandNameGetShockStatus)));
            Assert.Equal(new[] { "ShockStatus=SNOOZE" }, Pairs(Serializer.Deserialize<BrokerResponseTask>(Assert.Single(_intermediate))));
        }
    }
}
