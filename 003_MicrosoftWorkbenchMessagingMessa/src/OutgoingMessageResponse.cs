/*
 * Holds a reply to a message this server sent: its Id, its response type and its payload.
 * IncomingMessageType always reports Response.
 */
using Microsoft.Workbench.Messaging.SDK;

namespace Microsoft.Workbench.Messaging.MessageServer
{
    internal sealed class OutgoingMessageResponse : IOutgoingMessageResponse
    {
        public OutgoingMessageResponse(int id, MessageResponseType responseType, object data)
        {
            this.Id = id;
            this.ResponseType = responseType;
            this.Data = data;
        }

        public int Id{ get; }

        public MessageResponseType ResponseType { get; }

        public object Data { get; }

        public IncomingMessageType IncomingMessageType => IncomingMessageType.Response;
    }
}
