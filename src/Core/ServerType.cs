/*
 * Role of a ProcessMessage, choosing which handler each message reaches.
 */
namespace PELDEBEX.ServerCluster.Core
{
    public enum ServerType
    {
        MessageServerInternal,
        AppServer,
        MailServer
    }
}
