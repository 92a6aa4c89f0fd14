using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// Serialization of result tables to different data formats.
/// </summary>
public static class TableSerialization
{
    /// <summary>
    /// Integral and floating-point types that IsNumericType counts as numbers. Bool, char and
    /// string are not in the list.
    /// </summary>
    private static Type[] numberTypes = new[]
    {
        typeof(byte),
        typeof(short),
        typeof(int),
        typeof(long),
        typeof(float),
        typeof(double),
        typeof(decimal),
        typeof(ushort),
        typeof(uint),
        typeof(ulong)
    };

    /// <summary>
    /// Serializes a table to a string in xml format.
    /// </summary>
    /// <param name="table">the table to serialize.</param>
    /// <returns>The serialized data.</returns>
    public static string GetXmlFromTable(this DataTable table)
    {
        // A null table gives an empty string, not an exception.
        if (table == null)
        {
            return string.Empty;
        }

        using (var memoryStream = new MemoryStream())
        {
            using (var writer = new XmlTextWriter(memoryStream, Encoding.UTF8))
            {
                // WriteXml and WriteXmlSchema both write through the XmlTextWriter into the same
                // MemoryStream that is read back below.
                table.WriteXml(writer);
                // Rewind so the StreamReader starts at the first byte written, not at the end of
                // the stream.
                memoryStream.Seek(0, SeekOrigin.Begin);
                using (var reader = new StreamReader(memoryStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    /// <summary>
    /// Serializes the schema of a table to a string in xml format.
    /// </summary>
    /// <param name="table">the table to serialize.</param>
    /// <returns>The serialized data.</returns>
    public static string GetSchemaXmlFromTable(this DataTable table)
    {
        using (var memoryStream = new MemoryStream())
        {
            using (var writer = new XmlTextWriter(memoryStream, Encoding.UTF8))
            {
                // Only the structure is written, no rows. Column extended properties appear as
                // msprop attributes, and ColumnMetaDataService relies on them.
                table.WriteXmlSchema(writer);
                memoryStream.Seek(0, SeekOrigin.Begin);
                using (var reader = new StreamReader(memoryStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    private static bool IsNumericType(Type t)
    {
        return numberTypes.Contains(t);
    }

    /// <summary>
    /// Serializes a table to a string in json format.
    /// </summary>
    /// <param name="table">the table to serialize.</param>
    /// <returns>The serialized data.</returns>
    public static string GetJsonFromTable(this DataTable table)
    {
        if (table == null)
        {
            throw new ArgumentNullException("table");
        }

        // An empty table gives null, not an object with rowCount 0. NextRows passes this null on
        // to mark the end of the rows.
        if (table.Rows.Count == 0)
        {
            return null;
        }

        StringBuilder builder = new StringBuilder();
        // Two rows of two columns produce {"rowCount":2,"rows":[[1,"a"]\n,[2,"b"]\n]}, keeping the
        // line breaks of the literals.
        builder.AppendFormat(@"{{
  ""rowCount"":{0},
  ""rows"":[", table.Rows.Count);

        int rowIndex = 0;
        foreach (DataRow row in table.Rows)
        {
            if (rowIndex > 0)
            {
                builder.Append(",");
            }

            builder.Append("[");
            int columnIndex = 0;
            foreach (DataColumn column in table.Columns)
            {
                object value = row[column.Ordinal];
                if (columnIndex > 0)
                {
                    builder.Append(",");
                }

                if (value == null || value == DBNull.Value)
                {
                    builder.Append("null");
                }
                else if (value is byte[])
                {
                    // Binary values become base64 strings, which need no escaping.
                    string text = Convert.ToBase64String((byte[])value);
                    builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "\"{0}\"", text);
                }
                else if (value is bool)
                {
                    // JSON needs lower-case literals, but bool.ToString gives True and False.
                    builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", ((bool)value) ? "true" : "false");
                }
                else if ((value is byte) ||
                    (value is short) ||
                    (value is long) ||
                    (value is int) ||
                    (value is float) ||
                    (value is double) ||
                    (value is decimal) ||
                    (value is ushort) ||
                    (value is uint) ||
                    (value is ulong))
                {
                    // The invariant culture keeps '.' as the decimal separator whatever the host
                    // locale, e.g. 1.5 and never 1,5.
                    builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
                }
                else
                {
                    // Backslashes must be escaped before quotes. Otherwise the backslash added in
                    // front of each quote would be doubled again.
                    string text = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value).Replace("\\", "\\\\");
                    text = text.Replace("\"", "\\\"");
                    // Control characters such as line breaks and tabs may not stand raw in a JSON
                    // string, so each becomes a \u escape, e.g. a tab becomes \u0009.
                    text = Regex.Replace(text, @"[\u0000-\u001F]", m => string.Format(System.Globalization.CultureInfo.InvariantCulture, "\\u{0:x4}", (int)m.Value[0]));
                    builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "\"{0}\"", text);
                }

                columnIndex++;
            }

            // One line break per row. JSON allows whitespace between elements.
            builder.Append("]\n");
            rowIndex++;
        }

        builder.Append(@"
]}");
        return builder.ToString();
    }

    /// <summary>
    /// Serializes the dada of a table to an xml file and return it as a stream.
    /// </summary>
    /// <param name="table">The data to serialize.</param>
    /// <returns>stream of serialized data.</returns>
    public static Stream GetStreamFromTable(DataTable table)
    {
        // The stream is returned open and rewound, and the caller owns it.
        var stream = new MemoryStream();
        table.WriteXml(stream);
        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    /// <summary>
    /// Deserializes the schema in xml format into a given table.
    /// </summary>
    /// <param name="dt">the table where the schema should be read to.</param>
    /// <param name="xmlSchema">The schema in xml format.</param>
    /// <returns>the table with schma that was passed as a parameter.</returns>
    public static DataTable ReadSchemaFromXmlString(this DataTable dt, string xmlSchema)
    {
        using (var dataStream = new MemoryStream())
        {
            using (var writer = new StreamWriter(dataStream))
            {
                writer.Write(xmlSchema);
                writer.Flush();
                // Rewind after flushing so ReadXmlSchema reads the text from its start.
                dataStream.Seek(0, SeekOrigin.Begin);
                dt.ReadXmlSchema(dataStream);

                // The same instance that was passed in is returned, which allows chaining.
                return dt;
            }
        }
    }


    /// <summary>
    /// Creates a table from a given xml string.
    /// </summary>
    /// <param name="xml">The xml containig the schem and data.</param>
    /// <returns>The deserialized table.</returns>
    public static DataTable GetTableFromXml(string xml)
    {
        using (var dataStream = new MemoryStream())
        {
            using (var writer = new StreamWriter(dataStream))
            {
                writer.Write(xml);
                writer.Flush();
                dataStream.Seek(0, SeekOrigin.Begin);
                var dt = new DataTable();
                // The XML must carry its own schema, because the new table has no columns to map
                // the data to.
                dt.ReadXml(dataStream);

                return dt;
            }
        }
    }
}
