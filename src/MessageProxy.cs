/*
 * Forwards each message to one queue path through ProcessMessage.SendMessage with the postfix
 * "Failed"; MessageServer reaches it through the static Instance to requeue deliveries that
 * failed.
 */
using System;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public class MessageProxy : MarshalByRefObject, IMessageProxy
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly string _toMsgServerMsmqPath;
        public static MessageProxy? Instance;

        /// <summary>
        /// The first call fixes the path for the process; later calls return that instance and
        /// ignore their argument.
        /// </summary>
        public static MessageProxy InstanceOf(string toMsgServerMsmqPath)
        {
            if (Instance == null)
            {
                Instance = new MessageProxy(toMsgServerMsmqPath);
            }
            return Instance;
        }

        public override object? InitializeLifetimeService()
        {
            // A null lease lets a remoted instance live without expiring.
            return null;
        }

        private MessageProxy(string toMsgServerMsmqPath)
        {
            _toMsgServerMsmqPath = toMsgServerMsmqPath;
        }

        public void SendMessageToClientMSMQ(MessageEventArgs message)
        {
            try
            {
                ProcessMessage.SendMessage(_toMsgServerMsmqPath, "Failed", message);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown.
                Logger.LogError(ex, "将消息发送到ClientMsmq出错");
            }
        }
    }
}
