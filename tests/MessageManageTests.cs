/*
 * Checks MessageManage. Its filter calls a message useless when its session has no row. A running
 * instance moves failed messages of existing sessions from the failed queue back to the normal
 * one, marked Normal.
 */
using System;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message.Queue;
using Xunit;

namespace PELDEBEX.ServerCluster.Message.Delegate.Tests
{
    public class MessageManageTests
    {
        [Fact]
        public void FilterKeepsMessagesOfExistingSessionsOnly()
        {
            Guid existing = Sessions.Insert(Guid.NewGuid());

            Assert.False(MessageManage.IfFilterUselessMessage(new MessageEventArgs { SessionId = existing }));
            Assert.True(MessageManage.IfFilterUselessMessage(new MessageEventArgs { SessionId = Guid.NewGuid() }));
        }

        [Fact]
        public void FailedMessagesOfExistingSessionsAreResentAsNormal()
        {
            string normal = Queues.NewPath();
            string failed = Queues.NewPath();
            // Constructing it is enough to start it on the failed queue; the instance is not kept.
            new MessageManage(Queues.Factory, normal, failed);
            Guid existing = Sessions.Insert(Guid.NewGuid());

            // Sent first but of an unknown session, so only the second message is expected on the
            // normal queue.
            Queues.Send(failed, new MessageEventArgs { SessionId = Guid.NewGuid(), HandleType = MessageServerMessageHandleType.Failed }, "Failed");
            Queues.Send(failed, new MessageEventArgs { SessionId = existing, HandleType = MessageServerMessageHandleType.Failed }, "Failed");

            using (var probe = new QueueProbe(normal))
            {
                IMessage? message = probe.Next();
                var resent = (MessageEventArgs)message!.Body;
                // Only the Normal- start of the resent label is checked, not the rest.
                Assert.StartsWith("Normal-", message.Label);
                Assert.Equal((existing, MessageServerMessageHandleType.Normal), (resent.SessionId, resent.HandleType));
            }
        }
    }
}
