/*
 * Builds the JSON serializer and wires up a MessageLoop, a MessageHub and a NotificationsSink that
 * all share one output function. Create finds types marked with MessageMetadataAttribute in the
 * given assemblies and in this one, and hands them to the incoming-message converter. Start blocks
 * while the loop reads input, SendMessage goes through the hub, and Dispose releases the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Workbench.Messaging.SDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Workbench.Messaging.MessageServer
{
    /// <summary>
    /// An object that can deserialize and validate incoming  messages.
    /// This class does validation and deserialization, hands off execution
    /// to message handlers, and serializes the results.
    /// </summary>
    public class MessageServer : IDisposable
    {
        public INotificationsSink NotificationsSink { get; }
        private readonly Action<string> _outputFn;
        private readonly MessageLoop _messageLoop;
        private readonly MessageHub _messageHub;

        /// <summary>
        /// The constructor is private, so instances come only from Create, which supplies the
        /// configured serializer.
        /// </summary>
        private MessageServer(
            JsonSerializer serializer,
            IDictionary<string, object> modules,
            TaskScheduler modelThreadScheduler,
            IMessageLogger messageLogger,
            Func<IRequestMessage, Exception, IIncomingMessageResult> exceptionHandler,
            Action<string> outputFn)
        {
            this._outputFn = outputFn;
            // The loop receives the same serializer, modules, scheduler, logger and exception
            // handler that Create was given.
            this._messageLoop = new MessageLoop(serializer, modules, modelThreadScheduler, messageLogger, exceptionHandler);
            this._messageHub = new MessageHub(this._messageLoop, outputFn);
            this.NotificationsSink = new NotificationsSink(outputFn, serializer);
        }

        public void Dispose()
        {
            _messageLoop.Dispose();
        }

        public static MessageServer Create(
            IEnumerable<Assembly> assembliesWithMessages,
            IDictionary<string, object> modules,
            TaskScheduler modelThreadScheduler,
            IMessageLogger messageLogger,
            Func<IRequestMessage, Exception, IIncomingMessageResult> exceptionHandler,
            Action<string> outputFn,
            IEnumerable<JsonConverter> jsonConverters = null)
        {
            // This assembly is added to the scan so that its own message types, such as
            // TerminateMessage, can be deserialized.
            var commonDll = typeof(MessageServer).GetTypeInfo().Assembly;
            var serializationTypes = assembliesWithMessages
                .Concat(new[] {commonDll})
                .SelectMany(a => a.GetTypes())
                .Where(t => t.GetTypeInfo().GetCustomAttribute<MessageMetadataAttribute>() != null);
            var customConverter = new IncomingMessageJsonConverter(serializationTypes);
            // Property names become camelCase, but dictionary keys and names set explicitly by
            // attributes stay unchanged. Date-like strings are not parsed into dates, and output
            // has no indentation.
            var serializer = new JsonSerializer
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy(
                        processDictionaryKeys: false,
                        overrideSpecifiedNames: false
                    )
                },
                DateParseHandling = DateParseHandling.None,
                Formatting = Formatting.None,
            };
            // The incoming-message converter is added first. Json.NET uses the first converter
            // that accepts a type, so this one wins over any supplied converter for the same type.
            serializer.Converters.Add(customConverter);

            // Register any other converters
            foreach (var converter in jsonConverters ?? Enumerable.Empty<JsonConverter>())
            {
                serializer.Converters.Add(converter);
            }

            return new MessageServer(
                serializer,
                modules,
                modelThreadScheduler,
                messageLogger,
                exceptionHandler,
                outputFn);
        }

        /// <summary>
        /// Run the message loop (blocking).
        /// </summary>
        /// <param name="inputStream">The stream to read input from.</param>
        public void Start(TextReader inputStream)
        {
            // Only the message loop may call the output function.
            this._messageLoop.Run(inputStream, this._outputFn);
        }

        /// <summary>
        /// Delegates to the hub, which writes through the shared output function and later passes
        /// the reply to the callback.
        /// </summary>
        public void SendMessage(IOutgoingMessage message, Action<IOutgoingMessageResponse> callback)
        {
            this._messageHub.SendMessage(message, callback);
        }
    }
}
