/*
 * Describes one service binding by type, IP address, port and three flags; its strings start empty
 * rather than null.
 */
namespace taldalio.models
{
    public class BindingDto
    {
        public int RecNo { get; set; }
        public string ServiceType { get; set; } = string.Empty;
        public string IPAddress { get; set; } = string.Empty;
        public int Port { get; set; }
        public bool DualMode { get; set; }
        public bool Secure { get; set; }
        public bool Secondary { get; set; }
    }
}
