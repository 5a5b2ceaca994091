// Stand-in for Gemstone.Data.AdoDataConnection (the Gemstone library is not served here): only the
// members that the form calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Gemstone.Data
{
    /// <summary>
    /// An open connection of the ADO.NET provider that a data provider string names, as in
    /// "AssemblyName={...}; ConnectionType=...; AdapterType=...".
    /// </summary>
    public class AdoDataConnection : IDisposable
    {
        public AdoDataConnection(string connectionString, string dataProviderString)
        {
            Dictionary<string, string> settings = Regex.Matches(dataProviderString, @"(\w+)\s*=\s*(\{[^}]*\}|[^;]*)")
                .Cast<Match>()
                .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value.Trim().Trim('{', '}'), StringComparer.OrdinalIgnoreCase);

            Assembly assembly = Assembly.Load(settings["AssemblyName"]);
            Connection = (IDbConnection)Activator.CreateInstance(assembly.GetType(settings["ConnectionType"], true));
            Connection.ConnectionString = connectionString;
            Connection.Open();
        }

        public IDbConnection Connection { get; }

        /// <summary>
        /// Runs the script's batches, separated by lines that hold only GO, on this connection.
        /// </summary>
        public void ExecuteScript(TextReader reader)
        {
            StringBuilder batch = new StringBuilder();
            string line;

            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                    ExecuteBatch(batch);
                else
                    batch.AppendLine(line);
            }
            ExecuteBatch(batch);
        }

        private void ExecuteBatch(StringBuilder batch)
        {
            if (batch.ToString().Trim().Length > 0)
                ExecuteNonQuery(batch.ToString());
            batch.Clear();
        }

        /// <summary>
        /// Runs the statement with {0}, {1}, ... passed as parameters.
        /// </summary>
        public int ExecuteNonQuery(string sqlFormat, params object[] parameters)
        {
            using IDbCommand command = CreateCommand(sqlFormat, parameters);
            return command.ExecuteNonQuery();
        }

        internal IDbCommand CreateCommand(string sqlFormat, object[] parameters)
        {
            IDbCommand command = Connection.CreateCommand();
            command.CommandText = parameters.Length == 0 ? sqlFormat : string.Format(sqlFormat, parameters.Select((value, index) => $"@p{index}").ToArray());

            for (int index = 0; index < parameters.Length; index++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = $"@p{index}";
                parameter.Value = parameters[index] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        public void Dispose() => Connection.Dispose();
    }
}
