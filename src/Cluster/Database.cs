/*
 * Maps the cluster's data classes onto SQLite through one Access per connection. Every SQL text
 * uses the placeholders @p0, @p1 and so on, which NewCommand binds by position from the values
 * array. Guids and enums go in as text and null as DBNull; reads convert the text back by the type
 * of the target field. StandardOps and EntityDao build their statements from a type's name and
 * public fields, so those field names must match the table's columns. A transaction begun on an
 * Access covers every later command until it is committed or rolled back, and Dispose rolls back
 * one still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.ServerCluster.Database
{
    /// <summary>
    /// One connection to the cluster's database, here the SQLite file "name.db" in the working
    /// directory; the tables are created from Schema.sql where they are missing. Guids are stored
    /// as text and enums by name.
    /// </summary>
    public class Access : IDisposable
    {
        private readonly SqliteConnection m_connection;
        private SqliteTransaction m_transaction;

        private Access(string name)
        {
            // With pooling off, disposing this Access closes the underlying connection instead of
            // returning it to a pool.
            m_connection = new SqliteConnection("Data Source=" + name + ".db;Pooling=False");
            m_connection.Open();
            // Runs on every new Access, so the script also runs against a database that already
            // has its tables.
            Execute(EmailTemplate.loadTemplate(typeof(Access).Assembly, "Cluster\\Schema.sql"));
        }

        public static Access NewAccess(string name)
        {
            return new Access(name);
        }

        public void BeginTransaction()
        {
            // Holds one transaction at a time; NewCommand attaches it to every command made after
            // this call.
            m_transaction = m_connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // Needs a prior BeginTransaction; without one, m_transaction is null and this call
            // throws.
            m_transaction.Commit();
            m_transaction = null;
        }

        public void RollbackTransaction()
        {
            // Does nothing when no transaction is open, which lets Dispose call this after a
            // commit.
            if (m_transaction == null)
                return;
            m_transaction.Rollback();
            m_transaction = null;
        }

        public void Dispose()
        {
            RollbackTransaction();
            m_connection.Dispose();
        }

        /// <summary>Runs the SQL with the values bound to @p0, @p1, …</summary>
        public int Execute(string sql, params object[] values)
        {
            // Returns the number of changed rows as SQLite reports it.
            using (var command = NewCommand(sql, values))
                return command.ExecuteNonQuery();
        }

        /// <summary>One T a row, each column written to T's public field of the same name.</summary>
        public List<T> Query<T>(string sql, params object[] values) where T : new()
        {
            return Read(sql, values, reader =>
            {
                var item = new T();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Looks up a public field by the exact column name, so queries must alias
                    // their columns to field names, as in "ParentId AS Id".
                    FieldInfo field = typeof(T).GetField(reader.GetName(i));
                    field.SetValue(item, FromDb(reader.GetValue(i), field.FieldType));
                }
                return item;
            });
        }

        /// <summary>The first column of each row.</summary>
        public List<T> Column<T>(string sql, params object[] values)
        {
            // Reads only column 0 and ignores any further columns.
            return Read(sql, values, reader => (T)FromDb(reader.GetValue(0), typeof(T)));
        }

        private List<T> Read<T>(string sql, object[] values, Func<SqliteDataReader, T> make)
        {
            var result = new List<T>();
            using (var command = NewCommand(sql, values))
            using (var reader = command.ExecuteReader())
            {
                // All rows are read into the list before the reader and the command are disposed.
                while (reader.Read())
                    result.Add(make(reader));
            }
            return result;
        }

        private SqliteCommand NewCommand(string sql, object[] values)
        {
            var command = m_connection.CreateCommand();
            command.CommandText = sql;
            // Attaches the open transaction, or null when there is none, so commands join a begun
            // transaction without further steps.
            command.Transaction = m_transaction;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, ToDb(values[i]));
            return command;
        }

        private static object ToDb(object value)
        {
            // Guids and enums are stored as their ToString text, for example OwnerType.Project as
            // "Project", which FromDb parses back.
            if (value is Guid || value is Enum)
                return value.ToString();
            // Null becomes DBNull, so SQLite stores NULL.
            return value ?? DBNull.Value;
        }

        private static object FromDb(object value, Type type)
        {
            // NULL reads back as null, whatever the target type.
            if (value is DBNull)
                return null;
            if (type == typeof(Guid))
                return Guid.Parse((string)value);
            if (type.IsEnum)
                return Enum.Parse(type, (string)value);
            // SQLite returns integers as long, so a stored 1 reads back as true and 0 as false.
            if (type == typeof(bool))
                return (long)value != 0;
            return Convert.ChangeType(value, type);
        }
    }

    /// <summary>Stores any data class in the table of its name, one column a public field.</summary>
    public class StandardOps<T>
    {
        /// <summary>
        /// Insert and Read both take their column list and their values from this same array, so
        /// columns and values line up. For Project, the inherited Id and Name fields are included
        /// as well.
        /// </summary>
        protected static readonly FieldInfo[] m_fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance);

        public static void Insert(Access access, T item)
        {
            // For ProjectParticipant this builds "INSERT INTO ProjectParticipant (ProjectId,
            // ParticipantEntity, SendNotification) VALUES (@p0, @p1, @p2)".
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", typeof(T).Name,
                string.Join(", ", m_fields.Select(f => f.Name)),
                string.Join(", ", m_fields.Select((f, i) => "@p" + i)));
            access.Execute(sql, m_fields.Select(f => f.GetValue(item)).ToArray());
        }
    }

    /// <summary>StandardOps for data classes keyed by their Id field.</summary>
    public class EntityDao<T> : StandardOps<T> where T : new()
    {
        public static T Read(Access access, Guid id)
        {
            string sql = string.Format("SELECT {0} FROM {1} WHERE Id = @p0",
                string.Join(", ", m_fields.Select(f => f.Name)), typeof(T).Name);
            // Gives default(T), which is null for these classes, when no row has this id.
            return access.Query<T>(sql, id).FirstOrDefault();
        }

        public static void Delete(Access access, T item)
        {
            // Reads the Id field by reflection, so T needs a public field with exactly that name.
            access.Execute("DELETE FROM " + typeof(T).Name + " WHERE Id = @p0", typeof(T).GetField("Id").GetValue(item));
        }
    }
}
