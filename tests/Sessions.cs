/*
 * Inserts one row into the session table, using the database named by Const.AccessMsgServer in the
 * configuration file, and returns the new session's id.
 */
using System;
using System.Configuration;
using Npgsql;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Message.Delegate.Tests
{
    /// <summary>
    /// Writes session rows as the cluster's login would.
    /// </summary>
    public static class Sessions
    {
        public static Guid Insert(Guid? userId)
        {
            Guid id = Guid.NewGuid();
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings[Const.AccessMsgServer].ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand("INSERT INTO session (id, userid) VALUES (@id, @userid)", connection))
                {
                    command.Parameters.AddWithValue("id", id);
                    // A null userId is sent as DBNull.Value, the ADO.NET form of SQL NULL, giving
                    // a session with no user. The cast to object? gives both sides of ?? one type.
                    command.Parameters.AddWithValue("userid", (object?)userId ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
            return id;
        }
    }
}
