using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Workbench.Messaging.MessageServer;
using Microsoft.Workbench.Messaging.SDK;

namespace BackEnd
{
    /// <summary>
    /// Runs the message server on standard input and output, with this assembly's messages.
    /// </summary>
    public static class Program
    {
        private sealed class MessageLogger : IMessageLogger
        {
            public Task<IIncomingMessageResult> TrackMessageExecution(IRequestMessage message, Func<Task<IIncomingMessageResult>> execute) => execute();
        }

        public static void Main()
        {
            var schedulers = new ConcurrentExclusiveSchedulerPair();
            var server = MessageServer.Create(
                new[] { typeof(Program).Assembly },
                new Dictionary<string, object>(),
                schedulers.ExclusiveScheduler,
                new MessageLogger(),
                (message, exception) => new ErrorResult(message.Id, SharedErrorCodes.Unknown, exception.Message, new Dictionary<string, object>()),
                Console.WriteLine);
            server.Start(Console.In);

            // Start returns at the end of the input or on Quit; the requests it read may still be
            // running, so their replies are written before the process ends.
            schedulers.Complete();
            schedulers.Completion.Wait();
            server.Dispose();
        }
    }
}
