// The messaging SDK that the message server builds on, written for Back end from what the
// server's files use: the results a request replies with.
using System.Collections.Generic;

namespace Microsoft.Workbench.Messaging.SDK
{
    public static class SharedErrorCodes
    {
        public const int Unknown = -32000;
    }

    public class SuccessResult : IIncomingMessageResult
    {
        public SuccessResult(int messageId, object data = null)
        {
            MessageId = messageId;
            Data = data;
        }

        public int MessageId { get; }

        public bool Succeeded => true;

        public object Data { get; }
    }

    /// <summary>
    /// Its Data is the JSON-RPC error object: the code, the message and the extra data.
    /// </summary>
    public class ErrorResult : IIncomingMessageResult
    {
        public ErrorResult(int messageId, int errorCode, string message, Dictionary<string, object> data)
        {
            MessageId = messageId;
            Data = new { code = errorCode, message, data };
        }

        public int MessageId { get; }

        public bool Succeeded => false;

        public object Data { get; }
    }
}
