/*
 * Runs the AppServer path end to end on in-process queues. Main names the failed queue to
 * MessageProxy and starts a MessageServer reading the normal queue. It also starts a MessageManage
 * over the normal and failed queues, and a ProcessMessage on the app queue whose AppMessageProxy
 * forwards to the normal queue. LogIn writes a session row in PostgreSQL, and a PrintingReceiver
 * for that session is attached. Three messages of the session and one of an unknown session go to
 * the app queue; Main waits for the first batch, then removes the client.
 */
using System;
using System.Configuration;
using System.Threading;
using Npgsql;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Log;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Server.Config;
using Stubs.MessageQueue;

namespace Example
{
    /// <summary>
    /// A host's part, on the MSMQ stand-in: messages sent to the AppServer queue reach the attached
    /// client of their session as one batch; those of an unknown session are dropped.
    /// </summary>
    public static class Program
    {
        private const string AppQueue = "example_app";
        private const string NormalQueue = "example_normal";
        private const string FailedQueue = "example_failed";

        private class Settings : ILocalAppSettingsDao
        {
            /// <summary>
            /// A batch is held at most five seconds and goes out after one quiet second, so the
            /// three messages sent back to back below can reach the receiver together.
            /// </summary>
            public int MessageMaxCachedTime => 5;

            public int MessageTimeCheckInterval => 1;
        }

        private class PrintingReceiver : IMessageReceiver
        {
            public PrintingReceiver(Guid sessionId)
            {
                SessionId = sessionId;
            }

            public Guid SessionId { get; }

            public ManualResetEventSlim Received { get; } = new ManualResetEventSlim();

            public void ReceiveMessage(string clientMessages)
            {
                Console.WriteLine($"Session {SessionId} received: {clientMessages}");
                // Set on the first batch; Main waits on this before removing the client.
                Received.Set();
            }
        }

        public static void Main()
        {
            var factory = new InProcessQueueFactory();
            MessageProxy.InstanceOf(FailedQueue);
            var server = new MessageServer(factory, new Settings(), NormalQueue);
            new MessageManage(factory, NormalQueue, FailedQueue);
            // For an AppServer the tests expect calls only on the proxy (SendMessageToClientMSMQ),
            // which is why the two other handlers are passed as null here.
            using (new ProcessMessage(factory, AppQueue, ServerLogName.AppServer, ServerType.AppServer, null!, null!,
                       new AppMessageProxy(factory, NormalQueue)))
            {
                var receiver = new PrintingReceiver(LogIn());
                server.AttachClient(receiver);

                for (int messageType = 1; messageType <= 3; messageType++)
                {
                    ProcessMessage.SendMessage(AppQueue, "example", new MessageEventArgs
                    {
                        SessionId = receiver.SessionId, MessageType = messageType, MessageContent = $"message {messageType}"
                    });
                }
                // No session row exists for this id, so the AppServer drops it and no client sees
                // it.
                ProcessMessage.SendMessage(AppQueue, "example", new MessageEventArgs
                {
                    SessionId = Guid.NewGuid(), MessageType = 99, MessageContent = "unknown session"
                });

                // Returns after the first batch or after 15 seconds, whichever is first; the
                // result is not checked.
                receiver.Received.Wait(TimeSpan.FromSeconds(15));
                MessageServer.RemoveClient(receiver.SessionId);
            }
        }

        /// <summary>
        /// Writes a session row, as the cluster's login would.
        /// </summary>
        private static Guid LogIn()
        {
            Guid sessionId = Guid.NewGuid();
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings[Const.AccessMsgServer].ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand("INSERT INTO session (id, userid) VALUES (@id, @userid)", connection))
                {
                    command.Parameters.AddWithValue("id", sessionId);
                    // A random user id makes the session one with a logged-in user.
                    command.Parameters.AddWithValue("userid", Guid.NewGuid());
                    command.ExecuteNonQuery();
                }
            }
            return sessionId;
        }
    }
}
