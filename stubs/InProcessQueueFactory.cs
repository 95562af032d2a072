// Stand-in for MSMQ, which can't be had on these machines: queues that live in this process only.
using System;
using System.Collections.Concurrent;
using PELDEBEX.ServerCluster.Message.Queue;

namespace Stubs.MessageQueue
{
    /// <summary>
    /// Every handle made for one path reads and writes the one in-process queue of that path.
    /// </summary>
    public class InProcessQueueFactory : IMessageQueueFactory
    {
        private static readonly ConcurrentDictionary<string, QueueStore> Stores = new ConcurrentDictionary<string, QueueStore>();

        public IMessageQueue SafeCreate(string path)
        {
            return new InProcessQueue(path, Stores.GetOrAdd(path, _ => new QueueStore()));
        }

        public IMessage CreateMessage()
        {
            return new InProcessMessage();
        }

        public IXmlMessageFormatter CreateXmlMessageFormatter()
        {
            return new XmlMessageFormatter(Type.EmptyTypes);
        }

        public IXmlMessageFormatter CreateXmlMessageFormatter(Type[] targetTypes)
        {
            return new XmlMessageFormatter(targetTypes);
        }
    }
}
