/*
 * Carries the async result that EndReceive turns into the received message.
 */
using System;

namespace PELDEBEX.ServerCluster.Message.Queue
{
    public interface IReceiveCompletedEventArgs
    {
        IAsyncResult AsyncResult { get; }
    }
}
