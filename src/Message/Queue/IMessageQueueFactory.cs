using System;

namespace PELDEBEX.ServerCluster.Message.Queue
{
    /// <summary>
    /// Makes the queues, messages and formatters of the message queue service that the host uses.
    /// </summary>
    public interface IMessageQueueFactory
    {
        /// <summary>
        /// Creates the queue of that path when it is missing, then opens it.
        /// </summary>
        IMessageQueue SafeCreate(string path);

        IMessage CreateMessage();

        IXmlMessageFormatter CreateXmlMessageFormatter();

        IXmlMessageFormatter CreateXmlMessageFormatter(Type[] targetTypes);
    }
}
