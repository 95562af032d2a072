// Stand-in for MSMQ, which can't be had on these machines: the XML formatter's target types.
using System;
using PELDEBEX.ServerCluster.Message.Queue;

namespace Stubs.MessageQueue
{
    public class XmlMessageFormatter : IXmlMessageFormatter
    {
        public XmlMessageFormatter(Type[] targetTypes)
        {
            TargetTypes = targetTypes;
        }

        public Type[] TargetTypes { get; set; }
    }
}
