// The messaging SDK that the message server builds on, written for Back end from what the
// server's files use: the message, result and notification contracts.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Workbench.Messaging.SDK
{
    public enum IncomingMessageType
    {
        Request,
        Response,
    }

    public enum MessageResponseType
    {
        Success,
        Error,
    }

    public interface IIncomingMessage
    {
        IncomingMessageType IncomingMessageType { get; }
    }

    /// <summary>
    /// A request from the other side, built from its "data" by the (int, Arguments) or (int)
    /// constructor that its <see cref="MessageMetadataAttribute" /> selects.
    /// </summary>
    public interface IRequestMessage : IIncomingMessage
    {
        int Id { get; }

        Exception DeserializationException { get; }

        Task<IIncomingMessageResult> Execute(IDictionary<string, object> modules, CancellationToken cancellationToken);
    }

    public interface IIncomingMessageResult
    {
        int MessageId { get; }

        bool Succeeded { get; }

        object Data { get; }
    }

    /// <summary>
    /// The other side's reply to a request that this side sent.
    /// </summary>
    public interface IOutgoingMessageResponse : IIncomingMessage
    {
        int Id { get; }

        MessageResponseType ResponseType { get; }

        object Data { get; }
    }

    public interface IOutgoingMessage
    {
        string OpCode { get; }

        object Data { get; }
    }

    public interface INotification
    {
        string Method { get; }

        object Params { get; }
    }

    public interface INotificationsSink
    {
        void PostNotification(INotification notification);
    }

    /// <summary>
    /// Wraps the execution of every request; it must run <paramref name="execute" /> and return
    /// its result.
    /// </summary>
    public interface IMessageLogger
    {
        Task<IIncomingMessageResult> TrackMessageExecution(IRequestMessage message, Func<Task<IIncomingMessageResult>> execute);
    }

    /// <summary>
    /// Thrown by a request to end the message loop without a reply.
    /// </summary>
    public class TerminateMessageLoopException : Exception
    {
    }

    /// <summary>
    /// Names the opcode of a request type and the type its "data" is read as; typeof(void) means
    /// the request takes no arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MessageMetadataAttribute : Attribute
    {
        public MessageMetadataAttribute(Type resultType, string method)
            : this(typeof(void), resultType, method)
        {
        }

        public MessageMetadataAttribute(Type argumentsType, Type resultType, string method)
        {
            ArgumentsType = argumentsType;
            Opcode = method;
        }

        public Type ArgumentsType { get; }

        public string Opcode { get; }
    }
}
