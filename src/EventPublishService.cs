/*
 * Buffers the messages of one session and delivers them in batches from a dedicated background
 * thread. Publish appends to a lock-guarded list and signals an auto-reset event. The thread wakes
 * and keeps collecting while further signals come within MessageTimeCheckInterval seconds and the
 * batch is younger than MessageMaxCachedTime seconds. It then hands a copy of the list to
 * MessageServer.SendMessage and removes what it sent. Start must run before Stop, which aborts
 * that thread and waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public class EventPublishService : IEventPublishService
    {
        private readonly ILogger _logger;
        private readonly List<Core.MessageEventArgs> _pendingPublishEvents;
        private Thread? _thread;
        private readonly object _publishLock;
        /// <summary>
        /// Several Sets before a wait collapse into one wake-up, which loses nothing because each
        /// flush takes the whole list.
        /// </summary>
        private readonly EventWaitHandle _publishedEvent;
        private Guid _sessionId;
        private readonly ILocalAppSettingsDao _localAppSettingsDao;

        public EventPublishService(ILocalAppSettingsDao localAppSettingsDao)
        {
            _logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
            _publishLock = new object();
            _pendingPublishEvents = new List<Core.MessageEventArgs>();
            _publishedEvent = new AutoResetEvent(false);
            _localAppSettingsDao = localAppSettingsDao;
        }

        public void Start(Guid sessionId)
        {
            _sessionId = sessionId;
            // IsBackground keeps this thread from holding the process open at exit.
            _thread = new Thread(Publish)
            {
                Name = $"EventPublishService-{_sessionId}",
                IsBackground = true
            };
            _thread.Start();
        }

        public void Stop()
        {
            string threadName = _thread.Name;
            _thread.Abort();
            _thread.Join();
            _logger.LogDebug("Thread stopped, ThreadName = {0}", threadName);
        }

        public void Publish(Core.MessageEventArgs messageEventArgs)
        {
            using (TimedLock.Lock(_publishLock))
            {
                _pendingPublishEvents.Add(messageEventArgs);
            }
            _logger.LogInformation("Publishing messageEventArgs");

            _publishedEvent.Set();
        }

        private void Publish()
        {
            DateTime? beginDateTime = null;

            while (true)
            {
                try
                {
                    // Worked case with MessageMaxCachedTime 5 and MessageTimeCheckInterval 1: a
                    // message at t=0 opens the window, and one at t=0.5 lands within the 1 s wait,
                    // so the loop goes round. With nothing more by t=1.5 the wait times out and
                    // both go out together. Steady traffic still flushes once 5 s have passed,
                    // since the first test then fails and the second wait is skipped.
                    _publishedEvent.WaitOne();
                    var curDateTime = DateTime.UtcNow;
                    beginDateTime ??= curDateTime;
                    if (curDateTime - beginDateTime.Value < TimeSpan.FromSeconds(_localAppSettingsDao.MessageMaxCachedTime) &&
                        _publishedEvent.WaitOne(TimeSpan.FromSeconds(_localAppSettingsDao.MessageTimeCheckInterval)))
                    {
                        // The inner wait consumed the signal, so it is set again; otherwise the
                        // top wait would block until yet another message arrived.
                        _publishedEvent.Set();
                        continue;
                    }

                    IList<Core.MessageEventArgs> publishingEvents;
                    // The list is copied under the lock so Publish can keep adding while the batch
                    // is delivered outside the lock; the batch leaves the list once delivered.
                    using (TimedLock.Lock(_publishLock))
                    {
                        publishingEvents = new List<Core.MessageEventArgs>(_pendingPublishEvents);
                    }

                    // The next message starts a fresh window, even if delivery below throws.
                    beginDateTime = null;
                    if (publishingEvents.Count > 0)
                    {
                        _logger.LogInformation($"Publishing {publishingEvents.Count} events to server {_sessionId}");
                        // If the session has no attached receiver this returns without delivering,
                        // and the batch is still removed below.
                        MessageServer.SendMessage(_sessionId, publishingEvents);
                        // Publish only appends, so the delivered batch is still the list's head.
                        using (TimedLock.Lock(_publishLock))
                        {
                            _pendingPublishEvents.RemoveRange(0, publishingEvents.Count);
                        }
                    }
                }
                catch (ThreadAbortException exception)
                {
                    // ResetAbort stops the runtime rethrowing the abort after this block; the
                    // break then ends the loop so Stop's Join returns.
                    Thread.ResetAbort();
                    _logger.LogError(exception, "Publish thread {Name} aborted", Thread.CurrentThread.Name);
                    break;
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Publish thread {Name} occurred exception", Thread.CurrentThread.Name);
                    // A short pause and a re-signal retry the pending messages without spinning;
                    // nothing is lost because a batch leaves the list only after its delivery.
                    Thread.Sleep(TimeSpan.FromMilliseconds(100));
                    _publishedEvent.Set();
                }
            }
        }
    }
}
