/*
 * Keeps the stored-procedure parameter lists derived by DbManager, keyed by connection string and
 * command text joined with ":", so connection string X and procedure P give the key "X:P". Lists
 * are cloned both when stored and when handed out, so each command gets its own SqlParameter
 * objects and the cached copies are never added to a command.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Dravora.Core.Collections.Generic;

namespace Dravora.Data
{
	internal static class DbParameterCache
	{

		private static readonly SynchronizedDictionary<string, SqlParameter[]> _cache = new SynchronizedDictionary<string, SqlParameter[]>();

		internal static bool AreParametersCached(string commandText, string connectionString)
		{
			return _cache.ContainsKey(connectionString + ":" + commandText);
		}

		internal static void CacheParameters(SqlCommand command, string connectionString)
		{
			var toStore = new SqlParameter[command.Parameters.Count];
			command.Parameters.CopyTo(toStore, 0);
			// Storing a clone lets the caller's command keep its own parameters; a later call for
			// the same key replaces the entry.
			_cache[connectionString + ":" + command.CommandText] = CloneParameters(toStore);
		}

		internal static void AssignCachedParameters(SqlCommand command, string connectionString)
		{

			// Expects the entry to exist; DbManager checks AreParametersCached first.
			foreach (SqlParameter parameter in CloneParameters(_cache[connectionString + ":" + command.CommandText]))
			{
				command.Parameters.Add(parameter);
			}
		}

		private static SqlParameter[] CloneParameters(IList<SqlParameter> originalParameters)
		{
			var clonedParameters = new SqlParameter[originalParameters.Count];

			for (int i = 0; i < originalParameters.Count; i++)
			{
				clonedParameters[i] = (SqlParameter)((System.ICloneable)originalParameters[i]).Clone();
			}

			return clonedParameters;
		}


	}
}
