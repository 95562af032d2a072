/*
 * Listens on one message queue per instance and forwards each received MessageEventArgs to a
 * destination chosen by the target server type: the internal message server, the app-server proxy
 * or the e-mail sender. The constructor opens the queue, hooks the completion handler and starts
 * the first asynchronous receive. The handler starts the next receive in its finally block, so the
 * loop goes on after every message, including failed ones. A message whose forwarding throws is
 * put back on the same queue with a higher try count and a lower priority as tries grow. The
 * static SendMessage posts to any queue path through a shared cache and relies on the static
 * factory set by a constructor.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Log;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.ServerCluster.Server;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public class ProcessMessage : IDisposable

    {
        #region Private Fields

        private static readonly ILogger _logger = AppLogger
                                                  .CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly TimeSpan _errorLogTimeSpan;
        private readonly IMessageProxy _appServerMessage;
        private readonly IEmailSending _emailSending;
        private readonly IMessageServerInternal _messageServerInternal;
        /// <summary>
        /// Fixed at construction; selects which forwarding branch the receive handler takes and how
        /// a failed message's handle type is changed before it is requeued.
        /// </summary>
        private readonly ServerType    _toServerType;

        private DateTime _lastErrorTime;

        /// <summary>
        /// Stays null if queue creation in the constructor fails.
        /// </summary>
        private IMessageQueue _queue;

        #endregion Private Fields

        #region Public Constructors

        public ProcessMessage(
            IMessageQueueFactory  messageQueueFactory,
            string                msmqPath,
            ServerLogName         serverLogName,
            ServerType            toServerType,
            IMessageServerInternal  messageServerInternal,
            IEmailSending           emailSending,
            IMessageProxy           appServerMessage)
        {
            // Three minutes: the minimum gap between the throttled error entries written in the
            // receive handler.
            _errorLogTimeSpan     = new TimeSpan(0, 3, 0);
            _lastErrorTime        = DateTime.UtcNow;
            _messageServerInternal = messageServerInternal;
            _emailSending          = emailSending;
            _appServerMessage      = appServerMessage;

            _logger.LogDebug("ProcessMessage: {msmqPath}, {serverLogName}, {toServerType}",
                             msmqPath, serverLogName, toServerType);

            try
            {
                // Static, so every instance and SendMessage share the factory passed to the most
                // recently constructed instance.
                MessageQueueFactory = messageQueueFactory;
                _toServerType = toServerType;

                // If this throws, the catch below logs it and the instance is left with no queue
                // and no receive running.
                _queue = MessageQueueFactory.SafeCreate(msmqPath);

                _queue.DefaultPropertiesToSend.Recoverable = true;
                _queue.ReceiveCompleted += MessageQueue_ReceiveCompleted;
                _queue.BeginReceive();
            }
            catch(System.Exception ex)
            {
                _logger.LogError(ex, "ProcessMessage:{msmqPath},{serverLogName},{toServerType}",
                                 msmqPath, serverLogName, toServerType);
            }
        }

        #endregion Public Constructors

        #region Public Properties

        public static IMessageQueueFactory MessageQueueFactory { get; set; }

        #endregion Public Properties

        #region Public Methods

        public void Dispose()
        {
            try
            {
                if (_queue != null)
                {
                    // Unhooking first means a completion raised after this point no longer reaches
                    // the handler.
                    _queue.ReceiveCompleted -= MessageQueue_ReceiveCompleted;
                }
            }
            catch
            {
            }

            try
            {
                _queue.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requires MessageQueueFactory to be set, normally by constructing an instance first; a
        /// failed send is logged and rethrown as an ApplicationException carrying the path, label
        /// and object.
        /// </summary>
        public static void SendMessage(string msmqPath, string label, object messageObj)
        {
            _logger.LogDebug("SendMessage:{msmqPath},{label},{messageObj}", msmqPath, label, messageObj);
            IMessageQueue mq;

            // Only the lookup and the cache insert are locked, so concurrent first calls for one
            // path create and cache a single queue.
            lock(_mqs)
            {
                if(_mqs.ContainsKey(msmqPath))
                {
                    mq = (IMessageQueue) _mqs[msmqPath];
                }
                else
                {
                    mq = MessageQueueFactory.SafeCreate(msmqPath);
                    // Each cached queue is set up once with an XML formatter and recoverable
                    // delivery, and keeps these settings for every later send to that path.
                    mq.Formatter = MessageQueueFactory.CreateXmlMessageFormatter();
                    mq.DefaultPropertiesToSend.Recoverable = true;

                    _mqs[msmqPath] = mq;
                }
            }

            try
            {
                // The send runs outside the lock, so sends are not serialized by this method.
                mq.Send(messageObj, label);
            }
            catch(System.Exception e)
            {
                _logger.LogError(e, "SendMessage:{msmqPath},{label},{messageObj}", msmqPath, label,
                                 messageObj);
                throw new ApplicationException($"MessageQueueManager:{msmqPath},{label},{messageObj}!",
                                               e);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Runs for each completed receive: reads one message, routes it by _toServerType, requeues
        /// it on failure, and restarts receiving in finally, including after the early returns.
        /// </summary>
        private void MessageQueue_ReceiveCompleted(object sender, IReceiveCompletedEventArgs e)
        {
            _logger.LogDebug("ProcessMessage");
            MessageEventArgs messageEventArgs = null;
            IMessage         messageRec       = null;

            try
            {
                _queue = (IMessageQueue) sender;
                ((IXmlMessageFormatter)_queue.Formatter).TargetTypes = new[] {typeof(MessageEventArgs)};

                // The formatter target types set just above let the body deserialize as
                // MessageEventArgs.
                messageRec = _queue.EndReceive(e.AsyncResult);

                // A null result is logged with the queue path and dropped; the finally block still
                // starts the next receive.
                if (messageRec == null)
                {
                    _logger.LogWarning("ﾁｪｯｸ処理が行われました： {name}", _queue.Path);

                    return;
                }
                // If this cast throws, messageEventArgs stays null, so the catch only logs and
                // does not requeue.
                messageEventArgs = (MessageEventArgs) messageRec.Body;

                _logger.LogDebug("toServerType: {_toServerType}", _toServerType);

                // メッセージフィルターの追加 不必要なメッセージの対応
                if(_toServerType == ServerType.MessageServerInternal)
                {
                    // With no internal server given, messages for this type are consumed without
                    // being forwarded.
                    if(_messageServerInternal != null)
                    {
                        if(messageEventArgs.HandleType == MessageServerMessageHandleType.HandleRes)
                        {
                            // Responses that MessageManage filters are dropped; the rest go to
                            // SendFailedClientMessage, and every other handle type goes to
                            // SendMessage.
                            if (MessageManage.IfFilterUselessMessage(messageEventArgs)) { return; }

                            _messageServerInternal.SendFailedClientMessage(messageEventArgs);
                        }
                        else
                        {
                            _messageServerInternal.SendMessage(messageEventArgs);
                        }
                    }
                }
                // These checks are separate ifs, but _toServerType holds one value, so at most one
                // branch runs.
                if(_toServerType == ServerType.AppServer)
                {
                    // メッセージフィルターの追加 不必要なメッセージの対応
                    if(MessageManage.IfFilterUselessMessage(messageEventArgs)) { return; }

                    if(_appServerMessage != null)
                    {
                        _appServerMessage.SendMessageToClientMSMQ(messageEventArgs);
                    }
                }

                if(_toServerType == ServerType.MailServer)
                {
                    // A null e-mail sender makes this a no-op.
                    _emailSending?.Send(messageEventArgs);
                }
            }
            catch(System.Exception ex)
            {
                _logger.LogError(ex, "");

                // The error with the server type is logged at most once every three minutes. Since
                // _lastErrorTime starts at construction time, the first such entry can only appear
                // three minutes after start.
                if(DateTime.UtcNow.Subtract(_lastErrorTime) > _errorLogTimeSpan)
                {
                    _lastErrorTime = DateTime.UtcNow;

                    _logger.LogError(ex, "ProcessMessage::toServerType:{_toServerType}", _toServerType);
                }

                try
                {
                    // Requeueing happens only when the body was read and TryTimes is below 10, so
                    // a message is resent at most 10 times; after that, failures are only logged.
                    if(messageEventArgs != null && messageEventArgs.TryTimes < 10)
                    {
                        messageEventArgs.TryTimes++;

                        // AppServer messages become HandleEnd, and MessageServerInternal messages
                        // other than responses become Retry; others keep their handle type.
                        if(_toServerType == ServerType.AppServer)
                        {
                            // 処理終了を受信したため処理終了にする。
                            messageEventArgs.HandleType = MessageServerMessageHandleType.HandleEnd;
                        }
                        else if(_toServerType == ServerType.MessageServerInternal)
                        {
                            if(messageEventArgs.HandleType != MessageServerMessageHandleType.HandleRes)
                            {
                                //処理依頼を受信したため処理依頼メッセージかリトライメッセージにする。
                                messageEventArgs.HandleType = MessageServerMessageHandleType.Retry;
                            }
                        }

                        // A new message is built so that a priority can be set; its label and body
                        // come from the received message.
                        IMessage newMessage = MessageQueueFactory.CreateMessage();

                        newMessage.Label = messageRec.Label;
                        newMessage.Body  = messageEventArgs;

                        // Example: a message arriving with TryTimes 3 becomes 4 and is sent at
                        // Normal; tries 1 to 3 go at High, and tries 8 to 10 go at Low.
                        if(messageEventArgs.TryTimes <= 3)
                        {
                            newMessage.Priority = MessagePriority.High;
                        }
                        else if(messageEventArgs.TryTimes <= 7)
                        {
                            newMessage.Priority = MessagePriority.Normal;
                        }
                        else
                        {
                            newMessage.Priority = MessagePriority.Low;
                        }

                        // Sent to the same queue this instance reads, so the retry comes back
                        // through this handler.
                        _queue.Send(newMessage, messageRec.Label);
                    }
                }
                catch(System.Exception ex2)
                {
                    _logger.LogError(ex2, "");
                }
            }
            finally
            {
                try
                {
                    // If restarting the receive throws, the error is only logged and this instance
                    // stops receiving.
                    _queue.BeginReceive();
                }
                catch(System.Exception ex)
                {
                    _logger.LogError(ex, "");
                }
            }
        }

        #endregion Private Methods

        #region Private Fields

        /// <summary>
        /// Cache of sending queues keyed by path, shared by all SendMessage callers and guarded by
        /// locking on itself.
        /// </summary>
        private static readonly Hashtable _mqs = new Hashtable();

        #endregion Private Fields
    }
}
