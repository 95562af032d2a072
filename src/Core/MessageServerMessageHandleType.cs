/*
 * Handling stage of a queued message; resends move it between values.
 */
namespace PELDEBEX.ServerCluster.Core
{
    public enum MessageServerMessageHandleType
    {
        Normal,
        Failed,
        HandleRes,
        HandleEnd,
        Retry
    }
}
