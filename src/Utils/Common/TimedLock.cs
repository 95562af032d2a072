using System;
using System.Threading;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Holds an object's monitor until disposed; throws a TimeoutException when the monitor can't be
    /// taken in time.
    /// </summary>
    public readonly struct TimedLock : IDisposable
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        private readonly object _target;

        private TimedLock(object target)
        {
            _target = target;
        }

        public static TimedLock Lock(object target)
        {
            return Lock(target, DefaultTimeout);
        }

        public static TimedLock Lock(object target, TimeSpan timeout)
        {
            if (!Monitor.TryEnter(target, timeout))
            {
                throw new TimeoutException($"Could not take the lock within {timeout}");
            }
            return new TimedLock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(_target);
        }
    }
}
