// Stand-in for MSMQ, which can't be had on these machines: the messages of one in-process queue.
using System.Collections.Generic;

namespace Stubs.MessageQueue
{
    /// <summary>
    /// Holds the messages of one path, highest priority first and first in first out within one
    /// priority, and hands each to the handle whose receive was armed first.
    /// </summary>
    internal class QueueStore
    {
        private readonly List<InProcessMessage> _messages = new List<InProcessMessage>();
        private readonly List<InProcessQueue> _armed = new List<InProcessQueue>();

        public void Add(InProcessMessage message)
        {
            InProcessQueue receiver;
            lock (_messages)
            {
                if (_armed.Count == 0)
                {
                    int index = _messages.FindIndex(m => m.Priority < message.Priority);
                    _messages.Insert(index < 0 ? _messages.Count : index, message);
                    return;
                }
                receiver = _armed[0];
                _armed.RemoveAt(0);
            }
            receiver.Complete(message);
        }

        public void Arm(InProcessQueue handle)
        {
            InProcessMessage message;
            lock (_messages)
            {
                if (_messages.Count == 0)
                {
                    _armed.Add(handle);
                    return;
                }
                message = _messages[0];
                _messages.RemoveAt(0);
            }
            handle.Complete(message);
        }

        public void Disarm(InProcessQueue handle)
        {
            lock (_messages)
            {
                _armed.RemoveAll(h => h == handle);
            }
        }
    }
}
