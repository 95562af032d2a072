/*
 * Drains the failed-message queue and feeds each message back to the normal queue for another
 * attempt. A message is dropped if its session can no longer be read from the database. Otherwise
 * the handler sleeps in proportion to a process-wide count of normal messages, marks the message
 * Normal and resends it. The receive loop re-arms itself after every message.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public class MessageManage
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Changed only through the static increment and decrement methods, and read atomically
        /// before each resend.
        /// </summary>
        private static long _normalMessageNum;

        private readonly string _normalQueuePath;
        private IMessageQueue _failedQueue;

        public MessageManage(IMessageQueueFactory messageQueueFactory, string normalQueuePath, string failedQueuePath)
        {
            try
            {
                _normalQueuePath = normalQueuePath;

                _failedQueue = messageQueueFactory.SafeCreate(failedQueuePath);
                _failedQueue.DefaultPropertiesToSend.Recoverable = true;

                // Each completed receive calls ProcessFailedQueue, which issues the next
                // BeginReceive itself.
                _failedQueue.ReceiveCompleted += ProcessFailedQueue;
                _failedQueue.BeginReceive();
            }
            catch (Exception ex)
            {
                // On failure the instance still exists but may not be listening to the failed
                // queue.
                Logger.LogError(ex, "NormalQueue: Initialize MessageQueue failed");
            }
        }

        private void ProcessFailedQueue(object sender, IReceiveCompletedEventArgs e)
        {
            try
            {
                _failedQueue = (IMessageQueue)sender;

                ((IXmlMessageFormatter)_failedQueue.Formatter).TargetTypes = new[] { typeof(MessageEventArgs) };
                IMessage? message = _failedQueue.EndReceive(e.AsyncResult);
                if (message is null)
                {
                    Logger.LogWarning("The queue message is null, path = {0}", _failedQueue.Path);
                    return;
                }
                var messageEventArgs = (MessageEventArgs)message.Body;
                // Messages whose session is gone, or whose check failed, are dropped without
                // resending.
                if (!IfFilterUselessMessage(messageEventArgs))
                {
                    // 降低重复失败任务的重试速度
                    long messageNum = Interlocked.Read(ref _normalMessageNum);
                    // Example: a count of 20 sleeps 20 * 50 = 1000 ms. The next receive is issued
                    // only in finally, so failed messages are handled one at a time and this delay
                    // also holds back the next one.
                    Thread.Sleep(MillisecondOfSleepToResendFailedMsg(messageNum));

                    messageEventArgs.HandleType = MessageServerMessageHandleType.Normal;
                    string postfix = "Normal-" + Format.FormatISODateTime(DateTime.UtcNow);
                    ProcessMessage.SendMessage(_normalQueuePath, postfix, messageEventArgs);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Send message failed!");
            }
            finally
            {
                // Runs after every outcome, including a null message or an error, so one bad
                // message does not stop the loop.
                _failedQueue.BeginReceive();
            }
        }

        public static bool IfFilterUselessMessage(MessageEventArgs args)
        {
            try
            {
                using (Access ac = Access.NewAccess(Const.AccessMsgManage))
                {
                    return EntityDao<Session.Session>.Read(ac, args.SessionId) == null;
                }
            }
            catch
            {
                // Any database error counts as useless, so the message is dropped rather than
                // retried.
                return true;
            }
        }

        // 调整失败重传时间间隔（毫秒）
        private int MillisecondOfSleepToResendFailedMsg(long messageNum)
        {
            return (int)(messageNum * 50);
        }

        public static void IncrementNormalMessageNum()
        {
            Interlocked.Increment(ref _normalMessageNum);
        }

        public static void DecrementNormalMessageNum()
        {
            Interlocked.Decrement(ref _normalMessageNum);
        }
    }
}
