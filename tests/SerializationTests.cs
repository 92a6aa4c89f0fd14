/*
 * Checks TableSerialization and ColumnMetaDataService directly on hand-built DataTables: rows
 * written as JSON, XML read back into a table or written to a stream, and column metadata merged
 * into a schema. The metadata test reads the merged schema with ManagedStubTests.Columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BralaNor.ODBCConnector;
using Xunit;

namespace BralaNor.ODBCConnector.Tests
{
    /// <summary>
    /// The rules of TableSerialization and ColumnMetaDataService that the jobs rest on.
    /// </summary>
    public class SerializationTests
    {
        [Fact]
        public void WritesRowsAsJson()
        {
            var table = new DataTable("Result");
            table.Columns.Add("Flag", typeof(bool));
            table.Columns.Add("Amount", typeof(double));
            table.Columns.Add("Data", typeof(byte[]));
            table.Rows.Add(true, 1.5, new byte[] { 1, 2, 3 });
            table.Rows.Add(false, 2.25, null);

            var culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, so the expected 1.5 and 2.25 show that
            // numbers are written independently of the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var json = TableSerialization.GetJsonFromTable(table);
                // The bytes 1, 2, 3 are written as the Base64 string AQID.
                Assert.Contains("[true,1.5,\"AQID\"]", json);
                // A null cell, here the missing byte array, becomes JSON null.
                Assert.Contains("[false,2.25,null]", json);
                Assert.Contains("\"rowCount\":2", json);
            }
            finally
            {
                // Restored in finally so a failed assert does not leave German culture set for
                // other tests.
                CultureInfo.CurrentCulture = culture;
            }

            // Clone copies the columns without the rows; an empty table gives null rather than an
            // empty batch, and a null table throws.
            Assert.Null(TableSerialization.GetJsonFromTable(table.Clone()));
            Assert.Throws<ArgumentNullException>(() => TableSerialization.GetJsonFromTable(null));
        }

        [Fact]
        public void ReadsBackATableAndStreamsItsRows()
        {
            var table = new DataTable("Result");
            table.Columns.Add("Name", typeof(string));
            table.Rows.Add("first");
            table.Rows.Add("second");

            var writer = new StringWriter();
            // WriteSchema puts the schema into the XML so GetTableFromXml can rebuild the Name
            // column and its type.
            table.WriteXml(writer, XmlWriteMode.WriteSchema);
            var copy = TableSerialization.GetTableFromXml(writer.ToString());
            Assert.Equal(new[] { "first", "second" }, copy.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));

            using (var stream = TableSerialization.GetStreamFromTable(table))
            {
                // The stream comes back rewound to the start, ready to read; each row is an
                // element named after the table.
                Assert.Equal(0, stream.Position);
                var rows = XDocument.Load(stream).Root.Elements("Result").Select(e => e.Element("Name").Value);
                Assert.Equal(new[] { "first", "second" }, rows);
            }
        }

        [Fact]
        public void MatchesMetaDataByOrdinalAndDecodesOnlyThoseNames()
        {
            var table = new DataTable("Schema");
            table.Columns.Add("Order Date", typeof(DateTime)).ExtendedProperties["columnOrdinal"] = "0";
            table.Columns.Add("Ship Date", typeof(DateTime)).ExtendedProperties["columnOrdinal"] = "1";
            // The metadata's name is Ship Date but its ordinal is 0, so it must attach to Order
            // Date: matching goes by ordinal, not by name.
            var metaData = new ColumnMetaData("Ship Date", new Dictionary<string, string> { { "dbTypeName", "DATE" } }) { ColumnOrdinal = "0" };

            var columns = ManagedStubTests.Columns(ColumnMetaDataService.UpdateSchemaWithMetaData(
                TableSerialization.GetSchemaXmlFromTable(table),
                new List<ColumnMetaData> { metaData }));
            // Only the matched column has its XML-encoded name decoded; Ship Date keeps the space
            // written as _x0020_ and gets no dbTypeName.
            Assert.Equal("Order Date", columns[0].Attribute("name").Value);
            Assert.Equal("DATE", columns[0].Attribute("dbTypeName").Value);
            Assert.Equal("Ship_x0020_Date", columns[1].Attribute("name").Value);
            Assert.Null(columns[1].Attribute("dbTypeName"));
        }
    }
}
