// Stand-in for the host's client SDK (the ImController's plug-in interface, its command map and
// wrapper, and the request and response models). The real SDK ships with the host program only.
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using RequestHandler = System.Func<Evritra.Modern.ImController.ImClient.Models.ContractRequest, System.Func<string, bool>, System.Threading.CancellationToken, System.Threading.Tasks.Task<Evritra.Modern.ImController.ImClient.Models.BrokerResponseTask>>;

namespace Evritra.Modern.ImController.ImClient.Plugin
{
    /// <summary>
    /// What the host calls on a loaded plug-in.
    /// </summary>
    public interface IPlugin
    {
        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);

        string HandleEvent(string eventReaction);
    }

    /// <summary>
    /// Maps a contract name and a command name to the handler that answers that command.
    /// </summary>
    public class CommandMapper
    {
        private readonly Dictionary<(string, string), RequestHandler> _requestHandlers = new Dictionary<(string, string), RequestHandler>();

        public void RegisterRequestCommandHandler(string contractName, string commandName, RequestHandler handler)
        {
            _requestHandlers[(contractName, commandName)] = handler;
        }

        internal RequestHandler FindRequestCommandHandler(string contractName, string commandName)
        {
            _requestHandlers.TryGetValue((contractName, commandName), out var handler);
            return handler;
        }
    }

    /// <summary>
    /// Turns the host's XML requests into handler calls through a CommandMapper.
    /// </summary>
    public class PluginEntryWrapper
    {
        private readonly CommandMapper _commandMapper;

        public PluginEntryWrapper(CommandMapper commandMapper)
        {
            _commandMapper = commandMapper;
        }

        /// <summary>
        /// Runs the handler registered for the request's contract and command, and returns its
        /// serialized response, or null when no handler is registered. Setting cancelEvent
        /// cancels the token that the handler gets.
        /// </summary>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            ContractRequest request = Serializer.Deserialize<ContractRequest>(contractRequestXml);
            var handler = _commandMapper.FindRequestCommandHandler(request.ContractName, request.Command.Name);
            if (handler == null)
                return null;

            CancellationTokenSource cancellation = new CancellationTokenSource();
            RegisteredWaitHandle registration = ThreadPool.RegisterWaitForSingleObject(cancelEvent, (state, timedOut) => cancellation.Cancel(), null, Timeout.Infinite, true);
            try
            {
                BrokerResponseTask response = handler(request, responseFunction, cancellation.Token).GetAwaiter().GetResult();
                return Serializer.Serialize(response);
            }
            finally
            {
                registration.Unregister(null);
            }
        }

        /// <summary>
        /// No event handlers can be registered, so no event is answered.
        /// </summary>
        public string HandleEvent(string eventReaction)
        {
            return null;
        }
    }
}

namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractRequest
    {
        public string ContractName { get; set; }
        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandRequest
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
    }

    public class BrokerResponseTask
    {
        public ContractResponse ContractResponse { get; set; }
        public bool IsComplete { get; set; }
        public int PercentageComplete { get; set; }
        public int KeepAliveMinutes { get; set; }
    }

    public class ContractResponse
    {
        public string ContractVersion { get; set; }
        public ResponseData Response { get; set; }
    }

    public class ResponseData
    {
        public string Data { get; set; }
        public string DataType { get; set; }
    }
}
