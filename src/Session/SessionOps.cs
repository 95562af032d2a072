/*
 * Reads a session by id through EntityDao, giving null when no row has that id.
 */
using System;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Session
{
    public static class SessionOps
    {
        public static Session? ReadFromSessionId(Access access, Guid sessionId)
        {
            return EntityDao<Session>.Read(access, sessionId);
        }
    }
}
