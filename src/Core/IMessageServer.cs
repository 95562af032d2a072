/*
 * Attaches a client receiver; the tests expect null back for null.
 */
namespace PELDEBEX.ServerCluster.Core
{
    public interface IMessageServer
    {
        string? AttachClient(IMessageReceiver messageReceiver);
    }
}
