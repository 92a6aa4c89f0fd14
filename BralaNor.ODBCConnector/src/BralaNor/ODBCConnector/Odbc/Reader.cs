using System;
using System.Data;
using System.Data.Odbc;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Linq;

#pragma warning disable CA1822 // Mark members as static

namespace BralaNor.ODBCConnector.Odbc
{
    /// <summary>
    /// Represents a reader for a odbc connection.
    /// </summary>
    public class Reader : Interfaces.IReader
    {
        /// <summary>
        /// mappings between xml schema definition and BralaNor.
        /// </summary>
        private static List<Tuple<string, string>> schemaMappings = new List<Tuple<string, string>>()
        {
            new Tuple<string, string>( "ColumnSize", "columnSize"),
            new Tuple<string, string>("NumericPrecision", "numericPrecision"),
            new Tuple<string, string>("NumericScale", "numericScale")
        };

        /// <summary>
        /// The connection that was passed into the class.
        /// </summary>
        private readonly IDbConnection connection;

        /// <summary>
        /// The reader used to read from the database.
        /// </summary>
        private IDataReader reader;

        /// <summary>
        /// The command that runs the statement. Close disposes it.
        /// </summary>
        private IDbCommand command;

        /// <summary>
        /// the schema of the returned datatable.
        /// </summary>
        private DataTable schema;

        /// <summary>
        /// the xml based schema.
        /// </summary>
        private string schemaText;

        /// <summary>
        /// Creates a new instance of the reader.
        /// </summary>
        /// <param name="connection">An already open connection.</param>
        public Reader(IDbConnection connection)
        {
            // The connection must already be open. This class neither opens nor closes it.
            this.connection = connection;
        }

        /// <summary>
        /// Executes a query on the connection.
        /// </summary>
        /// <param name="sqlStatement">The sql statement to execute.</param>
        public void Initialize(string sqlStatement)
        {
            command = connection.CreateCommand();
            command.CommandText = sqlStatement;

            reader = command.ExecuteReader();

            // schema as a DataTable
            schema = reader.GetSchemaTable();

            // Without a schema table no result columns can be built, so the statement is rejected.
            if (schema == null)
            {
                throw new ArgumentException("can't get schema table from connection.");
            }

            // The schema table is turned into XML so ReadColumnMetaData can look up ColumnSize,
            // NumericPrecision and NumericScale per column by XPath.
            var xmlSchema = XDocument.Parse(TableSerialization.GetXmlFromTable(schema));

            List<ColumnMetaData> metaDatas = new List<ColumnMetaData>();
            // Row i of the schema table describes result column i, so the row index also serves as
            // the ordinal for GetDataTypeName.
            for (var columnIndex = 0; columnIndex < schema.Rows.Count; columnIndex++)
            {
                var row = schema.Rows[columnIndex];
                var columnName = row["ColumnName"].ToString();
                var metaData = ReadColumnMetaData(row["ColumnOrdinal"].ToString(), columnName, xmlSchema);

                // store the data source type name of the column, because a join of two tables requires
                // them to have the corresponding DBTypes, that BralaNor is aware of.
                metaData.MetaDatas["dbTypeName"] = reader.GetDataTypeName(columnIndex);
                metaDatas.Add(metaData);
            }

            // BralaNor receives the XSD of an empty result table named Schema, the name
            // ColumnMetaDataService selects on, with the collected metadata added.
            schemaText = ColumnMetaDataService.UpdateSchemaWithMetaData(
                TableSerialization.GetSchemaXmlFromTable(CreateResultTable("Schema")),
                metaDatas);
        }

        /// <summary>
        /// returns the xml schema.
        /// </summary>
        /// <returns>the xml schema as text.</returns>
        public string GetSchema()
        {
            return schemaText;
        }

        /// <summary>
        /// Creates a new table using a table representing the schema.
        /// </summary>
        /// <param name="name">the name of the table.</param>
        /// <returns>A table with a schema corresponding of the passed schema parameter.</returns>
        public DataTable CreateResultTable(string name = "Result")
        {
            var dataTable = new DataTable();
            dataTable.TableName = name;

            foreach (DataRow row in schema.Rows)
            {
                var columnName = Convert.ToString(row["ColumnName"]);
                // Duplicate names, e.g. from a join, get the ordinal appended: a second Id at
                // ordinal 3 becomes Id_3. Every call renames the same way, so batches match the
                // schema.
                if (dataTable.Columns.Contains(columnName))
                {
                    columnName += "_" + Convert.ToString(row["ColumnOrdinal"]);
                }

                // IsUnique, AllowDBNull and IsAutoIncrement are cast directly, so the schema table
                // must hold non-null booleans there.
                var column = new DataColumn(columnName, (Type)row["DataType"])
                {
                    Unique = (bool)row["IsUnique"],
                    AllowDBNull = (bool)row["AllowDBNull"],
                    AutoIncrement = (bool)row["IsAutoIncrement"]
                };

                // Stored as an extended property so it appears as msprop:columnOrdinal in the XSD,
                // where metadata is matched to columns.
                column.ExtendedProperties["columnOrdinal"] =
                    Convert.ToInt32(row["ColumnOrdinal"]);

                dataTable.Columns.Add(column);
            }

            return dataTable;
        }

        /// <summary>
        /// Reads the meta data of a column from the serialized schema table.
        /// </summary>
        /// <param name="columnOrdinal">the ordinal of the column.</param>
        /// <param name="columnName">the name of the column.</param>
        /// <param name="xmlSchema">the serialized schema table.</param>
        /// <returns>The meta data of the column.</returns>
        public static ColumnMetaData ReadColumnMetaData(string columnOrdinal, string columnName, XDocument xmlSchema)
        {
            var metaData = new ColumnMetaData() { ColumnOrdinal = columnOrdinal, ColumnName = columnName };

            // read the meta data for the column from the schema part of the result.
            foreach (var schemaMapping in schemaMappings)
            {
                var xpathString = @"//SchemaTable/ColumnName";
                // The lookup is by column name, so with duplicate names the first matching row
                // supplies the metadata.
                var element = xmlSchema.XPathSelectElements(xpathString).Where(t => t.Value == columnName)
                .FirstOrDefault().Parent.Element(schemaMapping.Item1);
                // The element text is stored unchanged, e.g. "10" for a column size of 10.
                metaData.MetaDatas[schemaMapping.Item2] = element.Value;
            }

            return metaData;
        }

        /// <summary>
        /// Closes the odbc reader.
        /// </summary>
        public void Close()
        {
            // Closes the data reader, if the statement ran, and releases the command. The connection
            // stays open for further statements.
            reader?.Close();
            command?.Dispose();
        }

        /// <summary>
        /// Reads the next n rooes.
        /// </summary>
        /// <param name="batchSize">the number of rows to read at max.</param>
        /// <returns>The rows in a datatable.</returns>
        public DataTable ReadNext(int batchSize)
        {
            var dataTable = CreateResultTable("Result");

            int rowCount = 0;
            while (reader.Read())
            {
                var dataRow = new object[reader.FieldCount];
                reader.GetValues(dataRow);

                rowCount++;

                // Values are placed by column position. Passing true accepts changes, so rows end
                // up Unchanged.
                dataTable.LoadDataRow(dataRow, true);
                // The check runs after the row is added, so a batch size of zero or less still
                // returns one row.
                if (rowCount >= batchSize)
                {
                    return dataTable;
                }
            }

            // Reached when Read returns false. The table may then be empty, which the JSON
            // serializer turns into null.
            return dataTable;
        }
    }
}
