/*
 * Routes MessageEventArgs from an inbound queue to the client attached for each session. Arrived
 * reads each queued message and passes it to SendMessage, which hands it to that session's
 * EventPublishService. The publisher batches messages and calls back the list overload, which
 * serialises them to JSON and delivers them to the IMessageReceiver on a worker task. AttachClient
 * and RemoveClient maintain static receiver and publisher maps, shared by all instances and
 * guarded by SyncLock. A failed delivery is marked Failed and passed to MessageProxy until the
 * message's TryTimes passes ten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.ServerCluster.Session;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public class MessageServer : MarshalByRefObject, IMessageServer
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        // Server与MessageReceiver的关系为1:1
        private static readonly IDictionary<Guid, IMessageReceiver> GameServerReceiverMap = new Dictionary<Guid, IMessageReceiver>();
        /// <summary>
        /// One publisher per session, created in AttachClient and stopped in RemoveClient; static
        /// so the static SendMessage overloads can reach it.
        /// </summary>
        private static readonly IDictionary<Guid, IEventPublishService> GameServerPublisherMap = new Dictionary<Guid, IEventPublishService>();

        private static readonly object SyncLock = new object();
        /// <summary>
        /// Passed with every lock on SyncLock, bounding each wait at 20 seconds.
        /// </summary>
        private static readonly TimeSpan LockTimeout = new TimeSpan(0, 0, 20);

        private IMessageQueue ServerQueue { get; set; }
        private readonly IMessageQueueFactory _messageQueueFactory;
        private readonly ILocalAppSettingsDao _localAppSettingsDao;

        public MessageServer(IMessageQueueFactory messageQueueFactory, ILocalAppSettingsDao localAppSettingsDao, string msmqPath)
        {
            _localAppSettingsDao = localAppSettingsDao;
            _messageQueueFactory = messageQueueFactory;
            ServerQueue = messageQueueFactory.SafeCreate(msmqPath);
            ServerQueue.ReceiveCompleted += Arrived;
            // Receiving starts at once; Arrived issues each following BeginReceive.
            ServerQueue.BeginReceive();
        }

        public override object? InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// A null receiver is ignored; the method returns null in every case, and a failure inside
        /// the lock is only logged.
        /// </summary>
        public string? AttachClient(IMessageReceiver messageReceiver)
        {
            if (messageReceiver is null)
                return null;
            Guid sessionId = messageReceiver.SessionId;
            using (TimedLock.Lock(SyncLock, LockTimeout))
            {
                try
                {
                    // Reattaching the same session replaces its receiver and keeps its running
                    // publisher, so RemoveClient can still stop it.
                    GameServerReceiverMap[sessionId] = messageReceiver;

                    // Only a session with no publisher gets one, so reattaching does not start a
                    // second publish thread for it.
                    if (!GameServerPublisherMap.ContainsKey(sessionId))
                    {
                        var publisher = new EventPublishService(_localAppSettingsDao);
                        publisher.Start(sessionId);
                        GameServerPublisherMap[sessionId] = publisher;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "MessagServer: AttachClient failed! sessionId = {0}", sessionId);
                }
            }
            Logger.LogInformation($"MessagServer: AttachClient success! sessionId = {sessionId}");

            return null;
        }

        public static void RemoveClient(Guid sessionId)
        {
            using (TimedLock.Lock(SyncLock, LockTimeout))
            {
                try
                {
                    GameServerReceiverMap.Remove(sessionId);

                    IEventPublishService? publisher;
                    GameServerPublisherMap.TryGetValue(sessionId, out publisher);

                    // The publisher leaves the map before Stop, so messages arriving for the
                    // session from now on find no publisher.
                    GameServerPublisherMap.Remove(sessionId);

                    // Stop aborts and joins the publish thread while SyncLock is still held.
                    publisher?.Stop();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "MessagServer: AttachClient failed! sessionId = {0}", sessionId);
                }
            }
            Logger.LogInformation($"MessagServer: RemoveClient success! sessionId = {sessionId}");
        }

        public static void SendMessage(MessageEventArgs message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            Logger.LogInformation("Receive MessageEventArgs, MessageType = {0}, SessionId = {1}, Size = {2} bytes", message.MessageType, message.SessionId, message.MessageContent?.Length);
            Guid sessionId = message.SessionId;

            IEventPublishService? publisher;
            using (TimedLock.Lock(SyncLock, LockTimeout))
            {
                GameServerPublisherMap.TryGetValue(sessionId, out publisher);
            }

            // With no publisher for the session the message is dropped; Publish runs after
            // SyncLock is released.
            publisher?.Publish(message);
        }

        public static void SendMessage(Guid sessionId, IList<MessageEventArgs> messageEventArgsList)
        {
            IMessageReceiver? messageReceiver;
            using (TimedLock.Lock(SyncLock, LockTimeout))
            {
                // A missing receiver ends the call, and EventPublishService still removes the
                // batch, so those messages are discarded.
                if (!GameServerReceiverMap.TryGetValue(sessionId, out messageReceiver))
                {
                    Logger.LogInformation("Canot found sessionId = {0}", sessionId);
                    return;
                }
            }

            var clientMessages = JsonUtils.ToJson(messageEventArgsList.Select(e => new ClientEventArgs(e)).ToList());

            Logger.LogInformation($"Send {messageEventArgsList.Count} events to client session {sessionId}");
            // Delivery runs on the thread pool, so the publish thread does not wait for the
            // receiver; the continuation acts only on a faulted task.
            Task.Run(() => messageReceiver.ReceiveMessage(clientMessages)).ContinueWith(t =>
            {
                if (t.IsCompleted && t.IsFaulted)
                {
                    Guid? userId;
                    using (Access ac = Access.NewAccess(Const.AccessMsgServer))
                    {
                        userId = SessionOps.ReadFromSessionId(ac, sessionId)?.UserId;
                    }
                    Logger.LogError(t.Exception?.InnerException, "MessageServer返回给服务器出错, userId = {0}, sessionId = {1}", userId, sessionId);

                    // A session that can no longer be read, or has an empty user id, is taken as
                    // logged out and the whole batch is dropped.
                    if (!userId.HasValue || userId == Guid.Empty)
                    {
                        Logger.LogInformation("用户已退出, sessionId = {0}", sessionId);
                        return;
                    }

                    foreach (MessageEventArgs m in messageEventArgsList)
                    {
                        // The increment is atomic: a message at 9 becomes 10 and is requeued,
                        // while one at 10 becomes 11 and is skipped.
                        if (Interlocked.Increment(ref m.TryTimes) > 10)
                        {
                            continue;
                        }
                        m.HandleType = MessageServerMessageHandleType.Failed;
                        MessageProxy.Instance.SendMessageToClientMSMQ(m);
                        Logger.LogInformation($"消息处理完毕, MessageType = {m.MessageType}, TryTimes = {m.TryTimes}, userId = {userId}, sessionId = {sessionId}");
                    }
                }
            });
        }


        public void Arrived(object source, IReceiveCompletedEventArgs asyncReceive)
        {
            try
            {
                ServerQueue = (IMessageQueue)source;
                IMessage? message = ServerQueue.EndReceive(asyncReceive.AsyncResult);
                if (message is null)
                {
                    Logger.LogWarning("The queue message is null, path = {0}", ServerQueue.Path);
                    return;
                }
                // The formatter naming MessageEventArgs is set before Body is read, so the body is
                // read as that type.
                message.Formatter = _messageQueueFactory.CreateXmlMessageFormatter(new[] { typeof(MessageEventArgs) });

                SendMessage((MessageEventArgs)message.Body);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Handle message failed");
            }
            finally
            {
                // Re-arms the receive after every outcome, so a null or bad message does not stop
                // the loop.
                ServerQueue.BeginReceive();
            }
        }
    }
}
