using System.Data;

namespace BralaNor.ODBCConnector.Interfaces
{
    /// <summary>
    /// Describes a reader on a connection.
    /// </summary>
    public interface IReader
    {
        /// <summary>
        /// initalizes the reader.
        /// </summary>
        /// <param name="sqlStatement">the sql statement to execute.</param>
        void Initialize(string sqlStatement);

        /// <summary>
        /// retrieves the schema of the reader.
        /// </summary>
        /// <returns>the schema as a text.</returns>
        string GetSchema();

        /// <summary>
        /// Reads the next batch of rows.
        /// </summary>
        /// <param name="batchSize">the number of rows to read at max.</param>
        /// <returns>The rows in a datatable.</returns>
        DataTable ReadNext(int batchSize);

        /// <summary>
        /// Closes the reader.
        /// </summary>
        void Close();
    }
}
