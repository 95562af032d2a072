// Stand-in for MSMQ, which can't be had on these machines: a message of an in-process queue.
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using PELDEBEX.ServerCluster.Message.Queue;

namespace Stubs.MessageQueue
{
    /// <summary>
    /// The body travels as XML, written when the message is sent and read back on first get with the
    /// first target type of the formatter that can read it.
    /// </summary>
    public class InProcessMessage : IMessage
    {
        private object? _body;
        private string? _xml;

        public IMessageFormatter Formatter { get; set; } = new XmlMessageFormatter(Type.EmptyTypes);

        public string Label { get; set; } = "";

        public MessagePriority Priority { get; set; } = MessagePriority.Normal;

        public object Body
        {
            get { return _body ??= Read(); }
            set { _body = value; }
        }

        internal InProcessMessage Written(string label)
        {
            var writer = new StringWriter();
            new XmlSerializer(Body.GetType()).Serialize(writer, Body);
            return new InProcessMessage { _xml = writer.ToString(), Label = label, Priority = Priority };
        }

        private object Read()
        {
            foreach (Type type in ((IXmlMessageFormatter)Formatter).TargetTypes)
            {
                var serializer = new XmlSerializer(type);
                using (XmlReader reader = XmlReader.Create(new StringReader(_xml ?? "")))
                {
                    if (serializer.CanDeserialize(reader))
                    {
                        return serializer.Deserialize(reader);
                    }
                }
            }
            throw new InvalidOperationException("No target type of the formatter can read the message body");
        }
    }
}
