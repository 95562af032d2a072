/*
 * Sends a message as mail; the MailServer role calls it, per tests.
 */
using PELDEBEX.ServerCluster.Core;

namespace PELDEBEX.ServerCluster.Server
{
    public interface IEmailSending
    {
        void Send(MessageEventArgs messageEventArgs);
    }
}
