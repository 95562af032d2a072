namespace PELDEBEX.ServerCluster.Message.Queue
{
    public class DefaultPropertiesToSend
    {
        /// <summary>
        /// Whether messages sent through the queue are kept across a restart of the queue service.
        /// </summary>
        public bool Recoverable { get; set; }
    }
}
