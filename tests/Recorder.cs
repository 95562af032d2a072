/*
 * A single test double stands in for the proxy, the mail sender and the internal server. Each of
 * its four send methods passes its name and message to Record, which queues them. Tests then read
 * calls back in order through Next.
 */
using System;
using System.Collections.Concurrent;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Server;

namespace PELDEBEX.ServerCluster.Message.Delegate.Tests
{
    /// <summary>
    /// The host's proxy, mail sender and internal message server in one double: records each call,
    /// then runs OnCall, which may throw.
    /// </summary>
    public class Recorder : IMessageProxy, IEmailSending, IMessageServerInternal
    {
        /// <summary>
        /// Blocking, so a test can wait for a call made on another thread.
        /// </summary>
        public readonly BlockingCollection<(string Call, MessageEventArgs Message)> Calls = new BlockingCollection<(string, MessageEventArgs)>();

        public Action? OnCall;

        public void SendMessageToClientMSMQ(MessageEventArgs clientMessage)
        {
            Record(nameof(SendMessageToClientMSMQ), clientMessage);
        }

        public void Send(MessageEventArgs messageEventArgs)
        {
            Record(nameof(Send), messageEventArgs);
        }

        public void SendMessage(MessageEventArgs messageEventArgs)
        {
            Record(nameof(SendMessage), messageEventArgs);
        }

        public void SendFailedClientMessage(MessageEventArgs messageEventArgs)
        {
            Record(nameof(SendFailedClientMessage), messageEventArgs);
        }

        /// <summary>
        /// Returns the call name and its session id, or null if no call arrives within the timeout.
        /// </summary>
        public (string Call, Guid SessionId)? Next(double seconds = 5)
        {
            return Calls.TryTake(out var call, TimeSpan.FromSeconds(seconds)) ? (call.Call, call.Message.SessionId) : null;
        }

        private void Record(string call, MessageEventArgs message)
        {
            try
            {
                OnCall?.Invoke();
            }
            finally
            {
                Calls.Add((call, message));
            }
        }
    }
}
