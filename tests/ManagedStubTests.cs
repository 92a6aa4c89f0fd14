/*
 * Builds a throwaway SQLite database over ODBC and drives the connector's jobs against it and
 * against the ___TEST___ connection strings, checking what the host would receive. Each test opens
 * a connection, makes a statement from it, runs a query, reads the XML schema and the JSON row
 * batches, then closes the statement before the connection. Columns and RowCount pick apart those
 * XML and JSON strings, and Columns is also used by SerializationTests. Unknown or closed handles,
 * failing connection strings and repeated closes are checked separately.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using BralaNor.ODBCConnector;
using Xunit;

namespace BralaNor.ODBCConnector.Tests
{
    /// <summary>
    /// The connector's jobs, called through ManagedStub as the native host calls them.
    /// </summary>
    public class ManagedStubTests
    {
        /// <summary>
        /// The text that needs escaping in JSON: a quote, a backslash, a tab and a line break.
        /// </summary>
        private const string QuotedText = "say \"hi\" \\\tthere\n";

        /// <summary>
        /// Creates a SQLite file with the tables Items (three rows, one NULL) and Other.
        /// </summary>
        /// <returns>The ODBC connection string of the new file.</returns>
        internal static string CreateDatabase()
        {
            // A GUID in format N gives each call its own file name in the temp folder, so two
            // tests do not share a database.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            // Relies on an ODBC driver registered under the name SQLite3.
            var connectionString = "Driver=SQLite3;Database=" + file;
            using (var connection = new OdbcConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE Items (Id INTEGER, Name VARCHAR(40)); CREATE TABLE Other (Id INTEGER)";
                    command.ExecuteNonQuery();
                    // ODBC binds ? markers by position, so the order in which the two parameters
                    // are added, not their names, decides which value fills which marker.
                    command.CommandText = "INSERT INTO Items (Id, Name) VALUES (?, ?)";
                    var id = command.Parameters.Add("id", OdbcType.Int);
                    var name = command.Parameters.Add("name", OdbcType.VarChar, 40);
                    // Casting the first name to object makes the tuple's second item object, so
                    // DBNull.Value and strings fit in one array; row 2 stores a NULL name and row
                    // 3 the text that needs escaping.
                    foreach (var row in new[] { (1, (object)"plain"), (2, DBNull.Value), (3, QuotedText) })
                    {
                        // The same two parameters are refilled for each row and the insert is run
                        // again.
                        id.Value = row.Item1;
                        name.Value = row.Item2;
                        command.ExecuteNonQuery();
                    }
                }
            }

            return connectionString;
        }

        /// <summary>
        /// Gets the column elements of a result's XML schema.
        /// </summary>
        internal static List<XElement> Columns(string schema)
        {
            // Keeps the XSD element nodes that carry a type attribute, which in a result schema
            // are the columns; elements without a type are skipped.
            return XDocument.Parse(schema).Descendants(XName.Get("element", "http://www.w3.org/2001/XMLSchema"))
                .Where(e => e.Attribute("type") != null).ToList();
        }

        /// <summary>
        /// Gets the rowCount of a batch of rows.
        /// </summary>
        private static int RowCount(string batch)
        {
            // Reads the rowCount property at the root of one NextRows batch.
            return JsonDocument.Parse(batch).RootElement.GetProperty("rowCount").GetInt32();
        }

        [Fact]
        public void QueriesARealDataSourceInBatches()
        {
            var connection = ManagedStub.CreateConnection(CreateDatabase());
            var statement = ManagedStub.CreateStatement(connection, 0);
            // ExecuteQuery is expected to hand back the same handle it was given.
            Assert.Equal(statement, ManagedStub.ExecuteQuery(statement, "SELECT Id, Name, Id FROM Items ORDER BY Id"));

            var columns = Columns(ManagedStub.GetSchema(statement));
            // The second Id column comes back renamed to Id_2, so the column names in the schema
            // stay distinct.
            Assert.Equal(new[] { "Id", "Name", "Id_2" }, columns.Select(c => c.Attribute("name").Value));
            foreach (var column in columns)
            {
                // columnOrdinal is found by local name, whatever namespace it carries, while the
                // other four attributes are looked up with no namespace.
                Assert.NotNull(column.Attributes().SingleOrDefault(a => a.Name.LocalName == "columnOrdinal"));
                Assert.All(new[] { "columnSize", "numericPrecision", "numericScale", "dbTypeName" }, a => Assert.NotNull(column.Attribute(a)));
            }

            // Three rows in batches of two: the first call returns 2 rows, the second returns the
            // last 1, and the third returns null to mark the end.
            var first = ManagedStub.NextRows(statement, 2);
            var second = ManagedStub.NextRows(statement, 2);
            Assert.Null(ManagedStub.NextRows(statement, 2));
            Assert.Equal(2, RowCount(first));
            // The second row of the first batch is Id 2, whose Name column (index 1) was inserted
            // as NULL and must appear as JSON null.
            Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(first).RootElement.GetProperty("rows")[1][1].ValueKind);
            Assert.Contains("\"say \\\"hi\\\" \\\\\\u0009there\\u000a\"", second);
            // The second batch's only row is Id 3; parsing must give back the original text, and
            // index 2, the duplicated Id, must be 3.
            var row = JsonDocument.Parse(second).RootElement.GetProperty("rows")[0];
            Assert.Equal(QuotedText, row[1].GetString());
            Assert.Equal(3, row[2].GetInt32());

            // The statement is closed before the connection it was made from.
            ManagedStub.CloseStatement(statement);
            ManagedStub.CloseConnection(connection);
        }

        [Fact]
        public void ReadsTheTableListOfARealDataSource()
        {
            var connection = ManagedStub.CreateConnection(CreateDatabase());

            // The Tables collection lists both tables that CreateDatabase made.
            var tables = ManagedStub.GetDataSourceSchema(connection, "Tables");
            Assert.Contains("<TABLE_NAME>Items</TABLE_NAME>", tables);
            Assert.Contains("<TABLE_NAME>Other</TABLE_NAME>", tables);

            // Restriction values are positional; the two nulls leave the first two open and the
            // third narrows the list to the table named Items.
            var restricted = ManagedStub.GetDataSourceSchema(connection, "Tables", new[] { null, null, "Items" });
            Assert.Contains("<TABLE_NAME>Items</TABLE_NAME>", restricted);
            Assert.DoesNotContain("<TABLE_NAME>Other</TABLE_NAME>", restricted);

            // With no collection name the call returns the MetaDataCollections listing.
            Assert.Contains("<CollectionName>MetaDataCollections</CollectionName>", ManagedStub.GetDataSourceSchema(connection));
            ManagedStub.CloseConnection(connection);
        }

        [Fact]
        public void TestConnectionsServeRandomRows()
        {
            // Opens a fresh connection on each call and reads three batches of up to 10 rows,
            // closing the statement and connection before returning.
            string[] ReadAll(string connectionString)
            {
                var connection = ManagedStub.CreateConnection(connectionString);
                var statement = ManagedStub.ExecuteQuery(ManagedStub.CreateStatement(connection, 0), "SELECT anything");
                var batches = new[] { ManagedStub.NextRows(statement, 10), ManagedStub.NextRows(statement, 10), ManagedStub.NextRows(statement, 10) };
                ManagedStub.CloseStatement(statement);
                ManagedStub.CloseConnection(connection);
                return batches;
            }

            // ___TEST___ yields 12 rows in all: 10, then 2, then null; a second connection must
            // return identical batches, so the rows repeat from run to run.
            var batches = ReadAll("___TEST___");
            Assert.Equal(10, RowCount(batches[0]));
            Assert.Equal(2, RowCount(batches[1]));
            Assert.Null(batches[2]);
            Assert.Equal(batches, ReadAll("___TEST___"));

            // ___TESTUNLIMITED___ keeps serving rows, so all three batches hold 10.
            var unlimited = ReadAll("___TESTUNLIMITED___");
            Assert.All(unlimited, b => Assert.Equal(10, RowCount(b)));
        }

        [Fact]
        public void TestConnectionSchemaCarriesDbTypeNames()
        {
            var connection = ManagedStub.CreateConnection("___TEST___");
            var statement = ManagedStub.ExecuteQuery(ManagedStub.CreateStatement(connection, 0), "SELECT anything");

            var columns = Columns(ManagedStub.GetSchema(statement))
                .ToDictionary(e => e.Attribute("name").Value, e => (string)e.Attribute("dbTypeName"));
            // The expected dbTypeName per column: TINYINT for ByteColumn, NUMERIC for
            // NumericColumn, and unknown for GuidColumn.
            Assert.Equal("TINYINT", columns["ByteColumn"]);
            Assert.Equal("unknown", columns["GuidColumn"]);
            Assert.Equal("NUMERIC", columns["NumericColumn"]);
            ManagedStub.CloseStatement(statement);
            ManagedStub.CloseConnection(connection);
        }

        [Fact]
        public void ReportsFailingConnectionsAndUnknownHandles()
        {
            // A connection string that fails to open is reported as an ArgumentException.
            Assert.Throws<ArgumentException>(() => ManagedStub.CreateConnection("ALWAYSFAILINGCONNECTION"));

            // An unknown connection handle makes CreateStatement return 0 instead of throwing,
            // unlike the calls below.
            Assert.Equal(0, ManagedStub.CreateStatement(-1, 0));
            Assert.Throws<ArgumentException>(() => ManagedStub.ExecuteQuery(-1, "SELECT 1"));
            Assert.Throws<ArgumentException>(() => ManagedStub.NextRows(-1, 10));
            Assert.Throws<ArgumentException>(() => ManagedStub.GetDataSourceSchema(-1, "Tables"));

            var connection = ManagedStub.CreateConnection("___TEST___");
            var statement = ManagedStub.CreateStatement(connection, 0);
            // Closing a statement or a connection twice must not throw.
            ManagedStub.CloseStatement(statement);
            ManagedStub.CloseStatement(statement);
            ManagedStub.CloseConnection(connection);
            ManagedStub.CloseConnection(connection);
            // Once closed, the statement handle is unknown and NextRows throws as it does for -1.
            Assert.Throws<ArgumentException>(() => ManagedStub.NextRows(statement, 10));
        }
    }
}
