/*
 * Forms a filter address can take; Unknown is the default value.
 */
using System.Net.Sockets;

namespace taldalio.net
{
	public enum IpFilterType
	{
		Unknown,
		IPv4,
		IPv6,
		CIDR,
		DomainName
	}
}
