/*
 * Plain settings record for one mailbag, filled from and written to the mailbags table by
 * MailbagsData: domain and user lists, destination host and port, and one flag.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace taldalio.data
{
    public class Mailbag
    {
        public int RecNo { get; set; }
        public string Id { get; set; } = string.Empty;
        public List<string> Domains { get; set; } = new List<string>();
        public string DestinationServer { get; set; } = "mail.xyz.com";
        public int DestinationPort { get; set; } = 25;
        public bool AcceptOnlyIfDown { get; set; }
        public List<string> ValidUsers { get; set; } = new List<string>();
    }
}
