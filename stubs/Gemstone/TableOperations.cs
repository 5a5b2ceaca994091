// Stand-in for Gemstone.Data.Model's TableOperations (the Gemstone library is not served here): only
// the members that the form calls. The table is the model's class name, its columns the model's
// public properties.
using System;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Gemstone.Data.Model
{
    /// <summary>
    /// Marks the model's key; an identity key is assigned by the database.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(bool isIdentity = false) => IsIdentity = isIdentity;

        public bool IsIdentity { get; }
    }

    public class TableOperations<T> where T : class, new()
    {
        private static readonly PropertyInfo[] Properties = typeof(T).GetProperties();
        private static readonly PropertyInfo Key = Properties.First(property => property.IsDefined(typeof(PrimaryKeyAttribute)));
        private static readonly PropertyInfo[] Columns = Properties.Where(property => property != Key || !Key.GetCustomAttribute<PrimaryKeyAttribute>().IsIdentity).ToArray();
        private static readonly string Table = $"[{typeof(T).Name}]";

        private readonly AdoDataConnection m_connection;

        public TableOperations(AdoDataConnection connection) => m_connection = connection;

        /// <summary>
        /// Gives the first record that matches the filter, with {0}, {1}, ... as parameters, or null.
        /// </summary>
        public T QueryRecordWhere(string filterExpression, params object[] parameters)
        {
            using IDbCommand command = m_connection.CreateCommand($"SELECT * FROM {Table} WHERE {filterExpression}", parameters);
            using IDataReader reader = command.ExecuteReader();

            if (!reader.Read())
                return null;

            T record = new T();
            foreach (PropertyInfo property in Properties)
            {
                object value = reader[property.Name];
                property.SetValue(record, value is DBNull ? null : Convert.ChangeType(value, property.PropertyType));
            }
            return record;
        }

        public int AddNewRecord(T record)
        {
            string columns = string.Join(", ", Columns.Select(property => $"[{property.Name}]"));
            string values = string.Join(", ", Columns.Select((property, index) => $"{{{index}}}"));
            return m_connection.ExecuteNonQuery($"INSERT INTO {Table} ({columns}) VALUES ({values})", Columns.Select(property => property.GetValue(record)).ToArray());
        }

        public int UpdateRecord(T record)
        {
            PropertyInfo[] columns = Columns.Where(property => property != Key).ToArray();
            string assignments = string.Join(", ", columns.Select((property, index) => $"[{property.Name}] = {{{index}}}"));
            object[] values = columns.Select(property => property.GetValue(record)).Append(Key.GetValue(record)).ToArray();
            return m_connection.ExecuteNonQuery($"UPDATE {Table} SET {assignments} WHERE [{Key.Name}] = {{{columns.Length}}}", values);
        }

        /// <summary>
        /// Inserts a record whose key is still 0, else updates it.
        /// </summary>
        public int AddNewOrUpdateRecord(T record) => Convert.ToInt64(Key.GetValue(record)) == 0 ? AddNewRecord(record) : UpdateRecord(record);

        public int DeleteRecord(T record) => m_connection.ExecuteNonQuery($"DELETE FROM {Table} WHERE [{Key.Name}] = {{0}}", Key.GetValue(record));
    }
}
