/*
 * Wraps one opened Npgsql connection named by a connectionStrings entry. NewAccess opens it before
 * returning, so callers such as EntityDao use it directly, and Dispose closes it. A missing entry
 * throws ConfigurationErrorsException before any connection is made.
 */
using System;
using System.Configuration;
using Npgsql;

namespace PELDEBEX.ServerCluster.Database
{
    /// <summary>
    /// An open connection to the PostgreSQL database of a connectionStrings entry.
    /// </summary>
    public class Access : IDisposable
    {
        private Access(NpgsqlConnection connection)
        {
            Connection = connection;
        }

        internal NpgsqlConnection Connection { get; }

        public static Access NewAccess(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name]
                ?? throw new ConfigurationErrorsException($"No connection string named {name}");
            var connection = new NpgsqlConnection(settings.ConnectionString);
            connection.Open();
            return new Access(connection);
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
