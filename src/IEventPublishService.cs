/*
 * Declares a service contract that starts with a session Guid, stops, and publishes message
 * events.
 */
using System;
using PELDEBEX.ServerCluster.Core;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public interface IEventPublishService
    {
        void Start(Guid sessionId);

        void Stop();

        void Publish(MessageEventArgs messageEventArgs);
    }
}
