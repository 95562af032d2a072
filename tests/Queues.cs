using System;
using System.Collections.Concurrent;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message.Queue;
using Stubs.MessageQueue;
using Xunit;

// The classes under test share static state (the failed queue, the receiver maps), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.ServerCluster.Message.Delegate.Tests
{
    /// <summary>
    /// Stand-in queues, set up as a host would before its first static send.
    /// </summary>
    public static class Queues
    {
        public const string FailedPath = "tests_failed";

        public static readonly IMessageQueueFactory Factory = new InProcessQueueFactory();

        static Queues()
        {
            ProcessMessage.MessageQueueFactory = Factory;
            MessageProxy.InstanceOf(FailedPath);
        }

        public static string NewPath()
        {
            return "tests_" + Guid.NewGuid();
        }

        public static void Send(string path, MessageEventArgs message, string label = "test")
        {
            ProcessMessage.SendMessage(path, label, message);
        }
    }

    /// <summary>
    /// Reads a queue as another program of the cluster would; its receive is armed from construction.
    /// </summary>
    public sealed class QueueProbe : IDisposable
    {
        private readonly IMessageQueue _queue;
        private readonly BlockingCollection<IMessage> _received = new BlockingCollection<IMessage>();
        private bool _armed;

        public QueueProbe(string path)
        {
            _queue = Queues.Factory.SafeCreate(path);
            ((IXmlMessageFormatter)_queue.Formatter).TargetTypes = new[] { typeof(MessageEventArgs), typeof(string) };
            _queue.ReceiveCompleted += (sender, e) =>
            {
                IMessage message = _queue.EndReceive(e.AsyncResult)!;
                _armed = false;
                _received.Add(message);
            };
            _armed = true;
            _queue.BeginReceive();
        }

        public IMessage? Next(double seconds = 5)
        {
            if (!_armed)
            {
                _armed = true;
                _queue.BeginReceive();
            }
            return _received.TryTake(out IMessage message, TimeSpan.FromSeconds(seconds)) ? message : null;
        }

        public void Dispose()
        {
            _queue.Dispose();
        }
    }
}
