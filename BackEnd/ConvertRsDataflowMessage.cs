/*
 * Answers the ConvertRsDataflow request: the message holds its id and the Arguments read from the
 * request, and Execute builds a converter from the subscription, workspace, resource group and
 * base path, converts the YAML and replies with the DataFlow in a SuccessResult under the same id.
 * The work runs synchronously, so the returned task is already complete and an exception from the
 * converter leaves Execute directly, not as a faulted task.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DPrep.Engine.BackCompat;
using Microsoft.DPrep.Engine;
using Microsoft.Workbench.Messaging.SDK;

namespace BackEnd
{
    /// <summary>
    /// Converts a dataflow YAML document; the reply's result is the converted DataFlow.
    /// </summary>
    [MessageMetadata(typeof(Arguments), typeof(DataFlow), "ConvertRsDataflow")]
    internal sealed class ConvertRsDataflowMessage : IRequestMessage
    {
        private readonly Arguments _arguments;

        public ConvertRsDataflowMessage(int messageId, Arguments arguments)
        {
            Id = messageId;
            _arguments = arguments;
        }

        public Task<IIncomingMessageResult> Execute(IDictionary<string, object> modules, CancellationToken cancellationToken)
        {
            var converter = new RsDataflowToDataflowConverter(_arguments.SubscriptionId, _arguments.WorkspaceId, _arguments.ResourceGroup, _arguments.BasePath);
            return Task.FromResult<IIncomingMessageResult>(new SuccessResult(Id, converter.Convert(_arguments.Yaml)));
        }

        public int Id { get; }

        public IncomingMessageType IncomingMessageType => IncomingMessageType.Request;

        /// <summary>
        /// Always null: this message never reports a failure to read its arguments.
        /// </summary>
        public System.Exception DeserializationException => null;

        internal sealed class Arguments
        {
            public string Yaml { get; set; }

            public string SubscriptionId { get; set; }

            public string WorkspaceId { get; set; }

            public string ResourceGroup { get; set; }

            public string BasePath { get; set; }
        }
    }
}
