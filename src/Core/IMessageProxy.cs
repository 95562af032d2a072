/*
 * Hands a message toward its client's queue; AppServer processing calls it.
 */
namespace PELDEBEX.ServerCluster.Core
{
    public interface IMessageProxy
    {
        void SendMessageToClientMSMQ(MessageEventArgs clientMessage);
    }
}
