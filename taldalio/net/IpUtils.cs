/*
 * Static helpers that check and convert IP addresses, host names and e-mail addresses. IPv4
 * addresses convert to and from a big-endian uint, so addresses can be compared as numbers.
 * GetIpFilterType, NameResolves and IpMatchesHost call the system DNS resolver, so they block and
 * their results depend on the network. The regular-expression checks work on the text alone.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace taldalio.net;

public static class IpUtils
{
    public static bool IpAddressOk(string ipString)
    {
        try
        {
            IPAddress.Parse(ipString);
            return true;
        }
        #pragma warning disable CA1031 // Do not catch general exception types
        catch
        {
            return false;
        }
        #pragma warning restore CA1031 // Do not catch general exception types
    }

    public static string NormalizeIp(string ipString)
    {
        return ipString.StartsWith("::ffff:") ? ipString.Replace("::ffff:", string.Empty) : ipString;
    }

    public static IpFilterType GetIpFilterType(string filter)
    {
        if (string.IsNullOrEmpty(filter))
        {
            return IpFilterType.Unknown;
        }

        if (filter.Contains('/'))
        {
            return IpFilterType.CIDR;
        }

        if (IPAddress.TryParse(filter, out IPAddress? ipAddress))
        {
            if(ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                return IpFilterType.IPv4;
            }

            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return IpFilterType.IPv6;
            }
        }

        // A name is classed as a domain name only when it resolves. Anything else throws
        // ArgumentException.
        return NameResolves(filter)
                ? IpFilterType.DomainName
                : throw new ArgumentException("Invalid IP address, CIDR notation or domain name.", nameof(filter));
    }

    public static uint Ip2Uint(IPAddress ipAddress)
    {
        if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("Only IPv4 addresses are supported.", nameof(ipAddress));
        }

        byte[] addrBytes = ipAddress.GetAddressBytes();

        uint ip = 0;
        for (int i = 0; i < 4; i++)
        {
            ip += (uint)addrBytes[3 - i] << (i * 8);
        }

        return ip;
    }

    public static uint Ip2Uint(string ipString)
    {
        return Ip2Uint(IPAddress.Parse(ipString));
    }

    public static IPAddress Uint2Ip(uint ip)
    {
        byte[] addrBytes = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            // The inverse of Ip2Uint: 3232235778 gives back 192.168.1.2.
            addrBytes[3 - i] = (byte)((ip >> i * 8) & 0xFF);
        }

        return new IPAddress(addrBytes);
    }

    public static bool NameResolves(string domainName)
    {
        #pragma warning disable CA1031 // Do not catch general exception types
        try
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(domainName);
            // True only when at least one address comes back. Any exception, such as an unknown
            // host, yields false.
            return hostEntry.AddressList.Length > 0;
        }
        catch
        {
            return false;
        }
        #pragma warning restore CA1031 // Do not catch general exception types
    }

    public static bool DomainNameValid(string domainName)
    {
        // Accepts two or three labels only. "example.com" and "mail.example.com" match, while
        // four-label names fail. The expression is rebuilt on every call.
        Regex rx = new("^(([a-zA-Z]{1})|([a-zA-Z]{1}[a-zA-Z]{1})|([a-zA-Z]{1}[0-9]{1})|([0-9]{1}[a-zA-Z]{1})|([a-zA-Z0-9][a-zA-Z0-9-_]{1,61}[a-zA-Z0-9]))\\.([a-zA-Z]{2,6}|[a-zA-Z0-9-]{2,30}\\.[a-zA-Z]{2,3})$", RegexOptions.IgnoreCase);
        return rx.IsMatch(domainName);
    }

    public static bool EmailIsValid(string email)
    {
        Regex rx = new(@"^\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
        return rx.IsMatch(email);
    }

    public static void CheckHost(string host)
    {
        //check for CIDR
        string theHost = "";
        int theLength = 32;

        int i = host.IndexOf("/");
        if (i > -1)
        {
            theHost = host[..i];
            theLength = Convert.ToInt32(host.Substring(i + 1, host.Length - i - 1));
            if (theLength < 1 || theLength > 32)
            {
                throw (new ArgumentException("CIDR legnth must be between 1 and 32"));
            }
        }
        else
        {
            theHost = host;
        }

        if (IpAddressOk(theHost) == false && DomainNameValid(theHost) == false)
        {
            throw new Exception("Domain name part does not appear to be valid");
        }
    }

    public static bool IpMatchesHost(string hostName, IPAddress ipAddress)
    {
        // Uses the system resolver. A name that cannot be resolved throws rather than returning
        // false.
        IPHostEntry hostEntry = Dns.GetHostEntry(hostName);
        if (hostEntry.AddressList.Length == 0)
        {
            return false;
        }

        // Both branches come down to whether any resolved address equals ipAddress.
        if (hostEntry.AddressList.Length == 1)
        {
            //Is it the same IP?
            return hostEntry.AddressList[0].Equals(ipAddress);
        }
        else
        {
            //loop to see if any equal ip
            foreach (IPAddress hostEntryAddress in hostEntry.AddressList)
            {
                if (hostEntryAddress.Equals(ipAddress))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
