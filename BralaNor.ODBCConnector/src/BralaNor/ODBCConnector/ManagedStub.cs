using BralaNor.ODBCConnector;

using System;

using BralaNor.ODBCConnector.Odbc;
using BralaNor.ODBCConnector.Fake;
using System.Diagnostics;

#pragma warning disable CA1034 // Nested types should not be visible
namespace BralaNor.ODBCConnector
{
    /// <summary>
    /// Contains methods which are called from the native code.
    /// </summary>
    /// <remarks>
    /// object which are IDisposable shouldn't be disposed,
    /// because that would disturb the reuse of the datastorage elsewhere in BralaNor.
    /// </remarks>
    public class ManagedStub
    {
        /// <summary>
        /// The manager object for the open connections and readers.
        /// </summary>
        private static readonly Lazy<ObjectAccessManager> connectionManager = new Lazy<ObjectAccessManager>();

        /// <summary>
        /// Internal for logging.
        /// </summary>
        /// <param name="fmt">format string.</param>
        /// <param name="arg">format arguments.</param>
        [Conditional("DEBUG")]
        private static void Log(string fmt, params object[] arg)
        {
            // Calls to Log, including evaluation of their arguments, are compiled out unless DEBUG
            // is defined.
            System.Console.WriteLine(fmt, arg);
        }
        /// <summary>
        /// Creates a new connection to a datasource.
        /// </summary>
        /// <param name="connectionString">The connection string fordatasource.</param>
        /// <returns>The indentity (handle) of the connection.</returns>
        public static int CreateConnection(string connectionString)
        {
            if (connectionString == "ALWAYSFAILINGCONNECTION")
            {
                // This connection string always fails, to allow checking
                // the handling of a failing connection within BralaNor.
                throw new ArgumentException("Unsupported connectionstring 'ALWAYSFAILINGCONNECTION' 用于查询BralaNor中的评论(例如对 ");
            }

            // The connection is registered first and then opened. If Open fails, the connection is
            // removed again and the exception propagates to the native caller.
            var connectionHandle = connectionManager.Value.CreateConnection(connectionString);

            try
            {
                connectionManager.Value.GetConnection(connectionHandle).Open();
            }
            catch
            {
                connectionManager.Value.RemoveConnection(connectionHandle);
                throw;
            }
            return connectionHandle;
        }

        /// <summary>
        /// Gets a schema
        /// </summary>
        /// <param name="connectionHandle">the connection handle.</param>
        /// <param name="collectionName">the collection (table) name.</param>
        /// <param name="restrictionValues">Restrictions for filtering the schema information.</param>
        /// <returns>an xml schema representing the schema.</returns>
        public static string GetDataSourceSchema(int connectionHandle, string collectionName = null, string[] restrictionValues = null)
        {
            var connection = connectionManager.Value.GetConnection(connectionHandle);
            if (connection == null)
            {
                // Unknown handles are reported as ArgumentException so the native side gets a
                // message naming the handle.
                throw new ArgumentException(
                    string.Format(
                        "unknown connection handle {0}",
                        connectionHandle));
            }
            // A test connection has no ODBC connection and yields the XML of an empty table named
            // noschema.
            return TableSerialization.GetXmlFromTable(connection.GetDataSourceSchema(collectionName, restrictionValues));
        }

        /// <summary>
        /// Creates a new statement
        /// </summary>
        /// <param name="connectionHandle">The connection handle.</param>
        /// <param name="timeout">Currently not supported: The timeout for the query.</param>
        /// <returns>the (statement) handle to the new statement.</returns>
        public static int CreateStatement(int connectionHandle, int timeout)
        {
            // The timeout is ignored. The statement handle is a reader handle, and 0 means the
            // connection handle was unknown.
            return connectionManager.Value.CreateReader(connectionHandle);
        }

        /// <summary>
        /// Retrives a schema for the given statement.
        /// </summary>
        /// <param name="readerHandle">The reader handle.</param>
        /// <returns>A xml schema for the result.</returns>
        public static string GetSchema(int readerHandle)
        {
            // The reader must have been initialized by ExecuteQuery first. Before that the ODBC
            // reader returns null and the test reader throws.
            return connectionManager.Value.GetReader(readerHandle).GetSchema();
        }

        /// <summary>
        /// Executes a given query .
        /// </summary>
        /// <param name="statementHandle">The statement handle.</param>
        /// <param name="statement">The statement to execute.</param>
        /// <returns>The statement handle to the same statement.</returns>
        public static int ExecuteQuery(int statementHandle, string statement)
        {
            var reader = connectionManager.Value.GetReader(statementHandle);
            if (reader == null)
            {
                throw new ArgumentException(
                    string.Format(
                        "can get reader for handle {0}",
                        statementHandle));
            }

            // Runs the SQL and builds the schema. The same handle is returned for the later
            // GetSchema and NextRows calls.
            reader.Initialize(statement);

            return statementHandle;
        }

        /// <summary>
        /// Closes a connection.
        /// </summary>
        /// <param name="connectionHandle">The connection to close.</param>
        public static void CloseConnection(int connectionHandle)
        {
            // Removing first makes a repeated CloseConnection with the same handle do nothing.
            // Readers created on this connection stay registered until CloseStatement.
            var connection = connectionManager.Value.RemoveConnection(connectionHandle);
            connection?.Close();
        }

        /// <summary>
        /// Closes a statement.
        /// </summary>
        /// <param name="statementHandle">The statement handle.</param>
        public static void CloseStatement(int statementHandle)
        {
            // Removing first makes a repeated CloseStatement with the same handle do nothing.
            var reader = connectionManager.Value.RemoveReader(statementHandle);
            reader?.Close();
        }

        /// <summary>
        /// Gets the next batch of result rows in json format.
        /// </summary>
        /// <param name="readerHandle">the reader handle.</param>
        /// <param name="batchSize">The number of rows to read at max.</param>
        /// <returns>The rows in json format.</returns>
        public static string NextRows(int readerHandle, int batchSize)
        {
            var reader = connectionManager.Value.GetReader(readerHandle);
            if (reader == null)
            {
                throw new ArgumentException(
                    string.Format(
                        "can't find reader for handle {0}",
                        readerHandle));
            }

            var dataTable = reader.ReadNext(batchSize);
            // Once the rows are used up the table is empty and the result is null, which marks the
            // end for the caller.
            return TableSerialization.GetJsonFromTable(dataTable);
        }
    }
}
#pragma warning restore CA1034 // Nested types should not be visible
