using System;

namespace PELDEBEX.ServerCluster.Core
{
    /// <summary>
    /// A message of the cluster as it travels through the queues; the XML formatter writes and reads
    /// it back, so it keeps a public parameterless constructor.
    /// </summary>
    [Serializable]
    public class MessageEventArgs : EventArgs
    {
        public int MessageType { get; set; }

        public Guid SessionId { get; set; }

        public string? MessageContent { get; set; }

        public MessageServerMessageHandleType HandleType { get; set; }

        /// <summary>
        /// A field, not a property, so that it can be incremented with Interlocked.
        /// </summary>
        public int TryTimes;
    }
}
