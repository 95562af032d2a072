using System;

namespace PELDEBEX.ServerCluster.Core
{
    /// <summary>
    /// A client attached to the message server; it gets its session's messages as one JSON array
    /// of ClientEventArgs per batch.
    /// </summary>
    public interface IMessageReceiver
    {
        Guid SessionId { get; }

        void ReceiveMessage(string clientMessages);
    }
}
