/*
 * Finds the BralaNor.ODBCConnector assembly, reusing a copy already loaded in the AppDomain or
 * else loading the DLL from this assembly's folder, and calls static methods of its ManagedStub
 * type by name through reflection. The typed Invoke overloads pack their arguments into an object
 * array, pass it to the untyped Invoke and cast the result. TestSequence calls ManagedStub
 * directly: it connects, runs one query, and prints the statement schema and fetched rows.
 */
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("18.10.0.1")]

internal class Module1
{
	internal static Assembly LoadAssembly()
	{
		Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
		string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		for (int i = 0; i < loadedAssemblies.Length; i++)
		{
			// The name match is exact and case-sensitive, and returning the loaded copy avoids
			// loading the DLL a second time.
			if (loadedAssemblies[i].GetName(false).Name == "BralaNor.ODBCConnector")
			{
				return loadedAssemblies[i];
			}
		}
		// The DLL is expected in the same folder as this assembly, taken from its Location above.
		string path = Path.Combine(directory, "BralaNor.ODBCConnector.dll");
		Assembly assembly = Assembly.LoadFrom(path);
		if (assembly == null)
		{
			throw new FileNotFoundException(string.Format("Can't find the assembly 'BralaNor.ODBCConnector.dll' in the current path", path));
		}
		return assembly;
	}

	internal static object Invoke(string methodName, object[] parameters)
	{
		MethodInfo method = Module1.LoadAssembly().GetType("BralaNor.ODBCConnector.ManagedStub").GetMethod(methodName);
		// A name not found on ManagedStub gives null here instead of an exception.
		if (method == null)
		{
			return null;
		}
		return method.Invoke(null, parameters);
	}

	/// <summary>
	/// A null result, from a missing method or a null return, becomes default(T), such as 0 for
	/// int, while a result of another type makes the cast throw.
	/// </summary>
	internal static T Invoke<T>(string methodName, int intParameter)
	{
		object result = Module1.Invoke(methodName, new object[] { intParameter });
		if (result != null)
		{
			return (T)result;
		}
		return default(T);
	}

	internal static T Invoke<T>(string methodName, int intParameter1, int intParameter2)
	{
		object result = Module1.Invoke(methodName, new object[] { intParameter1, intParameter2 });
		if (result != null)
		{
			return (T)result;
		}
		return default(T);
	}

	internal static T Invoke<T>(string methodName, string stringParameter)
	{
		object result = Module1.Invoke(methodName, new object[] { stringParameter });
		if (result != null)
		{
			return (T)result;
		}
		return default(T);
	}

	internal static T Invoke<T>(string methodName, int intParameter, string stringParameter)
	{
		object result = Module1.Invoke(methodName, new object[] { intParameter, stringParameter });
		if (result != null)
		{
			return (T)result;
		}
		return default(T);
	}

	internal static T Invoke<T>(string methodName, int intParameter, string stringParameter, string[] stringArray)
	{
		object result = Module1.Invoke(methodName, new object[] { intParameter, stringParameter, stringArray });
		if (result != null)
		{
			return (T)result;
		}
		return default(T);
	}

	/// <summary>
	/// Both pointers must point to null-terminated strings, because new string(char*) reads up to
	/// the first null character.
	/// </summary>
	internal static unsafe int TestSequence(char* connectionString, char* statement)
	{
		int connection = BralaNor.ODBCConnector.ManagedStub.CreateConnection(new string(connectionString));
		int statementHandle = BralaNor.ODBCConnector.ManagedStub.CreateStatement(connection, 0);
		// The returned data source schema is not used.
		BralaNor.ODBCConnector.ManagedStub.GetDataSourceSchema(connection, null, null);
		int resultSet = BralaNor.ODBCConnector.ManagedStub.ExecuteQuery(statementHandle, new string(statement));
		string schema = BralaNor.ODBCConnector.ManagedStub.GetSchema(statementHandle);
		Console.WriteLine("schema: {0}", schema);
		string rows = BralaNor.ODBCConnector.ManagedStub.NextRows(resultSet, 10);
		Console.WriteLine("result: {0}", rows);
		return 0;
	}
}
