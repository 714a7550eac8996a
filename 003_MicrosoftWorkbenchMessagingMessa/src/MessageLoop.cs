namespace Microsoft.Workbench.Messaging.MessageServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using SDK;

    internal sealed class MessageLoop : IDisposable
    {
        private readonly JsonSerializer _serializer;
        private readonly TaskScheduler _modelThreadScheduler;
        private readonly MessageProcessor _messageProcessor;

        public MessageLoop(JsonSerializer serializer, IDictionary<string, object> modules, TaskScheduler modelThreadScheduler, IMessageLogger messageLogger, Func<IRequestMessage, Exception, IIncomingMessageResult> exceptionHandler)
        {
            _serializer = serializer;
            _modelThreadScheduler = modelThreadScheduler;
            _messageProcessor = new MessageProcessor(modules, messageLogger, exceptionHandler);
        }

        /// <summary>
        /// Gets or sets a callback for when a reverse request completes. This allows us to bubble incoming responses that
        /// are not over processed on the model thread and cause overlapping requests. <see cref="MessageHub.SendMessage"/> will
        /// queue up any outgoing messages and handle the response returned from here.
        /// </summary>
        public EventHandler<IOutgoingMessageResponse> ReverseMessageResponseReceived { get; set; }

        public void Dispose()
        {
            _messageProcessor.Dispose();
        }

        public void Run(TextReader inputStream, Action<string> outputFn)
        {
            // Completed only when processing a request returns false; that null result ends the
            // read loop.
            var closeLoopCompletionSource = new TaskCompletionSource<string>();
            // Responses are written from whichever thread raises ResponseAvailable.
            _messageProcessor.ResponseAvailable += (sender, response) => { this.SendResponse(response, outputFn); };

            while (true)
            {
                // We do this manually instead of using the AwaitEvent along with an event on TextReader because it's more... obvious.
                var task = Task.WhenAny(inputStream.ReadLineAsync(), closeLoopCompletionSource.Task);
                // Blocks this thread until the next line arrives or the loop is closed.
                task.Wait();

                // A null line also means end of input, which ends the loop as well.
                var line = task.Result.Result;
                if (line == null)
                {
                    // This basically means that the call to Task.WhenAny finished via closeLoopCompletionSource rather than a new message.
                    break;
                }

                // Requests and responses both deserialize to IIncomingMessage through the
                // registered converter.
                var receivedMessage = _serializer.Deserialize<IIncomingMessage>(new JsonTextReader(new StringReader(line)));

                switch (receivedMessage.IncomingMessageType)
                {
                    case IncomingMessageType.Request:
                        ProcessMessage((IRequestMessage)receivedMessage, closeLoopCompletionSource);
                        break;
                    case IncomingMessageType.Response:
                        ProcessReverseMessageResponse((IOutgoingMessageResponse)receivedMessage);
                        break;
                }
            }
        }

        private void ProcessReverseMessageResponse(IOutgoingMessageResponse message)
        {
            // Response callbacks run on the model thread scheduler, so they are serialized with
            // request execution.
            Task.Factory.StartNew(
                () => ReverseMessageResponseReceived(this, message),
                CancellationToken.None,
                TaskCreationOptions.None,
                _modelThreadScheduler);
        }

        private void ProcessMessage(IRequestMessage message, TaskCompletionSource<string> closeLoopCompletionSource)
        {
            // The cancellation is issued before the cancel message is processed, so the target
            // request sees it before this message's own result is sent.
            if (message is CancelMessageMessage cancelMessage)
            {
                Task.Factory.StartNew(
                    async () =>
                    {
                        _messageProcessor.CancelMessage(cancelMessage.IdToCancel);

                        if (!await _messageProcessor.ProcessMessage(cancelMessage))
                        {
                            // Don't think this should get hit really but just in case.
                            closeLoopCompletionSource.SetResult(null);
                        }
                    },
                    CancellationToken.None,
                    TaskCreationOptions.None,
                    _modelThreadScheduler);
            }
            else
            {
                Task.Factory.StartNew(
                    async () =>
                    {
                        if (!await _messageProcessor.ProcessMessage(message))
                        {
                            closeLoopCompletionSource.SetResult(null);
                        }
                    },
                    CancellationToken.None,
                    TaskCreationOptions.None,
                    _modelThreadScheduler);
            }
        }

        private void SendResponse(IIncomingMessageResult result, Action<string> outputFn)
        {
            var writer = new StringWriter();
            _serializer.Serialize(new JsonTextWriter(writer), result.Data);

            var type = result.Succeeded ? "result" : "error";
            // The JSON is built by hand, so result.Data must serialize to valid JSON; a null Data
            // is written as null.
            outputFn($@"{{""jsonrpc"": ""2.0"", ""id"": {result.MessageId}, ""{type}"": {writer}}}");
        }
    }
}
