/*
 * Decides whether a connecting IP address may send mail for a domain. It fetches the domain's TXT
 * records, joins those that start with the SPF version tag, and walks the resulting mechanisms
 * left to right until one matches. CheckSpfStatus is the entry point: it resets the shared lookup
 * counter, calls Check_host, and turns the result into an authentication header value. Check_host
 * stores the IP, domain and sender in instance fields that macro expansion and the mechanism
 * checks read later, so an instance runs one evaluation at a time. Include mechanisms and redirect
 * modifiers recurse through a handler resolved from the service provider. When that handler is a
 * separate instance, the counter is copied in and back, so the limit of ten lookups applies across
 * the chain.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DnsClient.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using taldalio.utils;
using taldalio.net;
#pragma warning disable CS8603
#pragma warning disable CS8629

namespace taldalio.spf
{
    //http://www.open-spf.org/RFC_4408/

    /// <summary>
    /// Checks sending hosts against the SPF records published in the DNS
    /// </summary>
    public class SpfHandler : ISpfHandler
    {
        /// <summary>
        /// Used only to resolve a handler for nested include and redirect checks.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<SpfHandler> _logger;
        private readonly data.IOptions _options;
        private readonly net.IDnsResolver _dnsProcessor;
        /// <summary>
        /// The IP, domain and sender are set by Check_host and read by the mechanism checks and by
        /// ProcessMacro.
        /// </summary>
        private string ipAddress;
        private string domain;
        private string sender;
        /// <summary>
        /// Counts include and redirect lookups. It is reset to zero only in CheckSpfStatus, and a
        /// lookup that brings it to 10 stops further nesting.
        /// </summary>
        private int loopBackCount;

        public SpfHandler(IServiceProvider serviceProvider, 
            ILogger<SpfHandler> logger,
            data.IOptions options, 
            net.IDnsResolver dnsProcessor)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _options = options;
            _dnsProcessor = dnsProcessor;
            // Empty strings keep these fields non-null until Check_host overwrites them.
            ipAddress = "";
            domain = "";
            sender = "";
            LastError = string.Empty;
            LastExceptionStack = string.Empty;
        }

        /// <summary>
        /// Maps a result to its lowercase keyword. Values outside the enum give "unknown".
        /// </summary>
        public static string ResultString(SPFResult spfResult)
        {
            switch (spfResult)
            {
                case SPFResult.Neutral:
                    return "neutral";
                case SPFResult.Pass:
                    return "pass";
                case SPFResult.Fail:
                    return "fail";
                case SPFResult.SoftFail:
                    return "softfail";
                case SPFResult.None:
                    return "none";
                case SPFResult.TempError:
                    return "temperror";
                case SPFResult.PermError:
                    return "permerror";
                default:
                    return "unknown";
            }
        }

        //property to hold last exception error
        public string LastError { get; private set; }
        /// <summary>
        /// Set together with LastError when Check_host catches an exception. LastError is also
        /// overwritten with the exp= explanation text when a record evaluates to Fail.
        /// </summary>
        public string LastExceptionStack { get; private set; }


        /// <summary>
        /// Gets TXT records for the passed domain and checks if record list is populated
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private List<string> GetTxtRecords(string domain)
        {
            _logger.LogDebug("Retrieving TXT records for {domain}", domain);

            List<string>? txtList = _dnsProcessor.GetTXTRecords(domain);
            // A null list becomes an exception. Its message contains neither of the phrases
            // Check_host tests for, so Check_host reports it as PermError. An empty list passes
            // through and later yields None.
            if (txtList == null)
            {
                throw new Exception("Error retrieving SPF record");
            }

            return txtList;
        }


        /// <summary>
        /// Gets the SPF record for this domain from the DNS
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string GetSpfRecord(string domain) 
        {
            // Unlike Check_host, this lets lookup exceptions propagate to the caller.
            List<string> txtList = GetTxtRecords(domain);
            return PickSpfRecord(txtList);
        }

        public SPFResult Check_host(string ipAddress, string domain, string sender) 
        {
            string txtRecord;
            this.ipAddress = ipAddress;
            this.domain = domain;
            // Over-long domain names give None with no DNS lookup. At that point sender has not
            // yet been updated for this call.
            if (domain.Length > 63)
            {
                _logger.LogWarning("Domain name {name} is longer than 63 characters. Will be not evaluated", domain);
                return SPFResult.None;
            }
            this.sender = sender;
            if (!sender.Contains('@'))
            {
                this.sender = "postmaster@" + this.sender;
            }

            
            try
            {
                txtRecord = PickSpfRecord(GetTxtRecords(domain));
                if (txtRecord == "")
                {
                    _logger.LogWarning("Domain {domain} does not have a SPF record", domain);
                    return SPFResult.None;
                }
                
                if (txtRecord.ToLower().EndsWith(domain.ToLower() + "."))
                {
                    txtRecord = txtRecord.Substring(0, txtRecord.Length - domain.Length - 2);
                }
                return ProcessTxtRecord(txtRecord);
            }
            catch (Exception ex)
            {
                // Lookup failures, bad prefix lengths, unknown mechanisms and unbalanced macro
                // brackets all end here, and the message text chooses the result.
                LastError = ex.Message;
                LastExceptionStack = ex.StackTrace ?? "";
                // A message about a nonexistent domain gives None instead of PermError.
                if (LastError.Contains("does not exist"))
                {
                    _logger.LogWarning("Domain name {domain} does not exist", domain);
                    return SPFResult.None;
                }

                // A message containing "ip6" also gives None. Every other exception gives
                // PermError.
                if (LastError.Contains("ip6"))
                {
                    return SPFResult.None;
                }

                return SPFResult.PermError;
            }
        }

        private SPFResult ProcessTxtRecord(string txtRecord)
        {
            List<string> mechanisms = new List<string>();
            List<string> modifiers = new List<string>();
            SplitTxtRecord(txtRecord, ref mechanisms, ref modifiers);
            bool match = false;
            int i;
            SPFResult result = SPFResult.None;
            for (i=0;i<mechanisms.Count;i++)
            {
                ProcessMechanism(mechanisms[i], ref result, ref match);
                if (match)
                {
                    break;
                }
            }
            // When nothing matched, any result left over from an include is replaced by the
            // redirect outcome, which is Neutral when there is no redirect.
            if (!match)
            {
                result = ProcessRedirect(modifiers);
            }
            // On Fail the explanation replaces LastError, or sets it to empty when there is no
            // usable explanation.
            if (result == SPFResult.Fail)
            {
                LastError = GetExplanation(modifiers);
                
            }
            return result;
        }

        //chack for explanation modifier
        private string GetExplanation(List<string> modifiers)
        {
            // Finds the first modifier starting with "exp" in any case and macro-expands the text
            // after '='. It returns the first TXT string published at that name without expanding
            // it further. A missing modifier, a missing '=', an empty name, no records or a lookup
            // error each give "".
            int i, equalPos;
            string instruction = "";
            for (i = 0; i < modifiers.Count; i++)
            {
                if (modifiers[i].StartsWith("exp", StringComparison.CurrentCultureIgnoreCase))
                {
                    instruction = modifiers[i];
                    break;
                }
            }
            //if there is no "EXP" modifier implementation exit
            if (instruction == string.Empty)
            {
                return "";
            }

            //extract text of the target name
            equalPos = instruction.IndexOf('=');
            if (equalPos == -1)
            { 
                return ""; 
            }

            // This expansion is outside the try, so unbalanced brackets here propagate up to
            // Check_host's handler.
            string targetName = MacroExpand(instruction[(equalPos + 1)..]);

            //If there is not explanation found simply return from this stage
            if (targetName == "")
            {
                return "";
            }

            //process the returned text record after doing mapro expansion
            try
            {
                var txtList = _dnsProcessor.GetTXTRecords(targetName);
                if (txtList != null && txtList.Count > 0)
                {
                    instruction = txtList[0];
                }
                else
                {
                    instruction = "";
                }
            }
            catch 
            {
                instruction = "";
            }

            return instruction;
        }

        //process SPF redirection
        private SPFResult ProcessRedirect(List<string> modifiers)
        {
            int i, equalPos;
            string instruction = "";
            // The loop condition stops at the first redirect modifier, so any later ones are
            // ignored.
            for (i=0; i<modifiers.Count && instruction == ""; i++)
            {
                if (modifiers[i].StartsWith("redirect", StringComparison.CurrentCultureIgnoreCase))
                {
                    instruction = modifiers[i];                    
                }
            }
            // A missing modifier, a missing '=' or an empty expanded name each end evaluation as
            // Neutral.
            if (instruction == "")
            {
                return SPFResult.Neutral;
            }
            equalPos = instruction.IndexOf('=');
            if (equalPos == -1)
            {
                return SPFResult.Neutral;
            }

            string targetName = MacroExpand(instruction[(equalPos + 1)..]);

            if (targetName == "")
            {
                return SPFResult.Neutral;
            }

            try
            {
                //check for loopbacks
                loopBackCount++;
                // The counter is shared with include. After nine includes this increment reaches
                // 10, and the thrown exception is caught below, so the result is Neutral.
                if (loopBackCount >= 10)
                {
                    throw new Exception("Loopback error when processing \"REDIRECT\"");
                }

                return CheckNestedHost(targetName);
            }
            catch 
            {
                return SPFResult.Neutral;
            }
        }

        //runs a nested check for include/redirect, carrying the lookup count across handlers
        private SPFResult CheckNestedHost(string targetName)
        {
            // The handler comes from the container, so it may be this same instance or a new one
            // depending on how ISpfHandler is registered.
            ISpfHandler spfHandler = _serviceProvider.GetRequiredService<ISpfHandler>();
            SpfHandler? nested = spfHandler as SpfHandler;
            // Copying the counter only makes sense for a different SpfHandler. When the container
            // returns this instance, the field is already shared.
            bool separate = nested != null && !ReferenceEquals(nested, this);
            if (separate)
            {
                nested!.loopBackCount = loopBackCount;
            }

            // The nested check keeps the same IP and sender and uses the target as its domain.
            SPFResult nestedResult = spfHandler.Check_host(ipAddress, targetName, sender);

            if (separate)
            {
                // Taking the larger value carries lookups made further down the chain back into
                // this record's count.
                loopBackCount = Math.Max(loopBackCount, nested!.loopBackCount);
            }
            return nestedResult;
        }


        /// <summary>
        /// Process the SPF mechanism and checks if in a match returns the passed result
        /// </summary>
        /// <param name="instruction"></param>
        /// <param name="result"></param>
        /// <param name="match"></param>
        private void ProcessMechanism(string instruction, ref SPFResult result, ref bool match)
        {

            // Starts from Neutral. The caller relies on result only when match is set, or when the
            // loop ends after an include.
            result = SPFResult.Neutral;
            char prefix;
            string currentInstruction;

            //extract the prefix
            if (instruction.StartsWith('+') || instruction.StartsWith('-') || instruction.StartsWith('?') || instruction.StartsWith('~'))
            {
                // An explicit qualifier is split off. Without one the term counts as '+', so "mx"
                // and "+mx" behave the same.
                prefix = instruction[0];
                currentInstruction = instruction[1..].ToLower();
            }
            else
            {
                prefix = '+';
                currentInstruction = instruction.ToLower();
            }

            //extract CIDR            
            int cidrLength = -1;
            int loc = currentInstruction.IndexOf('/');
            if (loc > -1)
            {
                cidrLength = Convert.ToInt32(currentInstruction[(loc + 1)..]);
                currentInstruction = currentInstruction.Substring(0, loc);
            }

            //extract definition
            //find target-name
            string targetName = "";
            // The target is the text after the first ':', so "ip6:2001:db8::1" keeps "2001:db8::1"
            // whole. With no ':' it stays empty, and the a, mx, ptr and exists checks fall back to
            // the current domain.
            loc = currentInstruction.IndexOf(':');
            if (loc > -1)
            {
                targetName = MacroExpand(currentInstruction[(loc + 1)..]);
            }

            //if the mechanism is include, then replace it with all entry in the 
            //target-name include record
            if (currentInstruction.Length >= 7 && currentInstruction[..7] == "include")
            {
                // Each include counts against the same limit as redirect. The lookup that brings
                // the counter to 10 ends evaluation with PermError.
                loopBackCount++;
                if (loopBackCount >= 10)
                {
                    result = SPFResult.PermError;
                    match = true;
                    return;
                }

                result = CheckNestedHost(targetName);

                // Only Pass and PermError from the included record end evaluation. Pass goes
                // through this term's qualifier, so "-include:x" gives Fail when x passes.
                // PermError is passed up unchanged. Any other nested result lets the next
                // mechanism run.
                if (result == SPFResult.Pass || result == SPFResult.PermError)
                {
                    result = result == SPFResult.Pass ? MakeResult(prefix) : result;
                    match = true;
                    return;
                }



            }
            else
            {
                //process mechanism                
                if (currentInstruction == "all")
                {
                    // Matches every address, so any terms after it are never reached.
                    match = true;
                }
                else if (currentInstruction.StartsWith("ptr"))
                {
                    match = CheckPtr(targetName);
                }
                else if (currentInstruction.StartsWith("mx"))
                {
                    match = CheckMx(targetName, cidrLength);
                }
                else if (currentInstruction.StartsWith('a'))
                {
                    // Tested after the exact "all" comparison, so "all" is not taken for an a
                    // term. Any other remaining term starting with 'a' is handled here.
                    match = CheckA(targetName, cidrLength);
                }
                else if (currentInstruction.StartsWith("ip4"))
                {
                    match = CheckIp4(targetName, cidrLength);
                }
                else if (currentInstruction.StartsWith("ip6"))
                {
                    match = CheckIp6(targetName, cidrLength);
                }
                else if (currentInstruction.StartsWith("exists"))
                {
                    match = CheckExists(targetName);
                }
                else
                {
                    // Check_host catches this and reports PermError.
                    throw new Exception("Unknown mechanism");
                }

                if (match)
                {
                    result = MakeResult(prefix);
                }
            }
        }

        /// <summary>
        /// ProcessMechanism only passes '+', '-', '?' or '~', so the default branch is not reached
        /// from there.
        /// </summary>
        private static SPFResult MakeResult(char prefix)
        {
            switch (prefix)
            {
                case '-':
                    return SPFResult.Fail;
                case '+':
                    return SPFResult.Pass;
                case '?':
                    return SPFResult.Neutral;
                case '~':
                    return SPFResult.SoftFail;
                default:
                    return SPFResult.None;
            }
        }

        /// <summary>
        /// check if a host exists
        /// </summary>
        /// <param name="targetName"></param>
        /// <returns></returns>
        private bool CheckExists(string targetName)
        {
            // With no explicit target, the current domain is tested.
            if (string.IsNullOrEmpty(targetName))
            {
                targetName = domain;
            }

            try
            {
                // Matches when the name resolves to at least one address. A null host entry makes
                // the comparison false, and lookup errors also count as no match.
                return _dnsProcessor.GetHostEntry(targetName)?.AddressList.Length > 0;
            }
            catch 
            { 
                return false; 
            }
        }

        //determine if current address is ip6
        private bool IsIpV6()
        {
            // An address that cannot be parsed counts as not IPv6, so it reaches the IPv4
            // comparisons.
            if (IPAddress.TryParse(ipAddress, out var parsedAddress))
            {
                return (parsedAddress.AddressFamily == AddressFamily.InterNetworkV6);
            }

            return false;
        }

        //checks if the address exists in the ip6 targetname/cidr
        private bool CheckIp6(string targetName, int cidrLength)
        {
            // IPv4 senders never match ip6 terms.
            if (!IsIpV6())
            {
                return false;
            }

            // Without a prefix length the full 128 bits must match, so "ip6:2001:db8::1" becomes
            // the range "2001:db8::1/128".
            if (cidrLength == -1)
            {
                cidrLength = 128;
            }
            return CIDRProcessor.InRangeIPv6(targetName + "/" + cidrLength.ToString(), ipAddress);
        }

        //checks if the address exists in the ip4 targetname/cidr
        private bool CheckIp4(string targetName, int cidrLength)
        {
            // IPv6 senders never match ip4 terms.
            if (IsIpV6())
            {
                return false;
            }

            if (cidrLength == -1)
            {
                cidrLength = 32;
            }
            return CIDRProcessor.InRange(targetName + "/" + cidrLength.ToString(), ipAddress);
        }


        //checks is address exists in targetname/cidr
        private bool CheckA(string targetName, int cidrLength)
        {
            // A target of "lan" in any case matches only senders whose address text starts with
            // "192.168", and no DNS lookup is made.
            if (string.Compare(targetName, "lan", true) == 0)
            {
                if (ipAddress.StartsWith("192.168"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            //if targetName is not populated then default to the current domain
            if (targetName == "")
            {
                targetName = domain;
            }

            // Resolves through the system resolver, not the injected one. Lookup exceptions
            // propagate to Check_host.
            IPAddress[] addresses = Dns.GetHostAddresses(targetName);
            int _cidrLength;
            foreach (IPAddress address in addresses)
            {
                _cidrLength = cidrLength;
                if (_cidrLength == -1 || address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    _cidrLength = address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
                }
                string range = address.ToString() + "/" + _cidrLength.ToString();
                // Each record is compared only with a sender of the same address family.
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    if (IsIpV6() && CIDRProcessor.InRangeIPv6(range, ipAddress))
                    {
                        return true;
                    }
                }
                else
                {
                    if (!IsIpV6() && CIDRProcessor.InRange(range, ipAddress))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //checks if address exists in a set of MX records
        private bool CheckMx(string targetName, int cidrLength)
        {
            if (targetName == "")
            {
                targetName = domain;
            }

            // The default of 32 means an MX host's IPv4 address must equal the sender exactly.
            if (cidrLength == -1)
            {
                cidrLength = 32;
            }

            List<MxRecord>? mxRecords = _dnsProcessor.GetMXRecords(targetName);
            if (mxRecords != null)
            {
                // With no MX records, the target name itself is handed to the IPv4 range test.
                if (mxRecords.Count == 0)
                {
                    if (CIDRProcessor.InRange(targetName + "/" + cidrLength.ToString(), ipAddress))
                    {
                        return true;
                    }
                }

                //loop through mx records
                for (int i = 0; i < mxRecords.Count; i++)
                {
                    // Each exchange name is resolved through the system resolver. IPv6 addresses
                    // are passed without a prefix length, while IPv4 addresses use the term's
                    // length.
                    IPAddress[] addresses = Dns.GetHostAddresses(mxRecords[i].Exchange);
                    foreach (IPAddress iPAddress in addresses)
                    {
                        if (iPAddress.AddressFamily == AddressFamily.InterNetworkV6
                            ? IsIpV6() && CIDRProcessor.InRangeIPv6(iPAddress.ToString(), ipAddress)
                            : !IsIpV6() && CIDRProcessor.InRange(iPAddress.ToString() + "/" + cidrLength.ToString(), ipAddress))
                        {
                            return true;
                        }
                    }
                   
                }

                return false;
            }
            else
            {
                // A null record list from the resolver counts as no match.
                return false;
            }


        }

        //checks if address exists in a PTR record
        private bool CheckPtr(string targetName)
        {
            if (targetName == "")
            {
                targetName = domain;
            }
            // Reverse-resolves the sender's address and trims the host name from the left to one
            // character more than the target, then compares it with "." plus the target, ignoring
            // case. For example, "mail.example.org" against "example.org" trims
            // ".mail.example.org" to ".example.org", which matches. The name must also resolve
            // forward to a list containing the sender's address.
            var host = _dnsProcessor.GetHostEntry(ipAddress);
            string ptr = "." + host?.HostName;
            while (ptr.Length > targetName.Length + 1)
            {
                ptr = ptr[1..];
            }
            
            return string.Compare(ptr, "." + targetName, true) == 0 && _dnsProcessor.GetHostEntry(host!.HostName).AddressList.Contains(IPAddress.Parse(ipAddress));
        }

        /// <summary>
        /// Processes macro expansions accordinf to documentation in http://www.open-spf.org/SPF_Record_Syntax/
        /// </summary>
        /// <param name="domainSpec"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private string MacroExpand(string domainSpec)
        {
            //first replace all special strings
            string work = domainSpec;
            // These escapes are replaced before macros are parsed: "%%" becomes "%", "%_" becomes
            // a space and "%-" becomes "%20".
            work = work.Replace("%%", "%");
            work = work.Replace("%_", " ");
            work = work.Replace("%-", "%20");


            bool breakout = false;
            string rebuild = "";
            do
            {
                //look for {
                int loc = work.IndexOf("%{");
                if (loc > -1)
                {
                    rebuild += work[..loc];
                    work = work[loc..];
                    loc = work.IndexOf('}');
                    if (loc == -1)
                    {
                        // Callers do not catch this, so it reaches Check_host's handler and
                        // becomes PermError.
                        throw new Exception("Unbalanced brackets");
                    }

                    string macro = work[..(loc + 1)];
                    work = work[(loc + 1)..];

                    rebuild += ProcessMacro(macro);

                }
                else
                {
                    breakout = true;
                }
            } while (!breakout);

            rebuild += work;

            //return résult
            return rebuild;
        }


        //process macros found in macro expansions
        private string ProcessMacro(string macro)
        {
            string result = "";
            string work;           //%{xxxxx}

            // Strips "%{" and "}", so "%{d2r}" leaves "d2r". The first letter selects the value,
            // and the rest can hold a digit count, an 'r' flag and delimiter characters.
            work = macro[2..(macro.Length - 1)];     //xxxxx
            if (work.Length > 0)
            {
                string expanded;
                // UrlEscape returns its input, so uppercase letters expand the same as lowercase.
                // 'c' and 'i' both give the sender address, 'v' gives "in-addr", and 'r', 't' and
                // unlisted letters give "unknown".
                switch (work[0])
                {
                    case 's':
                        expanded = sender;
                        break;
                    case 'S':
                        expanded = UrlEscape(sender);
                        break;
                    case 'l':
                        expanded = PickLocalPart(sender);
                        break;
                    case 'L':
                        expanded = UrlEscape(PickLocalPart(sender));
                        break;
                    case 'o':
                        expanded = PickDomain(sender);
                        break;
                    case 'O':
                        expanded = UrlEscape(PickDomain(sender));
                        break;
                    case 'd':
                        expanded = domain;
                        break;
                    case 'D':
                        expanded = UrlEscape(domain);
                        break;
                    case 'c':
                    case 'i':
                        expanded = ipAddress;
                        break;
                    case 'C':
                    case 'I':
                        expanded = UrlEscape(ipAddress);
                        break;
                    case 'V':
                    case 'v':
                        expanded = "in-addr";
                        break;
                    case 'R':
                    case 'T':
                    case 'r':
                    case 't':
                        expanded = "unknown";
                        break;
                    case 'H':
                    case 'P':
                    case 'h':
                    case 'p':
                        expanded = "deprecated";
                        break;
                    default:
                        expanded = "unknown";
                        break;
                }

                //look for expansion
                int tot;
                char chSep;
                bool reverse;

                int i = 2;
                tot = 0;
                chSep = '.';
                reverse = false;

                // Scans with a 1-based index. After a run of digits, i is stepped back once so the
                // following increment lands on the first non-digit instead of skipping it. For
                // "d2r", tot becomes 2 and reverse becomes true.
                while (i <= work.Length)
                {
                    string digit = "";
                    while (i <= work.Length && char.IsDigit(work[i - 1]))
                    {
                        digit += work[i - 1];
                        i++;
                    }
                    
                    if (digit != "")
                    {
                        i--;
                        tot = Convert.ToInt32(digit);
                    }
                    else if (work[i - 1] == 'r')
                    {
                        reverse = true;
                    }
                    else if (InSpecialChars(work[i - 1]))
                    {
                        // When several delimiter characters appear, the last one wins.
                        chSep = work[i - 1];
                    }
                    i++;
                }
                //change delimiters
                if (chSep != '.')
                {
                    // The delimiter is mapped to '.' so that Reverse and Truncate, which split on
                    // '.', see the parts. For example, "%{l-}" with local part "first-last" gives
                    // "first.last".
                    expanded = expanded.Replace(chSep, '.');
                }
                //reverse
                if (reverse == true)
                {
                    // Reversal happens before truncation. "mail.example.org" with "d2r" becomes
                    // "org.example.mail" and then "example.mail".
                    expanded = Reverse(expanded);
                }
                //truncate
                if (tot > 0)
                {
                    expanded = Truncate(expanded, tot);
                }


                result = expanded;
                
            }

            // An empty macro "%{}" expands to an empty string.
            return result;
        }

        //Keep the rightmost __digit__ dot-separated components
        private static string Truncate(string str, int digit)
        {
            // Keeps the rightmost parts, so "a.b.c.d" with 2 gives "c.d". A count larger than the
            // number of parts keeps all of them.
            string[] arr = str.Split('.');
            string result = "";

            if (digit > arr.Length)
            {
                digit = arr.Length;
            }

            for (int i = arr.Length - digit; i < arr.Length; i++)
            {
                result += arr[i];
                if (i != arr.Length - 1)
                {
                    result += ".";
                }
            }
            return result;
        }


        //reverse .-seperated componenets
        private static string Reverse(string str)
        {
            string[] arr = str.Split('.');
            string result = "";
            for (int i = arr.Length - 1; i >= 0; i--)
            {
                result += arr[i];
                if (i != 0)
                {
                    result += ".";
                }
            }
            return result;
        }


        //checks of char is one is a delimiter
        private static bool InSpecialChars(char ch)
        {
            return (ch == '.' || ch == '-' || ch == '+' || ch == ',' || ch == '/' || ch == '_' || ch == '=');
        }

        //extract domain name from current address domain
        private static string PickDomain(string address)
        {
            // Takes the text after the first '@', or returns "" when there is none.
            int loc = address.IndexOf('@');
            if (loc > -1)
            {
                return address[(loc + 1)..];
            }
            return "";
        }

        //extracts local part of a domain name
        private static string PickLocalPart(string address)
        {
            int loc;
            string localPart;

            loc = address.IndexOf('@');
            if (loc > -1)
            {
                localPart = address[..loc];
            }
            else
            {
                localPart = address;
            }

            //against RFC (local part must be case sensitive)
            if (localPart == "")
            {
                // An empty local part, as in "@example.org", becomes "postmaster".
                return "postmaster";
            }

            return localPart;
        }

        //escapes a string for use in a URL (not implemented, returns the input)
        private static string UrlEscape(string str)
        {
            return str;
        }

        //splits a TXT record to instructions and modifiers
        private static void SplitTxtRecord(string txtRecord, ref List<string> mechanisms, ref List<string> modifiers)
        {
            // Both lists are cleared first, so the caller's instances are refilled in place.
            mechanisms.Clear();
            modifiers.Clear();

            // Terms are split on single spaces, and empty pieces from repeated spaces are dropped.
            // Any term containing '=', such as "redirect=_spf.example.org", is a modifier, and
            // everything else is a mechanism.
            string[] sections = txtRecord.Split(' ');
            for (int i = 0; i < sections.Length; i++)
            {
                if (sections[i].Trim() != "")
                {
                    if (sections[i].IndexOf('=') > -1)
                    {
                        modifiers.Add(sections[i].Trim());
                    }
                    else
                    {
                        mechanisms.Add(sections[i].Trim());
                    }
                }
            }
        }

        //extracts SPF record from the TXT record (not implemented properly)
        private static string PickSpfRecord(List<string> txtList)
        {
            if (txtList != null)
            {
                var sb = new StringBuilder();
                foreach (var txt in txtList)
                {
                    // Every string beginning with "v=spf1 " in any case contributes its text from
                    // index 6 onward, keeping the leading space. So "v=spf1 a" and "v=spf1 mx"
                    // join as " a mx", and become "a mx" after trimming. When no string matches,
                    // the result is "".
                    if (txt.StartsWith("v=spf1 ", StringComparison.CurrentCultureIgnoreCase))
                    {
                        sb.Append(txt.AsSpan(6));
                    }
                }

                // Line breaks become spaces so they split like ordinary term separators.
                sb.Replace("\r\n", " ");
                sb.Replace('\r', ' ');
                sb.Replace('\n',' ');

                return StringUtils.NormalizeText(sb.ToString()).Trim();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns a readable description of the result. The "&lt;ip&gt;" placeholder is returned
        /// as literal text.
        /// </summary>
        public string GetResultString(SPFResult spfResult)
        {
            switch (spfResult)
            {
                case SPFResult.Neutral:
                    return "(?) Published data is explicitly inconclusive";
                case SPFResult.Pass:
                    return "(+) The IP address <ip> is in the permitted set";
                case SPFResult.Fail:
                    return "(-) The IP address <ip> is in the not permitted set";
                case SPFResult.SoftFail:
                    return "(~) The IP address <ip> may be in the not permitted set";
                case SPFResult.None:
                    return "No published data";
                case SPFResult.TempError:
                    return "Transient error during DNS lookup or other processing";
                case SPFResult.PermError:
                    return "Unrecoverable error during processing, such as an error in the record format";
                default:
                    return "Unknown SPF result";
            }
        }

        //get authk Val header for message header
        private static void PopulateSpfResultHeader(SPFResult result, string peer, string mailFrom, ref string header)
        {

            // Pass, Fail and SoftFail name the sender address and the connecting peer. PermError
            // and TempError share the same permerror text, which includes the domain taken from
            // mailFrom. None, Neutral and unknown values give a bare keyword.
            switch (result)
            {
                case SPFResult.Pass:
                    header = $"spf=pass (Domain of {mailFrom} designates {peer} as permitted sender) smtp.mailfrom={mailFrom}";
                    break;
                case SPFResult.Fail:
                    header = $"spf=fail (Domain of {mailFrom} does not designate {peer} as permitted sender) smtp.mailfrom={mailFrom}";
                    break;
                case SPFResult.SoftFail:
                    header = $"spf=softfail (Domain of {mailFrom} does not designate {peer} as permitted sender) smtp.mailfrom={mailFrom}";
                    break;
                case SPFResult.None:
                    header = "spf=none";
                    break;
                case SPFResult.PermError:
                    header = "spf=permerror (Could not parse SPF record of domain " + StringUtils.PickDomain(mailFrom) + ")";
                    break;
                case SPFResult.TempError:
                    header = "spf=permerror (Could not parse SPF record of domain " + StringUtils.PickDomain(mailFrom) + ")";
                    break;
                case SPFResult.Neutral:
                    header = "spf=neutral";
                    break;
                default:
                    header = "spf=none";
                    break;
            }
        }


        public SPFResult CheckSpfStatus(string peer, string senderDomain, string mailFrom, ref string header)
        {
            // With SPF checking off in the options, the method returns None and leaves header
            // unchanged.
            if (_options.CheckSpf)
            {
                // Each top-level check starts the lookup count at zero. Nested checks carry the
                // count forward instead of resetting it.
                loopBackCount = 0;
                // The peer is the address being checked, senderDomain is the domain whose record
                // is evaluated, and mailFrom is the sender used by the macros.
                SPFResult result = Check_host(peer, senderDomain, mailFrom);

                // LastError may hold an exception message or, after a Fail, the explanation text.
                // Either is logged at error level.
                if (!string.IsNullOrEmpty(LastError))
                {
                    _logger.LogError("Spf error: {lastError}", LastError);
                }

                PopulateSpfResultHeader(result, peer, mailFrom, ref header);
                _logger.LogDebug("SPF result={result} Status={header}", result, header);
                return result;
            }
            return SPFResult.None;
        }

    }
}
