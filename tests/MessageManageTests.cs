using System;
using PELDEBEX.ServerCluster.Core;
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
    }
}
