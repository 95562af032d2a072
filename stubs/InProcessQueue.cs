// Stand-in for MSMQ, which can't be had on these machines: a handle on an in-process queue.
using System;
using System.Threading;
using System.Threading.Tasks;
using PELDEBEX.ServerCluster.Message.Queue;

namespace Stubs.MessageQueue
{
    public class InProcessQueue : IMessageQueue
    {
        private readonly QueueStore _store;
        private bool _disposed;

        internal InProcessQueue(string path, QueueStore store)
        {
            Path = path;
            _store = store;
        }

        public string Path { get; }

        /// <summary>
        /// Recoverable is only kept: these queues don't outlive the process.
        /// </summary>
        public DefaultPropertiesToSend DefaultPropertiesToSend { get; } = new DefaultPropertiesToSend();

        public IMessageFormatter Formatter { get; set; } = new XmlMessageFormatter(Type.EmptyTypes);

        public event EventHandler<IReceiveCompletedEventArgs> ReceiveCompleted = delegate { };

        public void BeginReceive()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(Path);
            }
            _store.Arm(this);
        }

        public IMessage? EndReceive(IAsyncResult asyncResult)
        {
            InProcessMessage message = ((Task<InProcessMessage>)asyncResult).Result;
            message.Formatter = Formatter;
            return message;
        }

        /// <summary>
        /// A message made by the factory is sent as itself, with its own label; anything else becomes
        /// the body of a new message.
        /// </summary>
        public void Send(object obj)
        {
            Send(obj, (obj as InProcessMessage)?.Label ?? "");
        }

        public void Send(object obj, string label)
        {
            var message = obj as InProcessMessage ?? new InProcessMessage { Body = obj };
            _store.Add(message.Written(label));
        }

        /// <summary>
        /// Ends this handle's armed receive without taking a message.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _store.Disarm(this);
        }

        internal void Complete(InProcessMessage message)
        {
            var completed = new ReceiveCompletedEventArgs(Task.FromResult(message));
            ThreadPool.QueueUserWorkItem(_ => ReceiveCompleted(this, completed));
        }

        private class ReceiveCompletedEventArgs : IReceiveCompletedEventArgs
        {
            public ReceiveCompletedEventArgs(IAsyncResult asyncResult)
            {
                AsyncResult = asyncResult;
            }

            public IAsyncResult AsyncResult { get; }
        }
    }
}
