namespace PELDEBEX.ServerCluster.Core
{
    /// <summary>
    /// The part of a message that a client receiver gets, as JSON.
    /// </summary>
    public class ClientEventArgs
    {
        public ClientEventArgs(MessageEventArgs e)
        {
            MessageType = e.MessageType;
            MessageContent = e.MessageContent;
        }

        public int MessageType { get; }

        public string? MessageContent { get; }
    }
}
