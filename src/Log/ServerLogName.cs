/*
 * Log names passed to ProcessMessage, one for each server kind.
 */
namespace PELDEBEX.ServerCluster.Log
{
    public enum ServerLogName
    {
        MessageServer,
        AppServer,
        MailServer
    }
}
