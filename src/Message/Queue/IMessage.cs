/*
 * A queue message: body formatter, label, body and delivery priority.
 */
namespace PELDEBEX.ServerCluster.Message.Queue
{
    public interface IMessage
    {
        IMessageFormatter Formatter { get; set; }

        string Label { get; set; }

        object Body { get; set; }

        MessagePriority Priority { get; set; }
    }
}
