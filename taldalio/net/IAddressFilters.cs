/*
 * Declares how addresses, given as strings or IPAddress values, are checked against trusted and
 * banned lists, and how those entries are added, removed and listed asynchronously.
 */
using taldalio.data;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace taldalio.net
{
        public interface IAddressFilters
	{
		bool IsTrusted(string address);
		bool IsBanned(string address);
		bool IsTrusted(IPAddress address);
		bool IsBanned(IPAddress address);
		Task AddEntryAsync(string address, bool trusted);
		Task AddEntryAsync(IPAddress address, bool trusted);
		Task RemoveEntryAsync(string address);
		Task RemoveEntryAsync(IPAddress address);
		/// <summary>
		/// Deletes an entry by record number instead of by address.
		/// </summary>
		Task DeleteEntryAsync(int recNo);
		Task<List<AddressFilter>> GetEntriesAsync(bool trusted);
	}
}
