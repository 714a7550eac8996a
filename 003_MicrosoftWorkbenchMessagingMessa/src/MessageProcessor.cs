/*
 * Runs each request message inside the logger's execution tracking and publishes its result
 * through ResponseAvailable. Handler failures are turned into results by the supplied exception
 * handler. Failures that escape that handler become a generic ErrorResult. Each message gets its
 * own CancellationTokenSource, which sits in a dictionary keyed by message Id from just before
 * execution until the message finishes or CancelMessage takes it out. ProcessMessage returns false
 * only when a TerminateMessageLoopException comes up; otherwise it returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Workbench.Messaging.SDK;

namespace Microsoft.Workbench.Messaging.MessageServer
{
    /// <summary>
    /// Invokes IncomingMessages, logs them, and produces any responses,
    /// including notifications.
    /// </summary>
    internal sealed class MessageProcessor : IDisposable
    {
        /// <summary>
        /// Raised once for each message that does not end the loop. It carries the handler's
        /// result, the exception handler's result, or the fallback ErrorResult.
        /// </summary>
        public event EventHandler<IIncomingMessageResult> ResponseAvailable;
        private readonly IDictionary<string, object> _modules;
        private readonly IMessageLogger _logger;
        private readonly Func<IRequestMessage, Exception, IIncomingMessageResult> _exceptionHandler;
        /// <summary>
        /// Holds sources only for messages still executing. A repeated Id overwrites the earlier
        /// entry, so only the latest message with that Id can be cancelled.
        /// </summary>
        private readonly Dictionary<int, CancellationTokenSource> _cancellationTokens =
            new Dictionary<int, CancellationTokenSource>();

        public MessageProcessor(
            IDictionary<string, object> modules,
            IMessageLogger logger,
            Func<IRequestMessage, Exception, IIncomingMessageResult> exceptionHandler)
        {
            this._modules = modules;
            this._logger = logger;
            this._exceptionHandler = exceptionHandler;
        }

        public void Dispose()
        {
            foreach (var source in this._cancellationTokens.Values)
            {
                source.Dispose();
            }
        }

        /// <summary>
        /// True means a response was published; false tells the caller that termination was
        /// requested.
        /// </summary>
        public async Task<bool> ProcessMessage(IRequestMessage message)
        {
            try
            {
                IIncomingMessageResult response = await this._logger.TrackMessageExecution(
                    message,
                    async () =>
                    {
                        // A message that failed to deserialize is thrown before the inner try, so
                        // it skips the exception handler and is not converted to a result there.
                        if (message.DeserializationException != null)
                        {
                            throw message.DeserializationException;
                        }

                        try
                        {
                            var cancellationTokenSource = new CancellationTokenSource();
                            // The source is registered before Execute starts so that CancelMessage
                            // can reach it while the handler is still running.
                            this._cancellationTokens[message.Id] = cancellationTokenSource;
                            return await message.Execute(this._modules, cancellationTokenSource.Token);
                        }
                        catch (TerminateMessageLoopException)
                        {
                            // Termination is rethrown so that the exception handler cannot turn it
                            // into an ordinary result.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            return this._exceptionHandler(message, ex);
                        }
                    });
                // CancelMessage may already have removed and disposed this source. Remove then
                // returns false, so the source is not disposed a second time.
                if (this._cancellationTokens.Remove(message.Id, out var finishedSource))
                {
                    finishedSource.Dispose();
                }

                this.ResponseAvailable?.Invoke(this, response);
                return true;
            }
            catch (Exception ex)
            {
                // Everything but a termination result is a failure.
                if (ex.InnerException is TerminateMessageLoopException || ex is TerminateMessageLoopException ||
                    (ex is AggregateException && ((AggregateException) ex).InnerExceptions.Any(
                         ex2 => ex2 is TerminateMessageLoopException)))
                {
                    return false;
                }

                // Exception handlers are supposed to construct error results, but
                // if misbehaving, wrap whatever we get in a default.
                var response = new ErrorResult(
                    message.Id,
                    SharedErrorCodes.Unknown,
                    ex.Message,
                    new Dictionary<string, object>());
                this.ResponseAvailable?.Invoke(this, response);
                return true;
            }
        }

        /// <summary>
        /// Unknown or already finished Ids are ignored. A found source is cancelled, removed and
        /// disposed in one step.
        /// </summary>
        public void CancelMessage(int messageId)
        {
            CancellationTokenSource source;
            if (this._cancellationTokens.TryGetValue(messageId, out source))
            {
                source.Cancel();
                this._cancellationTokens.Remove(messageId);
                source.Dispose();
            }
        }
    }
}
