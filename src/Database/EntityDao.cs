/*
 * Loads one row by id into a new T. The query runs on the Access connection, and null is returned
 * when no row matches. Otherwise the first row is copied column by column into public instance
 * properties matched by name, ignoring case. SessionOps uses it to read Session rows.
 */
using System;
using System.Reflection;
using Npgsql;

namespace PELDEBEX.ServerCluster.Database
{
    /// <summary>
    /// Reads an entity from the table named after its class, setting each column on the property of
    /// that name, ignoring case.
    /// </summary>
    public static class EntityDao<T> where T : class, new()
    {
        public static T? Read(Access access, Guid id)
        {
            // The table name comes from the type name; only the id is bound as a parameter.
            using (var command = new NpgsqlCommand($"SELECT * FROM {typeof(T).Name} WHERE id = @id", access.Connection))
            {
                command.Parameters.AddWithValue("id", id);
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }
                    var entity = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        PropertyInfo? property = typeof(T).GetProperty(reader.GetName(i),
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        // Columns with no property of that name are skipped, and a database NULL
                        // is set as null.
                        property?.SetValue(entity, reader.IsDBNull(i) ? null : reader.GetValue(i));
                    }
                    return entity;
                }
            }
        }
    }
}
