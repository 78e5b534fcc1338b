/*
 * Runs commands against one connection string, opening a fresh connection for each call. A
 * SqlException whose number is a value of NonFatalSQLErrors is logged through Logger and
 * swallowed: ExecuteNonQuery then returns normally and ExecuteReader returns null. Every other
 * exception reaches the caller. A returned reader holds its connection open until the reader is
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VMMStateRecoveryAdmin
{
    public class SqlContext
    {
        #region Fields

        private String connectionString = null;

        #endregion

        #region Constructor

        public SqlContext(String connectionString)
        {
            this.connectionString = connectionString;
        }
        #endregion

        #region Methods

        public void ExecuteNonQuery(CommandType commandType, String commandText, List<SqlParameter> parameters)
        {
            try
            {
                using (var connection = new SqlConnection(this.connectionString))
                {
                    var command = CreateCommand(connection, commandType, commandText, parameters);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException ex) when (IsNonFatal(ex))
            {
                LogNonFatalError(commandText, ex);
            }
        }

        public SqlDataReader ExecuteReader(CommandType commandType, String commandText, List<SqlParameter> parameters)
        {
            var connection = new SqlConnection(this.connectionString);
            try
            {
                var command = CreateCommand(connection, commandType, commandText, parameters);
                connection.Open();
                // CloseConnection ties the connection to the reader, so the caller must dispose
                // the reader, as GetRecoveryObjects does, to release it.
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                // On failure there is no reader to close the connection, so it is disposed here.
                connection.Dispose();
                // Anything that is not a listed SqlException, including failures in CreateCommand
                // or Open, is rethrown with its original stack.
                if (!IsNonFatal(ex)) { throw; }
                LogNonFatalError(commandText, ex);
                return null;
            }
        }

        private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, String commandText, List<SqlParameter> parameters)
        {
            var command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            // A null list throws here, so callers pass an empty list when there are no parameters.
            command.Parameters.AddRange(parameters.ToArray());
            return command;
        }

        private static bool IsNonFatal(Exception ex)
        {
            var sqlException = ex as SqlException;
            // Only SqlException.Number is checked. For example, a SqlException numbered 50000
            // counts as non-fatal only if NonFatalSQLErrors has a member with that value.
            return sqlException != null && Enum.IsDefined(typeof(NonFatalSQLErrors), sqlException.Number);
        }

        private static void LogNonFatalError(String commandText, Exception ex)
        {
            Logger.LogError(String.Format("{0}: {1}", commandText, ex.Message));
        }
        #endregion
    }
}
