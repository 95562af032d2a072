/*
 * Exercises MessageServer on a fresh queue path per test. An attached receiver should get only its
 * own session's messages, as one JSON array. A removed client should get nothing more. A receiver
 * that throws should cause its messages to go to the failed queue only when its session row has a
 * user. Each test ends with the static RemoveClient for every session it attached, since the
 * publisher map is static.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.ServerCluster.Server.Config;
using Xunit;

namespace PELDEBEX.ServerCluster.Message.Delegate.Tests
{
    public class MessageServerTests
    {
        private class Settings : ILocalAppSettingsDao
        {
            /// <summary>
            /// One second of holding and one of quiet keep each batch well inside the ten-second
            /// waits below.
            /// </summary>
            public int MessageMaxCachedTime => 1;

            public int MessageTimeCheckInterval => 1;
        }

        private class Receiver : IMessageReceiver
        {
            private readonly bool _fails;

            public Receiver(Guid sessionId, bool fails = false)
            {
                SessionId = sessionId;
                _fails = fails;
            }

            public Guid SessionId { get; }

            /// <summary>
            /// Keeps every batch, even one whose delivery then throws, so a test can see delivery
            /// was tried.
            /// </summary>
            public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();

            public void ReceiveMessage(string clientMessages)
            {
                Received.Add(clientMessages);
                if (_fails)
                {
                    // Fails the delivery after it is recorded, which drives the failed-queue path.
                    throw new InvalidOperationException("client gone");
                }
            }
        }

        [Fact]
        public void AttachedReceiverGetsItsSessionsMessagesAsOneBatch()
        {
            string path = Queues.NewPath();
            var server = new MessageServer(Queues.Factory, new Settings(), path);
            var receiver = new Receiver(Guid.NewGuid());
            // Attaching null returns null rather than throwing.
            Assert.Null(server.AttachClient(null!));
            server.AttachClient(receiver);

            Queues.Send(path, new MessageEventArgs { SessionId = receiver.SessionId, MessageType = 1, MessageContent = "a" });
            // Belongs to another session, so it must be left out of the batch formed by the two
            // around it.
            Queues.Send(path, new MessageEventArgs { SessionId = Guid.NewGuid(), MessageType = 9, MessageContent = "other" });
            Queues.Send(path, new MessageEventArgs { SessionId = receiver.SessionId, MessageType = 2, MessageContent = "b" });

            Assert.True(receiver.Received.TryTake(out string batch, TimeSpan.FromSeconds(10)));
            // ClientEventArgs keeps only MessageType and MessageContent, in send order, so
            // SessionId and HandleType never appear in the JSON.
            Assert.Equal("[{\"MessageType\":1,\"MessageContent\":\"a\"},{\"MessageType\":2,\"MessageContent\":\"b\"}]", batch);
            MessageServer.RemoveClient(receiver.SessionId);
        }

        [Fact]
        public void RemovedClientGetsNothingMore()
        {
            string path = Queues.NewPath();
            var server = new MessageServer(Queues.Factory, new Settings(), path);
            var receiver = new Receiver(Guid.NewGuid());
            server.AttachClient(new Receiver(receiver.SessionId));
            // A second attach of the session must leave no publisher thread that RemoveClient can't stop.
            var publishers = (IDictionary<Guid, IEventPublishService>)typeof(MessageServer)
                .GetField("GameServerPublisherMap", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
            // The first publisher's thread is captured before the re-attach, while the map still
            // holds it; this reflects on the private names GameServerPublisherMap and _thread, so
            // renaming either field breaks the test.
            var firstThread = (Thread)typeof(EventPublishService)
                .GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(publishers[receiver.SessionId]);
            server.AttachClient(receiver);

            // Run on another task so that a hanging RemoveClient fails the test after ten seconds
            // instead of blocking it.
            Assert.True(Task.Run(() => MessageServer.RemoveClient(receiver.SessionId)).Wait(TimeSpan.FromSeconds(10)));
            // The thread of the first attach must have ended too, not only that of the current
            // publisher.
            Assert.True(firstThread.Join(TimeSpan.FromSeconds(10)));
            Queues.Send(path, new MessageEventArgs { SessionId = receiver.SessionId });

            // Three seconds with no batch is taken to mean nothing is delivered after removal.
            Assert.False(receiver.Received.TryTake(out _, TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public void FailedDeliveryGoesToTheFailedQueueOnlyWhileTheSessionHasAUser()
        {
            string path = Queues.NewPath();
            var server = new MessageServer(Queues.Factory, new Settings(), path);
            // A session inserted with a user id counts as logged in; one inserted with null has no
            // user.
            var loggedIn = new Receiver(Sessions.Insert(Guid.NewGuid()), fails: true);
            var loggedOut = new Receiver(Sessions.Insert(null), fails: true);
            server.AttachClient(loggedIn);
            server.AttachClient(loggedOut);

            using (var probe = new QueueProbe(Queues.FailedPath))
            {
                // Sent first, for the session without a user: delivery is tried and fails, but
                // nothing of it should reach the failed queue.
                Queues.Send(path, new MessageEventArgs { SessionId = loggedOut.SessionId, MessageType = 3 });
                Queues.Send(path, new MessageEventArgs { SessionId = loggedIn.SessionId, MessageType = 1 });
                Queues.Send(path, new MessageEventArgs { SessionId = loggedIn.SessionId, MessageType = 2 });

                // Shows the logged-out receiver was tried before the failed queue is read for the
                // others.
                Assert.True(loggedOut.Received.TryTake(out _, TimeSpan.FromSeconds(10)));
                for (int messageType = 1; messageType <= 2; messageType++)
                {
                    IMessage? message = probe.Next();
                    var failed = (MessageEventArgs)message!.Body;
                    // Each failed message keeps its session and type, is labelled Failed with
                    // HandleType Failed, and has TryTimes 1 after its one failed delivery; types 1
                    // then 2 show send order is kept.
                    Assert.Equal(("Failed", loggedIn.SessionId, messageType, MessageServerMessageHandleType.Failed, 1),
                        (message.Label, failed.SessionId, failed.MessageType, failed.HandleType, failed.TryTimes));
                }
                // No third message follows, in particular none for the logged-out session.
                Assert.Null(probe.Next(2));
            }
            MessageServer.RemoveClient(loggedIn.SessionId);
            MessageServer.RemoveClient(loggedOut.SessionId);
        }
    }
}
