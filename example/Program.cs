// Stands in for the native host program that loads the bridge (BralaNor.ODBCConnector.Native): it
// calls the bridge's entry points as that host does. It is not the host itself.
using System;

/// <summary>
/// Runs one query through the bridge: first its test call, then each entry point by name.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Entry point.
    /// </summary>
    /// <param name="args">The connection string, the SQL statement and an optional schema collection name.</param>
    /// <returns>The exit code.</returns>
    private static unsafe int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: <connection string> <SQL statement> [schema collection name]");
            return 1;
        }

        // The host's test call passes null-terminated UTF-16 strings.
        fixed (char* connectionString = args[0])
        fixed (char* statement = args[1])
        {
            Module1.TestSequence(connectionString, statement);
        }

        int connection = Module1.Invoke<int>("CreateConnection", args[0]);
        string collectionName = args.Length > 2 ? args[2] : null;
        Console.WriteLine("data source schema: {0}", Module1.Invoke<string>("GetDataSourceSchema", connection, collectionName, null));
        int statementHandle = Module1.Invoke<int>("CreateStatement", connection, 0);
        statementHandle = Module1.Invoke<int>("ExecuteQuery", statementHandle, args[1]);
        Console.WriteLine("schema: {0}", Module1.Invoke<string>("GetSchema", statementHandle));
        string rows;
        while ((rows = Module1.Invoke<string>("NextRows", statementHandle, 10)) != null)
        {
            Console.WriteLine("rows: {0}", rows);
        }

        Module1.Invoke<object>("CloseStatement", statementHandle);
        Module1.Invoke<object>("CloseConnection", connection);
        return 0;
    }
}
