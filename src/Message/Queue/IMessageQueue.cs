using System;

namespace PELDEBEX.ServerCluster.Message.Queue
{
    public interface IMessageQueue : IDisposable
    {
        string Path { get; }

        DefaultPropertiesToSend DefaultPropertiesToSend { get; }

        IMessageFormatter Formatter { get; set; }

        /// <summary>
        /// Raised once for each BeginReceive, when a message has been taken off the queue.
        /// </summary>
        event EventHandler<IReceiveCompletedEventArgs> ReceiveCompleted;

        void BeginReceive();

        IMessage? EndReceive(IAsyncResult asyncResult);

        void Send(object obj);

        void Send(object obj, string label);
    }
}
