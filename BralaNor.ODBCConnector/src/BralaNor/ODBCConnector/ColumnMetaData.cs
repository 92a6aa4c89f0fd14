using System.Collections.Generic;

namespace BralaNor.ODBCConnector
{
    /// <summary>
    /// Stores metadata infomration avaiable for columns in schema table.
    /// </summary>
    public class ColumnMetaData
    {
        /// <summary>
        /// gets or sets the column name
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// gets or sets the column ordinal.
        /// </summary>
        public string ColumnOrdinal { get; set; }

        /// <summary>
        /// gets the meta datas as a dictionary.
        /// </summary>
        public Dictionary<string, string> MetaDatas { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Creates a new instance of column meta datas.
        /// </summary>
        public ColumnMetaData()
        {
        }

        /// <summary>
        /// Creates a new instance of column meta datas.
        /// </summary>
        /// <param name="columnName">Name of column.</param>
        /// <param name="metaDatas">the meta datas of a column.</param>
        public ColumnMetaData(string columnName, Dictionary<string, string> metaDatas)
        {
            // The dictionary is stored as given, so later changes by the caller show up here.
            // ColumnOrdinal stays null with this constructor.
            ColumnName = columnName;
            MetaDatas = metaDatas;
        }
    }
}
