/*
 * Exposes the plug-in to its host through IPlugin. The constructor binds each APS contract command
 * name to a method on one shared RequestResponder, using a single CommandMapper. A
 * PluginEntryWrapper is built on that same mapper, and both request calls and event calls are
 * passed straight to it. No other state is kept here.
 */
using Evritra.Modern.Contracts.APS;
using Evritra.Modern.ImController.ImClient.Plugin;

namespace ThinkAPSPlugin
{
    public class PluginEntry : IPlugin
    {
        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        /// <summary>
        /// All seven registrations run in the constructor, so they are in place before the host can
        /// call HandleAppRequest on this instance. Some command names differ from the method they
        /// reach: for example, the LaunchCPL command goes to RunCPLCommand and GetCapabilities goes
        /// to GetCapability.
        /// </summary>
        public PluginEntry()
        {
            _requestResponder = new RequestResponder();
            _commandMapper = new CommandMapper();
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            _commandMapper.RegisterRequestCommandHandler(APSContractConstants.Get.ContractName, APSContractConstants.Get.CommandNameGetCapabilities, _requestResponder.GetCapability);
            _commandMapper.RegisterRequestCommandHandler(APSContractConstants.Get.ContractName, APSContractConstants.Get.CommandNameGetAPSSettings, _requestResponder.GetAPSSettings);
            _commandMapper.RegisterRequestCommandHandler(APSContractConstants.Get.ContractName, APSContractConstants.Get.CommandNameSetAPSSettings, _requestResponder.SetAPSSettings);
            _commandMapper.RegisterRequestCommandHandler(APSContractConstants.Get.ContractName, APSContractConstants.Get.CommandNameSendSnoozeCommand, _requestResponder.SendSnoozeCommand);
            _commandMapper.RegisterRequestCommandHandler(APSContractConstants.Get.ContractName, APSContractConstants.Get.CommandNameLaunchCPLCommand, _requestResponder.RunCPLCommand);
            _commandMapper.RegisterRequestCommandHandler(APSContractConstants.Get.ContractName, APSContractConstants.Get.CommandNameGetShockStatus, _requestResponder.GetShockStatus);
            _commandMapper.RegisterRequestCommandHandler(APSContractConstants.Get.ContractName, APSContractConstants.Get.CommandNameUnloadDriverDLL, _requestResponder.UnloadDriverDLL);
        }

        /// <summary>
        /// The response callback and cancel handle are handed on unchanged, and the returned string
        /// is whatever the wrapper produces.
        /// </summary>
        public string HandleAppRequest(string contractRequestXml, System.Func<string, bool> responseFunction, System.Threading.WaitHandle cancelEvent)
        {
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }

        public string HandleEvent(string eventReaction)
        {
            return _pluginEntryWrapper.HandleEvent(eventReaction);
        }
    }
}
