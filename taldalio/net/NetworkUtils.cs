/*
 * Lists the text forms of IPv4 and IPv6 unicast addresses on interfaces that are up. IPv6
 * link-local and loopback addresses are left out. The result can be empty when no interface
 * qualifies.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace taldalio.net;

public static class NetworkUtils
{
    #region Public Methods

    public static List<string> GetLocalIPAddresses()
    {
        List<string> addressList = [];

        NetworkInterface[] netInterfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (NetworkInterface netInterface in netInterfaces)
        {
            // Interfaces that are down, or in any other state, are skipped entirely.
            if (netInterface.OperationalStatus == OperationalStatus.Up)
            {
                IPInterfaceProperties ipProps = netInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation addressInfo in ipProps.UnicastAddresses)
                {
                    if (addressInfo.Address.AddressFamily == AddressFamily.InterNetwork ||
                        addressInfo.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (addressInfo.Address.IsIPv6LinkLocal == false)
                        {
                            if (System.Net.IPAddress.IsLoopback(addressInfo.Address) == false)
                            {
                                addressList.Add(addressInfo.Address.ToString());
                            }
                        }
                    }
                }
            }
        }

        return addressList;
    }

    #endregion
}
