/*
 * Sends outgoing requests as JSON-RPC lines and routes each response to the callback stored under
 * its id. Ids come from a shared counter. The message loop's ReverseMessageResponseReceived event
 * delivers responses to ResponseReceived.
 */
namespace Microsoft.Workbench.Messaging.MessageServer
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using SDK;
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    /// <summary>
    /// The message hub is responsible for passing messages from the model to the view and handling the
    /// mapping between <see cref="IOutgoingMessage" /> and subsequent <see cref="IOutgoingMessageResponse" />.
    /// </summary>
    internal sealed class MessageHub
    {
        private readonly Action<string> _outputFn;
        private readonly ConcurrentDictionary<long, Action<IOutgoingMessageResponse>> _callbacks;

        private long _lastMessageId;

        public MessageHub(MessageLoop messageLoop, Action<string> outputFn)
        {
            messageLoop.ReverseMessageResponseReceived += (sender, response) => ResponseReceived(response);
            _outputFn = outputFn;
            _callbacks = new ConcurrentDictionary<long, Action<IOutgoingMessageResponse>>();
        }

        public void SendMessage(IOutgoingMessage message, Action<IOutgoingMessageResponse> callback)
        {
            // Null data is sent as an empty object. Otherwise property names become camelCase,
            // while dictionary keys and explicitly named properties keep their spelling.
            string serializedData = message.Data == null ? "{}" : JsonConvert.SerializeObject(message.Data, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver { NamingStrategy = new CamelCaseNamingStrategy(processDictionaryKeys: false, overrideSpecifiedNames: false) } });
            var messageId = Interlocked.Increment(ref _lastMessageId);
            // The callback is stored before the line is written, so an early response still finds
            // it.
            _callbacks[messageId] = callback;

            _outputFn($@"{{""jsonrpc"": ""2.0"", ""id"": {messageId}, ""opCode"": ""{message.OpCode}"", ""data"": {serializedData}}}");
        }

        private void ResponseReceived(IOutgoingMessageResponse response)
        {
            Action<IOutgoingMessageResponse> callback;
            // TryRemove makes each callback run at most once. A response with an unknown or
            // already used id is dropped.
            if (_callbacks.TryRemove(response.Id, out callback))
            {
                callback(response);
            }
        }
    }
}
