/*
 * Wraps one outbound message queue, opened once at construction, and sends each MessageEventArgs
 * to it as a message labelled with its MessageType and given an XML formatter. As a
 * MarshalByRefObject it returns no lifetime lease, so a remoted instance is not expired by the
 * remoting lease manager.
 */
using System;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public class AppMessageProxy : MarshalByRefObject, IMessageProxy
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IMessageQueue _toPlayerMsmq;
        private readonly IMessageQueueFactory _messageQueueFactory;
        private readonly string _toClientMsmqName;

        public AppMessageProxy(IMessageQueueFactory messageQueueFactory, string toClientMsmqName)
        {
            _messageQueueFactory = messageQueueFactory;
            _toClientMsmqName = toClientMsmqName;
            // Every later send reuses this queue; the factory is kept only to build messages and
            // formatters.
            _toPlayerMsmq = _messageQueueFactory.SafeCreate(_toClientMsmqName);
        }

        public void SendMessageToClientMSMQ(MessageEventArgs clientMessage)
        {
            Logger.LogDebug("将调取消息运营平台的通知消息发送到消息服务器");

            try
            {
                IMessage tmpMessage = _messageQueueFactory.CreateMessage();
                tmpMessage.Formatter = _messageQueueFactory.CreateXmlMessageFormatter(new[] { typeof(string) });
                tmpMessage.Label = clientMessage.MessageType.ToString();
                tmpMessage.Body = clientMessage;
                Logger.LogDebug($"Send message to client --> label = {tmpMessage.Label}");
                _toPlayerMsmq.Send(tmpMessage);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the caller gets no error and no retry
                // happens here.
                Logger.LogError(ex, "将消息发送到ClientMsmq出错");
            }
        }

        public override object? InitializeLifetimeService()
        {
            return null;
        }
    }
}
