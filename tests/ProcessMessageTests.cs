/*
 * Tests ProcessMessage for each ServerType. One Recorder is passed for all three handlers, so each
 * call shows up as a name and a session id, in order. AppServer forwards only existing sessions.
 * MessageServerInternal routes HandleRes by session and forwards Normal ones regardless.
 * MailServer sends each message. When a handler throws, the message goes back to its own queue
 * with TryTimes raised by one and a priority and HandleType chosen by role, until ten tries. A
 * last test sends through the static SendMessage.
 */
using System;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Log;
using PELDEBEX.ServerCluster.Message.Queue;
using Xunit;

namespace PELDEBEX.ServerCluster.Message.Delegate.Tests
{
    public class ProcessMessageTests
    {
        private static ProcessMessage Start(string path, ServerType serverType, Recorder recorder)
        {
            // The same recorder fills all three handler places, so the recorded call name tells
            // which handler ran.
            return new ProcessMessage(Queues.Factory, path, ServerLogName.MessageServer, serverType, recorder, recorder, recorder);
        }

        [Fact]
        public void AppServerForwardsMessagesOfExistingSessionsOnly()
        {
            string path = Queues.NewPath();
            var recorder = new Recorder();
            Guid existing = Sessions.Insert(Guid.NewGuid());
            using (Start(path, ServerType.AppServer, recorder))
            {
                // No session row exists for this id, so the AppServer should drop it without any
                // call.
                Queues.Send(path, new MessageEventArgs { SessionId = Guid.NewGuid() });
                Queues.Send(path, new MessageEventArgs { SessionId = existing });

                Assert.Equal(("SendMessageToClientMSMQ", existing), recorder.Next());
                // Exactly one call was made, so the unknown session's message produced none.
                Assert.Empty(recorder.Calls);
            }
        }

        [Fact]
        public void MessageServerInternalFiltersHandleResAndForwardsTheRest()
        {
            string path = Queues.NewPath();
            var recorder = new Recorder();
            Guid existing = Sessions.Insert(Guid.NewGuid());
            Guid missing = Guid.NewGuid();
            using (Start(path, ServerType.MessageServerInternal, recorder))
            {
                // HandleRes of a missing session is dropped.
                Queues.Send(path, new MessageEventArgs { SessionId = missing, HandleType = MessageServerMessageHandleType.HandleRes });
                Queues.Send(path, new MessageEventArgs { SessionId = existing, HandleType = MessageServerMessageHandleType.HandleRes });
                // A Normal message is forwarded by SendMessage even without a session row; the
                // session check applies only to HandleRes here.
                Queues.Send(path, new MessageEventArgs { SessionId = missing, HandleType = MessageServerMessageHandleType.Normal });

                Assert.Equal(("SendFailedClientMessage", existing), recorder.Next());
                // The two calls that remain come in the order their messages were sent.
                Assert.Equal(("SendMessage", missing), recorder.Next());
                Assert.Empty(recorder.Calls);
            }
        }

        [Fact]
        public void MailServerSendsTheMessage()
        {
            string path = Queues.NewPath();
            var recorder = new Recorder();
            // No row is written: the mail role sends without any session check.
            Guid sessionId = Guid.NewGuid();
            using (Start(path, ServerType.MailServer, recorder))
            {
                Queues.Send(path, new MessageEventArgs { SessionId = sessionId });

                Assert.Equal(("Send", sessionId), recorder.Next());
            }
        }

        /// <summary>
        /// The handler throws; a probe armed inside it takes the message that ProcessMessage sends
        /// back to its queue.
        /// </summary>
        private static IMessage? Requeued(ServerType serverType, MessageServerMessageHandleType handleType, int tryTimes)
        {
            string path = Queues.NewPath();
            var recorder = new Recorder();
            QueueProbe? probe = null;
            // Created only once the handler runs, so the probe can't take the original message off
            // the queue before ProcessMessage does.
            recorder.OnCall = () =>
            {
                probe = new QueueProbe(path);
                throw new InvalidOperationException("handler fails");
            };
            // The session row exists so that roles which check sessions still reach the handler.
            var message = new MessageEventArgs { SessionId = Sessions.Insert(Guid.NewGuid()), HandleType = handleType, TryTimes = tryTimes };
            using (Start(path, serverType, recorder))
            {
                Queues.Send(path, message, "retried");
                Assert.NotNull(recorder.Next());
                using (probe)
                {
                    // Waits longer where a resend is expected, and briefly when TryTimes is
                    // already ten and none should come.
                    return probe!.Next(tryTimes < 10 ? 5 : 1);
                }
            }
        }

        [Fact]
        public void FailedHandlingSendsTheMessageBackUntilTenTries()
        {
            IMessage? app = Requeued(ServerType.AppServer, MessageServerMessageHandleType.Normal, 0);
            // An AppServer resend keeps its label and goes at High priority.
            Assert.Equal(("retried", MessagePriority.High), (app?.Label, app?.Priority));
            var body = (MessageEventArgs)app!.Body;
            // TryTimes 0 becomes 1, and the AppServer marks the resend HandleEnd.
            Assert.Equal((1, MessageServerMessageHandleType.HandleEnd), (body.TryTimes, body.HandleType));

            IMessage? retry = Requeued(ServerType.MessageServerInternal, MessageServerMessageHandleType.Normal, 4);
            body = (MessageEventArgs)retry!.Body;
            // MessageServerInternal with a Normal message at TryTimes 4: resent at Normal priority
            // as Retry, with TryTimes 5.
            Assert.Equal((MessagePriority.Normal, 5, MessageServerMessageHandleType.Retry), (retry.Priority, body.TryTimes, body.HandleType));

            IMessage? handleRes = Requeued(ServerType.MessageServerInternal, MessageServerMessageHandleType.HandleRes, 7);
            body = (MessageEventArgs)handleRes!.Body;
            // HandleRes stays HandleRes but drops to Low priority; TryTimes 7 becomes 8.
            Assert.Equal((MessagePriority.Low, 8, MessageServerMessageHandleType.HandleRes), (handleRes.Priority, body.TryTimes, body.HandleType));

            // At TryTimes 10 nothing is sent back, so ten tries is the limit.
            Assert.Null(Requeued(ServerType.AppServer, MessageServerMessageHandleType.Normal, 10));
        }

        [Fact]
        public void SendMessageLandsOnThePathWithItsLabel()
        {
            string path = Queues.NewPath();
            // Static call, with no ProcessMessage instance; the message is sent before the probe
            // exists and is expected to wait on the queue.
            ProcessMessage.SendMessage(path, "greeting", "hello");

            using (var probe = new QueueProbe(path))
            {
                IMessage? message = probe.Next();
                // Both the label and the string body come back as sent.
                Assert.Equal(("greeting", "hello"), (message?.Label, message?.Body));
            }
        }
    }
}
