using System.Collections.Concurrent;
using BralaNor.ODBCConnector.Interfaces;
using System.Threading;

namespace BralaNor.ODBCConnector
{
    /// <summary>
    /// Manages the connections and readers for BralaNor.
    /// </summary>
    /// <remarks>
    /// Neither the connections or the readers are IDisposable.
    /// The objects inside this classes are not IDisposble because BralaNor does not allow it.
    /// </remarks>
    public class ObjectAccessManager
    {
        /// <summary>
        /// A conccurent dictionary for the connections.
        /// </summary>
        private readonly ConcurrentDictionary<int, Connection> connections = new ConcurrentDictionary<int, Connection>();

        /// <summary>
        /// A conccurent dictionary for the readers.
        /// </summary>
        readonly ConcurrentDictionary<int, IReader> readers = new ConcurrentDictionary<int, IReader>();

        /// <summary>
        /// The handle of the last connection.
        /// </summary>
        private int connectionHandleCounter;

        /// <summary>
        /// The handle of the last reader.
        /// </summary>
        private int readerHandleCounter;

        /// <summary>
        /// Creates a new connection to a datasource.
        /// </summary>
        /// <param name="connectionString">The connection string for the datasource.</param>
        /// <returns>The identity of the connection.</returns>
        public int CreateConnection(string connectionString)
        {
            // Interlocked keeps handles unique across concurrent calls. The first handle is 1, so
            // 0 is never issued and CreateReader can use it to mean failure. After int.MaxValue
            // the counter wraps to int.MinValue.
            int connectionHandle = Interlocked.Increment(ref connectionHandleCounter);

            this.connections[connectionHandle] = new Connection(connectionString);
            return connectionHandle;
        }

        /// <summary>
        /// Gets a connection with the given identity.
        /// </summary>
        /// <param name="connectionHandle">The identity.</param>
        /// <returns>A collection or null.</returns>
        public Connection GetConnection(int connectionHandle)
        {
            // An unknown handle yields null, not an exception, so callers must check.
            this.connections.TryGetValue(connectionHandle, out Connection connection);
            return connection;
        }

        /// <summary>
        /// Removes a connection with a given identity.
        /// </summary>
        /// <param name="connectionHandle">The identity.</param>
        /// <returns>The removed collection, or null.</returns>
        public Connection RemoveConnection(int connectionHandle)
        {
            // Removing does not close the connection. The caller does that.
            this.connections.TryRemove(connectionHandle, out Connection connection);
            return connection;
        }

        /// <summary>
        /// Creates a new reader.
        /// </summary>
        /// <param name="connectionHandle">A connection identifier for the connection that shold be for the readers request.</param>
        /// <returns>An identifier for the reader. May be zero (0), if the wrong connection was passed.</returns>
        public int CreateReader(int connectionHandle)
        {
            // 0 reports an unknown connection handle, since issued handles start at 1.
            if (!this.connections.TryGetValue(connectionHandle, out Connection connection))
            {
                return 0;
            }

            // The reader is created before a handle is drawn, so an exception here uses up no
            // handle.
            IReader reader = connection.CreateReader();

            // A separate counter, so a reader handle can equal a connection handle. Each is
            // meaningful only in its own dictionary.
            int readerHandle = Interlocked.Increment(ref readerHandleCounter);

            readers[readerHandle] = reader;
            return readerHandle;
        }

        /// <summary>
        /// Get a reader with a given identifier.
        /// </summary>
        /// <param name="readerHandle">The identifier.</param>
        /// <returns>A reader or null.</returns>
        public IReader GetReader(int readerHandle)
        {
            this.readers.TryGetValue(readerHandle, out IReader reader);
            return reader;
        }

        /// <summary>
        /// Removes a reader with a given identifier.
        /// </summary>
        /// <param name="readerHandle">The identifier.</param>
        /// <returns>The removed reader or null.</returns>
        public IReader RemoveReader(int readerHandle)
        {
            this.readers.TryRemove(readerHandle, out IReader reader);
            return reader;
        }
    }
}
