/*
 * A request with the method "Quit". Executing it disposes every module that implements IDisposable
 * and then throws TerminateMessageLoopException. MessageProcessor rethrows that exception past its
 * handler and returns false. The message never produces a result and never reports a
 * deserialization error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Workbench.Messaging.SDK;

namespace Microsoft.Workbench.Messaging.MessageServer
{
    [MessageMetadata(typeof(void), method: "Quit")]
    public class TerminateMessage : IRequestMessage
    {
        public TerminateMessage(int id)
        {
            this.Id = id;
        }

        public Task<IIncomingMessageResult> Execute(IDictionary<string, object> modules,
            CancellationToken cancellationToken)
        {
            // Modules that do not implement IDisposable are skipped by the as cast.
            foreach (var module in modules.Values)
            {
                (module as IDisposable)?.Dispose();
            }

            throw new TerminateMessageLoopException();
        }

        public int Id { get; }

        public IncomingMessageType IncomingMessageType => IncomingMessageType.Request;

        public Exception DeserializationException => null;
    }
}
