using System;

namespace PELDEBEX.ServerCluster.Message.Queue
{
    public interface IXmlMessageFormatter : IMessageFormatter
    {
        /// <summary>
        /// The types a message body may be read back as.
        /// </summary>
        Type[] TargetTypes { get; set; }
    }
}
