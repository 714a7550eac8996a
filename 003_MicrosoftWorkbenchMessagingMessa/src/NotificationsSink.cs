/*
 * Writes JSON-RPC 2.0 notifications through the output function. It serializes the params with the
 * shared serializer and builds the envelope by string concatenation. The envelope has no id field.
 */
using System.IO;
using Microsoft.Workbench.Messaging.SDK;
using Newtonsoft.Json;

namespace Microsoft.Workbench.Messaging.MessageServer
{
    internal sealed class NotificationsSink : INotificationsSink
    {
        // These are necessary to strictly follow JSON RPC.
        public const string JsonRpcMethodName = "method";
        public const string JsonRpcParamsName = "params";
        private readonly System.Action<string> _outputFn;
        private readonly JsonSerializer _serializer;

        public NotificationsSink(System.Action<string> outputFn, JsonSerializer serializer)
        {
            _outputFn = outputFn;
            _serializer = serializer;
        }

        public void PostNotification(INotification notification)
        {
            // Null params still produce an object, so params is always present.
            var paramsString = "{}";
            if (notification.Params != null)
            {
                var stringBuilder = new StringWriter();
                _serializer.Serialize(new JsonTextWriter(stringBuilder), notification.Params);
                paramsString = stringBuilder.ToString();
            }

            // For example, method "log" with null params gives
            // {"jsonrpc":"2.0","method":"log","params":{}}.
            var outgoingMessage = "{\"jsonrpc\":\"2.0\"," +
                string.Format("\"{0}\":\"{1}\",", JsonRpcMethodName, notification.Method) +
                string.Format("\"{0}\":{1}", JsonRpcParamsName, paramsString) +
                "}";
            _outputFn(outgoingMessage);
        }
    }
}
