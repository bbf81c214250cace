namespace taldalio.services
{
    /// <summary>
    /// One row of the bindings table: the address and port a service listens on.
    /// </summary>
    public class Binding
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
