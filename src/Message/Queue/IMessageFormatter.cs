/*
 * Marker for formatters; readers cast to IXmlMessageFormatter for target types.
 */
namespace PELDEBEX.ServerCluster.Message.Queue
{
    public interface IMessageFormatter
    {
    }
}
