using System;

namespace PELDEBEX.ServerCluster.Session
{
    /// <summary>
    /// A client's session; UserId is null once no user is logged in on it.
    /// </summary>
    public class Session
    {
        public Guid Id { get; set; }

        public Guid? UserId { get; set; }
    }
}
