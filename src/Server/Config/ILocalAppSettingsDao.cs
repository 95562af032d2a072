namespace PELDEBEX.ServerCluster.Server.Config
{
    /// <summary>
    /// The host's settings that the message delegate reads.
    /// </summary>
    public interface ILocalAppSettingsDao
    {
        /// <summary>
        /// Seconds a batch of messages may be held before it is delivered.
        /// </summary>
        int MessageMaxCachedTime { get; }

        /// <summary>
        /// Seconds of quiet after which a batch is delivered.
        /// </summary>
        int MessageTimeCheckInterval { get; }
    }
}
