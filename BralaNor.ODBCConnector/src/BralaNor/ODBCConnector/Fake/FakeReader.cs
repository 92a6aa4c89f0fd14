/*
 * Stands in for a database reader when a connection uses one of the test connection strings.
 * Initialize builds a fixed 18-column table, GetSchema turns it into an XSD enriched with a
 * per-column dbTypeName, and ReadNext fills clones of that table with generated values until
 * MaxCount rows have been handed out across all batches. The reader keeps its row position between
 * calls: Initialize sets it to zero, and Close moves it past the limit. ReadNext and GetSchema
 * need Initialize to have run first, because both rely on the schema table it creates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;

#pragma warning disable CA5351 // Do Not Use Broken Cryptographic Algorithms

namespace BralaNor.ODBCConnector.Fake
{
    /// <summary>
    /// Reader that does return random readings.
    /// </summary>
    public class FakeReader : Interfaces.IReader
    {
        /// <summary>
        /// Total rows this reader delivers across all ReadNext calls: 12 by default, 10000 when
        /// random results are not reproducible.
        /// </summary>
        private int MaxCount = 12;

        /// <summary>
        /// the current position.
        /// </summary>
        private int currentPosition = 0;

        /// <summary>
        /// the schema table.
        /// </summary>
        /// <remarks>this is the schema table of the datatable returned from IDbConnection.GetSchema.</remarks>
        private DataTable schemaTable;

        /// <summary>
        /// a random number generator.
        /// </summary>
        private Random random = new Random(1);

        /// <summary>
        /// With the default true, every instance uses seed 1 and so yields the same values and
        /// GUIDs; false seeds from the clock and raises the row limit.
        /// </summary>
        public FakeReader(bool reproducibleRandomResults = true)
        {
            if (!reproducibleRandomResults)
            {
                this.random = new Random();
                this.MaxCount = 10000;
            }
        }

        /// <summary>
        /// "executes" the statment. Well. Simulates a execution of the statment.
        /// </summary>
        /// <param name="sqlStatement">the statement to execute.</param>
        public void Initialize(string sqlStatement)
        {
            // The name Schema matters, because ColumnMetaDataService only updates xs:element nodes
            // below an element whose name attribute is Schema.
            schemaTable = new DataTable
            {
                TableName = "Schema"
            };
            schemaTable.Columns.Add("ByteColumn", typeof(byte));
            schemaTable.Columns.Add("BoolColumn", typeof(bool));
            schemaTable.Columns.Add("ShortColumn", typeof(short));
            schemaTable.Columns.Add("IntColumn", typeof(int));
            schemaTable.Columns.Add("LongColumn", typeof(long));
            schemaTable.Columns.Add("FloatColumn", typeof(float));
            schemaTable.Columns.Add("RealColumn", typeof(float));
            schemaTable.Columns.Add("DoubleColumn", typeof(double));
            schemaTable.Columns.Add("StringColumn", typeof(string));
            schemaTable.Columns.Add("DateColumn", typeof(DateTime));
            schemaTable.Columns.Add("DateTimeColumn", typeof(DateTime));
            schemaTable.Columns.Add("TimeColumn", typeof(DateTime));
            schemaTable.Columns.Add("UShortColumn", typeof(ushort));
            schemaTable.Columns.Add("UIntColumn", typeof(uint));
            schemaTable.Columns.Add("ULongColumn", typeof(ulong));
            schemaTable.Columns.Add("GuidColumn", typeof(Guid));
            schemaTable.Columns.Add("DecimalColumn", typeof(decimal));
            schemaTable.Columns.Add("NumericColumn", typeof(decimal));
            {
                int i = 0;
                // Gives each column its index as a string, 0 for ByteColumn through 17 for
                // NumericColumn, so that metadata entries can be matched to columns by
                // columnOrdinal.
                foreach (DataColumn item in schemaTable.Columns)
                {
                    item.ExtendedProperties[@"columnOrdinal"] = i.ToString();
                    i++;
                }
            }

            // Restarts row generation, so a reader that was read to its end or closed can be
            // initialized and read again.
            this.currentPosition = 0;

        }

        /// <summary>
        /// returns the xml schema.
        /// </summary>
        /// <returns>the schema as xml.</returns>
        public string GetSchema()
        {
            // The schema table only exists after Initialize, so calling this first is rejected.
            if (this.schemaTable == null)
            {
                throw new ArgumentException("Initialize the reader before call GetSchema");
            }

            // The schema goes through XML into a fresh table named Schema, and that copy is
            // serialized again on the return line.
            var schemaAsText = TableSerialization.GetSchemaXmlFromTable(this.schemaTable);
            var schemaCopy = new DataTable("Schema");
            TableSerialization.ReadSchemaFromXmlString(schemaCopy, schemaAsText);

            // Entries follow column order and supply dbTypeName; the loop below gives each the
            // ordinal of its column. Types with no database counterpart are marked unknown.
            var metaDatas = new List<ColumnMetaData>()
            {
                new ColumnMetaData("ByteColumn", new Dictionary<string, string>(){{ "dbTypeName", "TINYINT" }} ),
                new ColumnMetaData("BoolColumn", new Dictionary<string, string>(){{ "dbTypeName", "BIT" }} ),
                new ColumnMetaData("ShortColumn", new Dictionary<string, string>(){{ "dbTypeName", "SMALLINT" }} ),
                new ColumnMetaData("IntColumn", new Dictionary<string, string>(){{ "dbTypeName", "INTEGER" }} ),
                new ColumnMetaData("LongColumn", new Dictionary<string, string>(){{ "dbTypeName", "BIGINT" }} ),
                new ColumnMetaData("FloatColumn", new Dictionary<string, string>(){{ "dbTypeName", "FLOAT" }} ),
                new ColumnMetaData("RealColumn", new Dictionary<string, string>(){{ "dbTypeName", "REAL" }} ),
                new ColumnMetaData("DoubleColumn", new Dictionary<string, string>(){{ "dbTypeName", "DOUBLE" }} ),
                new ColumnMetaData("StringColumn", new Dictionary<string, string>(){{ "dbTypeName", "NVARCHAR" }} ),
                new ColumnMetaData("DateColumn", new Dictionary<string, string>(){{ "dbTypeName", "DATETIME" }} ),
                new ColumnMetaData("DateTimeColumn", new Dictionary<string, string>(){{ "dbTypeName", "DATETIME" }} ),
                new ColumnMetaData("TimeColumn", new Dictionary<string, string>(){{ "dbTypeName", "DATETIME" }} ),
                new ColumnMetaData("UShortColumn", new Dictionary<string, string>(){{ "dbTypeName",  "unknown"}} ),
                new ColumnMetaData("UIntColumn", new Dictionary<string, string>(){{ "dbTypeName", "unknown" }} ),
                new ColumnMetaData("ULongColumn", new Dictionary<string, string>(){{ "dbTypeName", "unknown" }} ),
                new ColumnMetaData("GuidColumn", new Dictionary<string, string>(){{ "dbTypeName", "unknown" }} ),
                new ColumnMetaData("DecimalColumn", new Dictionary<string, string>(){{ "dbTypeName", "DECIMAL" }} ),
                new ColumnMetaData("NumericColumn", new Dictionary<string, string>(){{ "dbTypeName", "NUMERIC" }})
            };

            // Ordinals come from list positions, so the list must keep the column order of
            // Initialize; a new column needs its entry at the same index.
            for (int i = 0; i < metaDatas.Count; i++)
            {
                metaDatas[i].ColumnOrdinal = i.ToString();
            }

            return ColumnMetaDataService.UpdateSchemaWithMetaData(TableSerialization.GetSchemaXmlFromTable(schemaCopy), metaDatas);
        }

        /// <summary>
        /// creates a new (random) guid.
        /// </summary>
        /// <returns>A random guid.</returns>
        private Guid CreateGuid()
        {
            // MD5 gives 16 bytes, the length the Guid byte constructor takes, and since the input
            // comes from the seeded random, GUIDs repeat between reproducible runs.
            using(var md5Hasher = MD5.Create())
            {
                var data = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(string.Format("{0}", random.NextDouble())));

                return new Guid(data);
            }
        }

        /// <summary>
        /// restets the current position;.
        /// </summary>
        public void Close()
        {
            // Any value at or above MaxCount makes ReadNext return an empty table; only Initialize
            // resets the position.
            currentPosition = this.MaxCount+1;
        }

        /// <summary>
        /// returns the next n random rows.
        /// </summary>
        /// <param name="batchSize">number of rows to return.</param>
        /// <returns>A table with rows.</returns>
        public DataTable ReadNext(int batchSize)
        {
            // Clone copies the columns without any rows, so every batch starts empty; before
            // Initialize, schemaTable is null and this call fails.
            DataTable result = this.schemaTable.Clone();
            result.TableName = "Result";

            // Example with MaxCount 12 and batchSize 5: the calls return 5, 5 and 2 rows, then
            // empty tables, which GetJsonFromTable turns into null.
            if (currentPosition >= this.MaxCount)
            {
                return result;
            }

            var remainingCount = batchSize;
            while (remainingCount > 0)
            {
                // stop at the maximum number of rows
                if (this.currentPosition >= this.MaxCount)
                {
                    break;
                }

                var values = new List<object>();
                foreach(DataColumn column in result.Columns)
                {
                    // Matches on the CLR type name, so RealColumn and FloatColumn both take the
                    // Single case; a type without a case gets DBNull.
                    switch (column.DataType.Name)
                    {
                        case "Boolean":
                            values.Add(random.Next(10) >= 5);
                            break;
                        case "String":
                            // The GUID suffix makes each generated string different.
                            values.Add("Random String 用于查询BralaNor中的评论(例如对于主表、附表或变动表中数值的评论)" + CreateGuid().ToString());
                            break;
                        case "Byte":
                            // The cast keeps only the low 8 bits of the non-negative int, giving 0
                            // to 255.
                            values.Add((byte)random.Next());
                            break;
                        case "Int16":
                            // Next(short.MaxValue) gives 0 to 32766, always within short range.
                            values.Add((short)random.Next(short.MaxValue));
                            break;
                        case "Int32":
                            values.Add(random.Next());
                            break;
                        case "Int64":
                            // Both factors are at most 2147483646, so the product is below 2^62
                            // and never overflows a long.
                            values.Add((long)random.Next()* random.Next());
                            break;
                        case "UInt16":
                            // Values stay between 0 and 32766, only half the ushort range.
                            values.Add((ushort)random.Next(short.MaxValue));
                            break;
                        case "UInt32":
                            values.Add((uint)random.Next());
                            break;
                        case "UInt64":
                            values.Add((ulong)random.Next() * (ulong)random.Next());
                            break;
                        case "Single":
                            // A ratio of two random ints, so values range widely around 1.
                            values.Add((float)random.Next() / random.Next());
                            break;
                        case "Double":
                            values.Add(random.NextDouble());
                            break;
                        case "Guid":
                            values.Add(CreateGuid());
                            break;
                        case "DateTime":
                            // new DateTime(1900) is 1900 ticks in year 1, not the year 1900;
                            // adding up to 2147483646 seconds, about 68 years, keeps dates within
                            // roughly the first 69 years.
                            DateTime randomDateTime = new DateTime(1900).AddSeconds(random.Next());
                            switch (column.ColumnName)
                            {
                                case "DateColumn":
                                    // Subtracting hours, minutes and seconds leaves the date at
                                    // midnight, apart from the 1900 ticks of the base value.
                                    values.Add(randomDateTime.Subtract(new TimeSpan(randomDateTime.Hour, randomDateTime.Minute, randomDateTime.Second)));
                                    break;
                                case "TimeColumn":
                                    // Keeps only the time of day, on 1 January 1900.
                                    values.Add(new DateTime(1900, 1, 1, randomDateTime.Hour, randomDateTime.Minute, randomDateTime.Second));
                                    break;
                                default:
                                    // Draws a fresh random value rather than reusing randomDateTime.
                                    values.Add(new DateTime(1900).AddSeconds(random.Next()));
                                    break;
                            }
                            break;
                        case "Decimal":
                            // The float ratio is converted to decimal with the precision of a
                            // float.
                            values.Add(new decimal((float)random.Next() / random.Next()));
                            break;
                        default:
                            values.Add(DBNull.Value);
                            break;
                    }
                }

                // Passing true accepts changes, so the loaded rows are Unchanged rather than
                // Added.
                result.LoadDataRow(values.ToArray(), true);
                remainingCount--;
                // The position counts rows across calls, so MaxCount limits the whole result and
                // not each batch.
                currentPosition++;
            }

            return result;
        }
    }
}
