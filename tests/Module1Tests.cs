/*
 * Calls the bridge's Module1 as the native host does: Invoke looks up a connector job by name and
 * passes it the arguments, and TestSequence runs a whole query from null-terminated strings,
 * printing the results to the console.
 */
using System;
using System.IO;
using Xunit;

namespace BralaNor.ODBCConnector.Tests
{
    /// <summary>
    /// The bridge's entry points, called as the native host calls them.
    /// </summary>
    public class Module1Tests
    {
        [Fact]
        public void InvokesTheConnectorByName()
        {
            var connection = Module1.Invoke<int>("CreateConnection", "___TEST___");
            var statement = Module1.Invoke<int>("CreateStatement", connection, 0);
            Assert.NotEqual(0, statement);
            Assert.Equal(statement, Module1.Invoke<int>("ExecuteQuery", statement, "SELECT anything"));
            Assert.Contains("\"rowCount\":10", Module1.Invoke<string>("NextRows", statement, 10));

            // An unknown method name yields the default of the requested type: 0 for int, null for
            // string.
            Assert.Equal(0, Module1.Invoke<int>("NoSuchMethod", connection));
            Assert.Null(Module1.Invoke<string>("NoSuchMethod", "___TEST___"));
        }

        [Fact]
        public unsafe void TestSequencePrintsSchemaAndRows()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured so the printed schema and rows can be checked; the
            // finally block restores it for later tests.
            Console.SetOut(output);
            try
            {
                // fixed pins the strings and gives null-terminated UTF-16 pointers, the form the
                // host passes.
                fixed (char* connectionString = "___TEST___")
                fixed (char* statement = "SELECT anything")
                {
                    Assert.Equal(0, Module1.TestSequence(connectionString, statement));
                }
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("schema: <xs:schema", output.ToString());
            Assert.Contains("result: {", output.ToString());
            Assert.Contains("\"rowCount\":10", output.ToString());
        }
    }
}
