/*
 * Drives a MessageServer through in-memory input and output to check its JSON line protocol in
 * both directions. Each test instance creates a server over the message types in this assembly, a
 * module dictionary and an exclusive scheduler. Start runs on a background task and reads lines
 * that tests write into a channel, and every output line is collected as a string. Incoming
 * requests are bound by opcode to message classes such as Echo, Throw and WaitForCancel below.
 * SendMessage writes outgoing requests and routes the matching responses to a per-call callback.
 * Dispose sends Quit if the loop is still running and waits for Start to end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Workbench.Messaging.MessageServer;
using Microsoft.Workbench.Messaging.SDK;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Execute replies with the bound Text and the modules' 'name' entry, so one reply shows both
    /// argument binding and the modules reaching the handler.
    /// </summary>
    [MessageMetadata(typeof(Arguments), typeof(object), "Echo")]
    public class EchoMessage : IRequestMessage
    {
        private readonly Arguments _arguments;

        public EchoMessage(int id, Arguments arguments)
        {
            Id = id;
            _arguments = arguments;
        }

        public int Id { get; }

        public Exception DeserializationException => null;

        public IncomingMessageType IncomingMessageType => IncomingMessageType.Request;

        public Task<IIncomingMessageResult> Execute(IDictionary<string, object> modules, CancellationToken cancellationToken)
        {
            // The anonymous object's Text and module properties appear as "text" and "module" in
            // the written reply.
            return Task.FromResult<IIncomingMessageResult>(new SuccessResult(Id, new { _arguments.Text, module = modules["name"] }));
        }

        public class Arguments
        {
            public string Text { get; set; }
        }
    }

    /// <summary>
    /// Execute throws, so tests can see a handler exception turned into an error reply.
    /// </summary>
    [MessageMetadata(typeof(object), method: "Throw")]
    public class ThrowMessage : IRequestMessage
    {
        public ThrowMessage(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public Exception DeserializationException => null;

        public IncomingMessageType IncomingMessageType => IncomingMessageType.Request;

        public Task<IIncomingMessageResult> Execute(IDictionary<string, object> modules, CancellationToken cancellationToken)
        {
            throw new InvalidOperationException("boom");
        }
    }

    /// <summary>
    /// Execute finishes only once its cancellation token fires, and then replies "cancelled" as a
    /// success.
    /// </summary>
    [MessageMetadata(typeof(string), method: "WaitForCancel")]
    public class WaitForCancelMessage : IRequestMessage
    {
        public WaitForCancelMessage(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public Exception DeserializationException => null;

        public IncomingMessageType IncomingMessageType => IncomingMessageType.Request;

        public async Task<IIncomingMessageResult> Execute(IDictionary<string, object> modules, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>();
            // The registration is disposed after the wait, so the callback doesn't stay attached
            // to the token.
            using (cancellationToken.Register(() => cancelled.SetResult(true)))
            {
                await cancelled.Task;
            }

            return new SuccessResult(Id, "cancelled");
        }
    }

    public class MessageServerTests : IDisposable
    {
        /// <summary>
        /// ReadLineAsync waits on an unbounded channel, so Start blocks until a test writes a line.
        /// </summary>
        private sealed class ChannelTextReader : TextReader
        {
            public readonly Channel<string> Lines = Channel.CreateUnbounded<string>();

            public override Task<string> ReadLineAsync() => Lines.Reader.ReadAsync().AsTask();
        }

        /// <summary>
        /// Runs each execution directly, with nothing tracked.
        /// </summary>
        private sealed class PassThroughLogger : IMessageLogger
        {
            public Task<IIncomingMessageResult> TrackMessageExecution(IRequestMessage message, Func<Task<IIncomingMessageResult>> execute) => execute();
        }

        /// <summary>
        /// Serves both as an outgoing request and as a notification. Method and Params mirror
        /// OpCode and Data.
        /// </summary>
        private sealed class Outgoing : IOutgoingMessage, INotification
        {
            public string OpCode { get; set; }

            public object Data { get; set; }

            public string Method => OpCode;

            public object Params => Data;
        }

        /// <summary>
        /// A module that the Quit test expects to be disposed; Disposed records whether that
        /// happened.
        /// </summary>
        private sealed class DisposableModule : IDisposable
        {
            public bool Disposed { get; private set; }

            public void Dispose() => Disposed = true;
        }

        /// <summary>
        /// Upper limit for each wait, so a missing reply fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Guard = TimeSpan.FromSeconds(30);
        private readonly ChannelTextReader _input = new ChannelTextReader();
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private readonly DisposableModule _module = new DisposableModule();
        private readonly MessageServer _server;
        private readonly Task _run;

        public MessageServerTests()
        {
            // The error factory turns any failure into an Unknown error carrying the exception
            // text. Each output line is added to _output.
            _server = MessageServer.Create(
                new[] { typeof(MessageServerTests).Assembly },
                new Dictionary<string, object> { { "name", "modules" }, { "disposable", _module } },
                new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler,
                new PassThroughLogger(),
                (message, exception) => new ErrorResult(message.Id, SharedErrorCodes.Unknown, exception.Message, new Dictionary<string, object>()),
                _output.Add);
            // Start runs on the thread pool because it keeps reading until Quit.
            _run = Task.Run(() => _server.Start(_input));
        }

        public void Dispose()
        {
            // A test may already have sent Quit. Otherwise Quit with the unused id 999 stops the
            // loop, and Start must end within Guard.
            if (!_run.IsCompleted)
            {
                Send("{\"messageId\":999,\"opCode\":\"Quit\"}");
                Assert.True(_run.Wait(Guard));
            }
        }

        private void Send(string line) => _input.Lines.Writer.TryWrite(line);

        private string NextLine()
        {
            Assert.True(_output.TryTake(out var line, Guard), "no output");
            return line;
        }

        private JObject Next() => JObject.Parse(NextLine());

        /// <summary>
        /// Sends an Ask request and checks the exact line written. These tests expect ids 1 and 2
        /// for a server's first and second request, with Data's properties in camelCase. The
        /// returned collection receives the response for that id.
        /// </summary>
        private BlockingCollection<IOutgoingMessageResponse> SendAsk(int expectedId)
        {
            var responses = new BlockingCollection<IOutgoingMessageResponse>();
            _server.SendMessage(new Outgoing { OpCode = "Ask", Data = new { QuestionText = "q" } }, responses.Add);
            Assert.Equal($"{{\"jsonrpc\": \"2.0\", \"id\": {expectedId}, \"opCode\": \"Ask\", \"data\": {{\"questionText\":\"q\"}}}}", NextLine());
            return responses;
        }

        private static IOutgoingMessageResponse Take(BlockingCollection<IOutgoingMessageResponse> responses)
        {
            Assert.True(responses.TryTake(out var response, Guard), "no response");
            return response;
        }

        [Fact]
        public void Request_ReachesItsHandlerWithTheModulesAndGetsAResultReply()
        {
            Send("{\"messageId\":7,\"opCode\":\"Echo\",\"data\":{\"text\":\"hello\"}}");

            Assert.Equal("{\"jsonrpc\": \"2.0\", \"id\": 7, \"result\": {\"text\":\"hello\",\"module\":\"modules\"}}", NextLine());
        }

        [Fact]
        public void ArgumentNameWithALeadingUnderscore_Binds()
        {
            // The incoming name '_text' still binds to Text despite its leading underscore.
            Send("{\"messageId\":8,\"opCode\":\"Echo\",\"data\":{\"_text\":\"underscored\"}}");

            Assert.Equal("underscored", (string)Next()["result"]["text"]);
        }

        [Fact]
        public void UnknownOpcodeBadDataAndThrowingHandler_EachGetAnErrorReplyAndTheLoopGoesOn()
        {
            // Three failing lines are followed by a valid one to show the loop keeps running. The
            // test expects the replies in send order.
            Send("{\"messageId\":1,\"opCode\":\"NoSuchOpcode\"}");
            Send("{\"messageId\":2,\"opCode\":\"Echo\",\"data\":{\"text\":{\"not\":\"a string\"}}}");
            Send("{\"messageId\":3,\"opCode\":\"Throw\"}");
            Send("{\"messageId\":4,\"opCode\":\"Echo\",\"data\":{\"text\":\"still here\"}}");

            JObject reply = null;
            for (var id = 1; id <= 3; id++)
            {
                reply = Next();
                Assert.Equal(id, (int)reply["id"]);
                Assert.Null(reply["result"]);
                Assert.Equal(SharedErrorCodes.Unknown, (int)reply["error"]["code"]);
            }

            // After the loop, reply holds id 3, the Throw reply, whose message is the exception
            // text passed through the error factory.
            Assert.Equal("boom", (string)reply["error"]["message"]);
            Assert.Equal("still here", (string)Next()["result"]["text"]);
        }

        [Fact]
        public async Task Quit_DisposesTheModulesSendsNoReplyAndEndsStart()
        {
            Send("{\"messageId\":5,\"opCode\":\"Quit\"}");

            // Quit ends Start itself, so Dispose finds _run completed and sends nothing more.
            await _run.WaitAsync(Guard);
            Assert.True(_module.Disposed);
            // Quit gets no reply line.
            Assert.Empty(_output);
        }

        [Fact]
        public void CancelMessage_CancelsTheRunningRequestAndRepliesSuccess()
        {
            Send("{\"messageId\":10,\"opCode\":\"WaitForCancel\"}");
            Send("{\"messageId\":11,\"opCode\":\"CancelMessage\",\"data\":{\"idToCancel\":10}}");

            // Replies are keyed by id because the test doesn't rely on their order.
            var replies = new Dictionary<int, JObject>();
            for (var i = 0; i < 2; i++)
            {
                var reply = Next();
                replies[(int)reply["id"]] = reply;
            }

            Assert.Equal("cancelled", (string)replies[10]["result"]);
            Assert.True(replies[11].ContainsKey("result"));
        }

        [Fact]
        public void SendMessage_WritesTheRequestAndItsResponseReachesTheCallback()
        {
            var responses = SendAsk(1);

            Send("{\"messageId\": 1, \"result\": {\"answer\": 42}}");

            var response = Take(responses);
            Assert.Equal(1, response.Id);
            Assert.Equal(MessageResponseType.Success, response.ResponseType);
            Assert.Equal(42, (int)((JToken)response.Data)["answer"]);
        }

        [Fact]
        public void Response_WithAMissingOrNullResultIsAnError_AndASecondOneForTheSameIdIsDropped()
        {
            var first = SendAsk(1);
            var second = SendAsk(2);

            // A response with error instead of result reaches the callback as an Error carrying
            // the error object. The later "late" result for id 1 is dropped, and a null result for
            // id 2 also counts as an Error.
            Send("{\"messageId\": 1, \"error\": {\"code\": 3}}");
            Send("{\"messageId\": 1, \"result\": \"late\"}");
            Send("{\"messageId\": 2, \"result\": null}");

            var error = Take(first);
            Assert.Equal(MessageResponseType.Error, error.ResponseType);
            Assert.Equal(3, (int)((JToken)error.Data)["code"]);
            Assert.Equal(MessageResponseType.Error, Take(second).ResponseType);
            // The dropped "late" response never reached the first callback.
            Assert.Empty(first);
        }

        [Fact]
        public void PostNotification_WritesAJsonRpcNotification()
        {
            // The notification is written with method and params, no id, and the data properties
            // in camelCase.
            _server.NotificationsSink.PostNotification(new Outgoing { OpCode = "progress", Data = new { Percent = 50 } });

            Assert.Equal("{\"jsonrpc\":\"2.0\",\"method\":\"progress\",\"params\":{\"percent\":50}}", NextLine());
        }
    }
}
