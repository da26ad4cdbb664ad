#region

using System.Collections.Concurrent;

#endregion

namespace DotNetAgent.Trackers.db
{
	/// <summary>
	/// Process-wide, per-connection store that tracks the in-flight <see cref="Db2TransactionTracker"/>
	/// for each DB2 connection.
	/// </summary>
	/// <remarks>
	/// Lets <c>Db2CommandTracker</c> look up an in-flight DB2 transaction on its connection
	/// and take over its span id. Indexed by <c>RuntimeHelpers.GetHashCode</c> of the connection.
	/// </remarks>
	internal static class Db2ActiveTransactionStore
	{
		/// <summary>
		/// Keyed by identity hash, not by the connection object, so no connection is kept alive.
		/// Distinct connections can share a hash, and a later Register then overwrites the earlier
		/// entry.
		/// </summary>
		private static readonly ConcurrentDictionary<int, Db2TransactionTracker> _store
			= new ConcurrentDictionary<int, Db2TransactionTracker>();

		/// <summary>
		/// Zero marks an unknown identity and is never stored. Registering again for the same
		/// connection replaces the earlier tracker.
		/// </summary>
		internal static void Register(int connectionIdentity, Db2TransactionTracker tracker)
		{
			if (connectionIdentity != 0 && tracker != null)
				_store[connectionIdentity] = tracker;
		}

		/// <summary>
		/// Returns null when no transaction is in flight for this connection.
		/// </summary>
		internal static Db2TransactionTracker GetActive(int connectionIdentity)
		{
			Db2TransactionTracker tracker;
			return _store.TryGetValue(connectionIdentity, out tracker) ? tracker : null;
		}

		/// <summary>
		/// Removing an absent key is a no-op, so commit followed by release is harmless.
		/// </summary>
		internal static void Unregister(int connectionIdentity)
		{
			if (connectionIdentity != 0)
			{
				Db2TransactionTracker removed;
				_store.TryRemove(connectionIdentity, out removed);
			}
		}
	}
}
