/*
 * Turns one JSON line into an incoming message. Objects with an "opCode" become requests, built by
 * reflection from a table of message types; all other objects become responses to messages this
 * side sent. The constructor builds the table once, mapping each type's opcode to a function that
 * deserializes "data" into the declared arguments type and then calls the matching constructor.
 * Any failure while parsing a request is captured in a placeholder request that keeps the message
 * id, so the caller still has an id to answer.
 */
namespace Microsoft.Workbench.Messaging.MessageServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SDK;

    /// <summary>
    /// Converter from Newtonsoft.Json to IIncomingMessage. This is a non-trivial type because the IIncomingMessage inherits
    /// from a bunch of interfaces and the type itself is private so we can't just tell Newtonsoft to make an instance of it.
    /// </summary>
    internal sealed class IncomingMessageJsonConverter : JsonConverter
    {
        /// <summary>
        /// Stands in for a request whose opcode was unknown or whose arguments or construction
        /// failed, and carries the exception in DeserializationException.
        /// </summary>
        private class MalformedRequestMessage : IRequestMessage
        {
            public MalformedRequestMessage(int id, Exception innerException)
            {
                Id = id;
                DeserializationException = innerException;
            }

            public int Id { get; }

            public Exception DeserializationException { get; }

            public IncomingMessageType IncomingMessageType => IncomingMessageType.Request;

            public Task<IIncomingMessageResult> Execute(IDictionary<string, object> availableModules, CancellationToken cancellationToken)
            {
                throw new InvalidOperationException("Malformed messages cannot be executed");
            }
        }

        private readonly Dictionary<string, Func<int, JToken, JsonSerializer, IRequestMessage>> _parserTable;

        public IncomingMessageJsonConverter(IEnumerable<Type> messageTypes)
        {
            // The attribute's ArgumentsType picks the constructor: (int, ArgumentsType) when it is
            // not void, otherwise (int) alone. Two types sharing an opcode make ToDictionary throw
            // here.
            _parserTable = messageTypes.Select(x => new { messageType = x, metadata = x.GetTypeInfo().GetCustomAttribute<MessageMetadataAttribute>() }).Select(x => new { x.messageType, x.metadata, argumentsType = x.metadata.ArgumentsType }).Select(x => new { x.messageType, x.metadata, constructor = x.messageType.GetTypeInfo().GetConstructor(x.metadata.ArgumentsType != typeof(void) ? new Type[] { typeof(int), x.metadata.ArgumentsType } : new Type[] { typeof(int) }) }).Select(x => new { x, parseFn = new Func<int, JToken, JsonSerializer, IRequestMessage>((int messageId, JToken args, JsonSerializer serializer) => {
                // One leading underscore is stripped from every property name before binding, so
                // "_idToCancel" binds as "idToCancel".
                object argsObj = x.metadata.ArgumentsType != typeof(void) ? serializer.Deserialize(StripLeadingUnderscoreFromNames(args).CreateReader(), x.metadata.ArgumentsType) : null;
                // A "data" value that deserializes to null is passed on as null arguments.
                return (IRequestMessage) x.constructor.Invoke(x.metadata.ArgumentsType != typeof(void) ? new object[] { messageId, argsObj } : new object[] { messageId });
            }) }).Select(x => new { opCode = x.x.metadata.Opcode, parseFn = x.parseFn }).ToDictionary(p => p.opCode, p => p.parseFn);
        }

        /// <summary>
        /// Builds a new token tree instead of changing the input. Only object property names
        /// change, and scalar values are returned unchanged.
        /// </summary>
        private static JToken StripLeadingUnderscoreFromNames(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return new JObject(token.Children<JProperty>().Select(p => new JProperty(StripLeadingUnderscore(p.Name), StripLeadingUnderscoreFromNames(p.Value))));

                case JTokenType.Array:
                    return new JArray(token.Select(StripLeadingUnderscoreFromNames));

                default:
                    return token;
            }
        }

        private static string StripLeadingUnderscore(string name)
        {
            // Only one underscore is removed, so "__a" becomes "_a", and an empty name is returned
            // as it is.
            if (name.Length > 0 && name[0] == '_')
            {
                return name.Substring(1);
            }

            return name;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new InvalidOperationException("Incoming messages cannot be serialized");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var obj = JObject.Load(reader);
            int messageId = (int)(long)obj["messageId"];

            var opCode = (string)obj["opCode"];
            if (opCode != null)
            {
                try
                {
                    // An unknown opcode makes this lookup throw. That exception, like any from
                    // parsing or the constructor, becomes a MalformedRequestMessage with the same
                    // id.
                    var parseFn = _parserTable[opCode];
                    return parseFn(messageId, obj["data"], serializer);
                }
                catch (Exception e)
                {
                    return new MalformedRequestMessage(messageId, e);
                }
            }

            var result = obj["result"];
            var error = obj["error"];
            // A response is a success only when "result" is present and not JSON null. For
            // example, {"messageId":3,"result":null,"error":{...}} yields an Error response that
            // carries the error token.
            bool success = (result?.Type ?? JTokenType.Null) != JTokenType.Null;
            return new OutgoingMessageResponse(
                messageId,
                success ? MessageResponseType.Success : MessageResponseType.Error,
                success ? result : error);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IIncomingMessage);
        }

        public override bool CanRead => true;

        /// <summary>
        /// With CanWrite false, the serializer does not call WriteJson for writing.
        /// </summary>
        public override bool CanWrite => false;
    }
}
