/*
 * Entry points: SendMessage for normal messages, SendFailedClientMessage for HandleRes ones of
 * existing sessions.
 */
using PELDEBEX.ServerCluster.Core;

namespace PELDEBEX.ServerCluster.Server
{
    public interface IMessageServerInternal
    {
        void SendMessage(MessageEventArgs messageEventArgs);

        void SendFailedClientMessage(MessageEventArgs messageEventArgs);
    }
}
