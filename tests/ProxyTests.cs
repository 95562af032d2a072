/*
 * Two tests each send a MessageEventArgs through a proxy and read it back with a QueueProbe, as
 * another cluster program would. The tests check the label the proxy puts on the message and that
 * the session id survives the trip.
 */
using System;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message.Queue;
using Xunit;

namespace PELDEBEX.ServerCluster.Message.Delegate.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void MessageProxySendsToTheFailedQueueLabelledFailed()
        {
            var sent = new MessageEventArgs { SessionId = Guid.NewGuid() };
            // The probe is opened before the send, so its receive is already waiting when the
            // message arrives.
            using (var probe = new QueueProbe(Queues.FailedPath))
            {
                MessageProxy.InstanceOf(Queues.FailedPath).SendMessageToClientMSMQ(sent);

                IMessage? message = probe.Next();
                // Comparing one tuple checks the label and the session id in a single assertion.
                Assert.Equal(("Failed", sent.SessionId), (message?.Label, ((MessageEventArgs)message!.Body).SessionId));
            }
        }

        [Fact]
        public void AppMessageProxySendsToTheClientQueueLabelledWithTheMessageType()
        {
            string path = Queues.NewPath();
            // MessageType 7 should come back as the label "7".
            var sent = new MessageEventArgs { SessionId = Guid.NewGuid(), MessageType = 7 };
            new AppMessageProxy(Queues.Factory, path).SendMessageToClientMSMQ(sent);

            // Here the probe opens after the send, so the message must still be on the queue when
            // the receive starts.
            using (var probe = new QueueProbe(path))
            {
                IMessage? message = probe.Next();
                Assert.Equal(("7", sent.SessionId), (message?.Label, ((MessageEventArgs)message!.Body).SessionId));
            }
        }
    }
}
