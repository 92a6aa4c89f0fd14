using System;
using System.Data;
using System.Data.Odbc;
using BralaNor.ODBCConnector.Interfaces;
using BralaNor.ODBCConnector.Fake;

namespace BralaNor.ODBCConnector
{
    /// <summary>
    /// Connects to a datasource and allows to query it.
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// Indicates to return a Reader with random result, instead of connecting to a database.
        /// </summary>
        private const string TestConnectionName = "___TEST___";

        /// <summary>
        /// Indicates to return a Reader with unlimited rows with random result, instead of connecting to a database.
        /// </summary>
        private const string TestUnlimitedConnectionName = "___TESTUNLIMITED___";

        /// <summary>
        /// The odbc connection to the datasource.
        /// </summary>
        private OdbcConnection connection;

        /// <summary>
        /// The sonnection string used to connect to the datasource.
        /// </summary>
        private readonly string connectionString;

        /// <summary>
        /// Creates a new instance of Connection using a given connection string.
        /// </summary>
        /// <param name="connectionString"></param>
        public Connection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Connects to the data source.
        /// </summary>
        public void Open()
        {
            // Test connection strings never create an OdbcConnection. The field stays null, so
            // GetDataSourceSchema returns an empty table named noschema.
            if (connectionString == TestConnectionName || connectionString == TestUnlimitedConnectionName)
            {
                return;
            }

            // The OdbcConnection is created once and reused, so Open after Close reopens the same
            // object.
            if (connection == null)
            {
                connection = new OdbcConnection(connectionString);
            }

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // Catches the case where Open returns without raising an error but the connection has
            // not reached the Open state.
            if (connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "can't open the connection. State of the connection is {0}",
                        connection.State));
            }
        }

        /// <summary>
        /// gets a table describing the schema of the data source.
        /// </summary>
        /// <param name="collectionName">the name of schema collection to request.</param>
        /// <param name="restrictionValues">restrictions for the result table.</param>
        /// <returns>A table with schema information for the data source.</returns>
        public DataTable GetDataSourceSchema(string collectionName, string[] restrictionValues)
        {
            if (connection == null)
            {
                return new DataTable("noschema");
            }

            // A null or empty name returns the list of available schema collections.
            if (string.IsNullOrEmpty(collectionName))
            {
                return connection.GetSchema();
            }

            if (restrictionValues == null || restrictionValues.Length == 0)
            {
                return connection.GetSchema(collectionName);
            }

            return connection.GetSchema(collectionName, restrictionValues);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Close()
        {
            // Closing only an open connection lets Close run repeatedly and on test connections.
            if (connection != null && connection.State == ConnectionState.Open)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Creates a new reader on the sonnection.
        /// </summary>
        /// <returns>A reader.</returns>
        public IReader CreateReader()
        {
            if (connectionString == TestConnectionName)
            {
                return new FakeReader();
            }

            if (connectionString == TestUnlimitedConnectionName)
            {
                return new FakeReader(false);
            }

            // Real readers share this connection, so it must already be open.
            // ManagedStub.CreateConnection opens it.
            return new Odbc.Reader(connection);
        }
    }
}
