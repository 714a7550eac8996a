/*
 * Represents a request to cancel an earlier message by its id. The message loop first cancels
 * IdToCancel on the processor and then runs this request like any other. Execute only reports
 * success for this request's own Id.
 */
namespace Microsoft.Workbench.Messaging.MessageServer
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using SDK;

    /// <summary>
    /// The attribute ties the opcode "CancelMessage" to the Arguments type, and the JSON converter
    /// uses that to find the (int, Arguments) constructor.
    /// </summary>
    [MessageMetadata(typeof(Arguments), typeof(void), "CancelMessage")]
    internal sealed class CancelMessageMessage : IRequestMessage
    {
        private readonly Arguments _arguments;

        public CancelMessageMessage(int messageId, Arguments arguments)
        {
            Id = messageId;
            // The loop reads IdToCancel before the request is processed, so null arguments are
            // rejected here, where they make the request malformed.
            _arguments = arguments ?? throw new System.ArgumentNullException(nameof(arguments));
        }

        public Task<IIncomingMessageResult> Execute(IDictionary<string, object> modules, CancellationToken cancellationToken)
        {
            return Task.FromResult<IIncomingMessageResult>(new SuccessResult(Id));
        }

        public int IdToCancel => _arguments.IdToCancel;

        public int Id { get; }

        public IncomingMessageType IncomingMessageType => IncomingMessageType.Request;

        public System.Exception DeserializationException => null;

        internal sealed class Arguments
        {
            public int IdToCancel { get; set; }
        }
    }
}
