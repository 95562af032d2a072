namespace PELDEBEX.ServerCluster.Message.Queue
{
    /// <summary>
    /// A message of higher priority is delivered first.
    /// </summary>
    public enum MessagePriority
    {
        Low,
        Normal,
        High
    }
}
